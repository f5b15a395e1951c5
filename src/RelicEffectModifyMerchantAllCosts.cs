/*
 * Supplies a merchant cost multiplier read from the float parameter, with a null RewardType where
 * the other merchant cost relics name one reward data type.
 */
using System;

public sealed class RelicEffectModifyMerchantAllCosts : RelicEffectBase,
	IMerchantRelicEffect
{
	public float AdditionalCostMultiplier { get; private set; }
	public Type RewardType => null;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions toReturn = new PropDescriptions();
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamFloat)] = new PropDescription(name: "Additional Cost Multiplier", description: "");
		return toReturn;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // Stored as given with no range check, so zero or negative values pass through.
        AdditionalCostMultiplier = relicEffectData.GetParamFloat();
    }
}
