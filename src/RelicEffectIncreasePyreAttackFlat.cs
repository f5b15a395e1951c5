/*
 * Like the upgrade-table version of the pyre attack effect, but with the attack bonus read
 * directly from the effect's int parameter. ApplyModifiedDamageDealt adds the bonus, floors the
 * result at zero and notifies the relic only when the damage changed and notification is
 * requested.
 */
using UnityEngine;

public sealed class RelicEffectIncreasePyreAttackFlat : RelicEffectBase, ITowerDamageDealtModifiedRelicEffect, IRelicEffect, IEffectTextReplacement
{
	private int _attackAmount;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Attack")
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		_attackAmount = relicEffectData.GetParamInt();
	}

	public int GetPowerValue()
	{
		return _attackAmount;
	}

	public int ApplyModifiedDamageDealt(int previousDamage, RelicEffectParams relicEffectParams, bool notifyTriggered, CharacterState targetCharacter = null)
	{
		// With previous damage 4 and a bonus of 3 the result is 7. With a bonus of -6 it clamps to
		// 0.
		int num = Mathf.Max(0, previousDamage + _attackAmount);
		if (notifyTriggered && num != previousDamage)
		{
			NotifyRelicTriggered(relicEffectParams.relicManager, targetCharacter);
		}
		return num;
	}
}
