/*
 * Raises the tower's maximum HP by an amount looked up from a pyre health upgrade table by index.
 * Initialize resolves the amount through the save manager, falling back to 0 when none is
 * available. On acquisition a positive amount is added to current tower HP, and max HP is always
 * refreshed. GetHealthAmount exposes the amount, presumably read when max HP is recomputed, and
 * GetPowerValue exposes it for text replacement. Removal does nothing.
 */
using I2.Loc;
using UnityEngine;

public sealed class RelicEffectIncreasePyreHealth : RelicEffectBase, IRelicAcquireRelicEffect, IRelicEffect, IModifyTowerMaxHealthRelicEffect, IEffectTextReplacement
{
	private int _healthAmount;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Pyre Health Upgrade Index")
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		int paramInt = relicEffectData.GetParamInt2();
		SaveManager saveManager = AllGameManagers.Instance?.GetSaveManager();
		_healthAmount = saveManager?.GetPyreUpgradeHealthAmount(paramInt) ?? 0;
	}

	public override string GetActivatedDescription()
	{
		string relicActivatedKey = _srcRelicData.GetRelicActivatedKey();
		if (!relicActivatedKey.HasTranslation())
		{
			return string.Empty;
		}
		// The absolute value is used, so the displayed number is never negative.
		return string.Format(relicActivatedKey.Localize(), Mathf.Abs(_healthAmount));
	}

	public int GetPowerValue()
	{
		return _healthAmount;
	}

	public void OnRelicAcquired(RelicEffectParams relicEffectParams)
	{
		// Current HP only rises for a positive amount. Refreshing max HP still happens for zero or
		// negative values.
		if (_healthAmount > 0)
		{
			relicEffectParams.saveManager.AdjustTowerHP(_healthAmount);
		}
		relicEffectParams.saveManager.RefreshMaxHP();
	}

	public void OnRelicRemoved(RelicEffectParams relicEffectParams)
	{
	}

	public int GetHealthAmount()
	{
		return _healthAmount;
	}
}
