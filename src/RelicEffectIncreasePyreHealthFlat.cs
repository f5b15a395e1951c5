/*
 * Raises the tower's maximum HP by a flat amount read from the int parameter. On acquisition a
 * positive amount is added to current tower HP, and max HP is then refreshed. GetHealthAmount and
 * GetPowerValue both expose the same value.
 */
using UnityEngine;

public sealed class RelicEffectIncreasePyreHealthFlat : RelicEffectBase, IRelicAcquireRelicEffect, IRelicEffect, IModifyTowerMaxHealthRelicEffect, IEffectTextReplacement
{
	private int _healthAmount;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Health")
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		_healthAmount = relicEffectData.GetParamInt();
	}

	public int GetPowerValue()
	{
		return _healthAmount;
	}

	public void OnRelicAcquired(RelicEffectParams relicEffectParams)
	{
		if (_healthAmount > 0)
		{
			// A relic with a health value of 10 grants 10 current HP along with the higher
			// maximum; 0 or less only triggers the refresh.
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
