/*
 * Supplies a merchant cost multiplier for PurgeRewardData, read from the float parameter, plus a
 * flag read from the bool parameter.
 */
using System;

public sealed class RelicEffectModifyMerchantPurgeCosts : RelicEffectBase,
	IMerchantRelicEffect
{
	public float AdditionalCostMultiplier { get; private set; }
	public Type RewardType => typeof(PurgeRewardData);
	public bool ActivateSecondaryCosts { get; private set; }

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions toReturn = new PropDescriptions();
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamFloat)] = new PropDescription(name: "Additional Cost Multiplier", description: "");
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription(name: "Activate Secondary Costs", description: "");
		return toReturn;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        AdditionalCostMultiplier = relicEffectData.GetParamFloat();
		// Exposed next to the multiplier; this class itself does nothing with it.
		ActivateSecondaryCosts = relicEffectData.GetParamBool();
    }
}
