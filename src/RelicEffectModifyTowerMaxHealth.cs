/*
 * Raises the tower's health when the relic is acquired, using the integer parameter as the amount,
 * and exposes that amount through the max-health relic interface. On acquisition the amount is
 * added to current HP only when it is positive, and max HP is then refreshed from the save manager
 * in every case. Removing the relic does nothing.
 */
using UnityEngine;

public sealed class RelicEffectModifyTowerMaxHealth : RelicEffectBase, IRelicAcquireRelicEffect, IRelicEffect, IModifyTowerMaxHealthRelicEffect
{
    private int _healthAmount;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Health Amount", "", null, false)
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

		_healthAmount = relicEffectData.GetParamInt();
    }

    public override string GetActivatedDescription()
    {
        string key = this._srcRelicData.GetRelicActivatedKey();
        if (key.HasTranslation())
        {
            // The amount is shown as its absolute value, so a parameter of -5 displays as 5.
            return string.Format(key.Localize(), new object[] { Mathf.Abs(_healthAmount) });
        }

        return string.Empty;
    }
    
	public void OnRelicAcquired(RelicEffectParams relicEffectParams)
    {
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
