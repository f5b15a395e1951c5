/*
 * Supplies a merchant cost multiplier read from the float parameter, tagged with
 * FrontlineRewardData as the reward type it is meant for.
 */
using System;

public sealed class RelicEffectModifyMerchantFrontlineCosts : RelicEffectBase,
	IMerchantRelicEffect
{
	public float AdditionalCostMultiplier { get; private set; }
	public Type RewardType => typeof(FrontlineRewardData);

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions toReturn = new PropDescriptions();
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamFloat)] = new PropDescription(name: "Additional Cost Multiplier", description: "");
		return toReturn;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // Stored without a range check; the private setter means only this method sets it.
        AdditionalCostMultiplier = relicEffectData.GetParamFloat();
    }
}
