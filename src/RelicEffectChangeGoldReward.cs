/*
 * Multiplicative balance rule for gold rewards. The multiplier is read from the float parameter at
 * Initialize and exposed through Value.
 */
using UnityEngine.Serialization;

public sealed class RelicEffectChangeGoldReward : RelicEffectBase, IBalanceEditingRelicEffect
{
    public MutableRules.Type Type => MutableRules.Type.Multiplicative;
    public MutableRules.Condition Condition => MutableRules.Condition.GoldRewardMultiplier;
    public float Value { get; private set; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions {
            [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamFloat)] = new PropDescription ("Gold Reward Multiplier"),

        };
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // For example, a float parameter of 1.5 is kept as Value 1.5 and applied multiplicatively
        // to GoldRewardMultiplier.
        Value = relicEffectData.GetParamFloat();
    }
}
