/*
 * Raises the damage dealt by the tower by an attack amount taken from a pyre upgrade table.
 * Initialize looks up the amount by index through the save manager. ApplyModifiedDamageDealt adds
 * it to incoming damage, clamps the result at zero and notifies the relic only when the damage
 * actually changed. GetPowerValue exposes the amount for effect text replacement.
 */
using UnityEngine;

public sealed class RelicEffectIncreasePyreAttack : RelicEffectBase, ITowerDamageDealtModifiedRelicEffect, IRelicEffect, IEffectTextReplacement
{
	private int _attackAmount;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Pyre Attack Upgrade Index")
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		int paramInt = relicEffectData.GetParamInt2();
		SaveManager saveManager = AllGameManagers.Instance?.GetSaveManager();
		// When no game managers or save manager exist, for example outside a running game, the
		// bonus is 0.
		_attackAmount = saveManager?.GetPyreUpgradeAttackAmount(paramInt) ?? 0;
	}

	public int GetPowerValue()
	{
		return _attackAmount;
	}

	public int ApplyModifiedDamageDealt(int previousDamage, RelicEffectParams relicEffectParams, bool notifyTriggered, CharacterState targetCharacter = null)
	{
		// Clamped at zero, so previous damage 2 with an amount of -5 gives 0, never a negative
		// value.
		int num = Mathf.Max(0, previousDamage + _attackAmount);
		// A bonus of 0, or a clamp that lands back on the same value, is treated as not triggered.
		if (notifyTriggered && num != previousDamage)
		{
			NotifyRelicTriggered(relicEffectParams.relicManager, targetCharacter);
		}
		return num;
	}
}
