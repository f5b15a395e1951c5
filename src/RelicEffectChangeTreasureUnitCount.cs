/*
 * Additive balance rule on the TreasureUnitMultiplier condition, using the int parameter read at
 * Initialize.
 */
using LansaLix.Logging;

public sealed class RelicEffectChangeTreasureUnitCount : RelicEffectBase, IBalanceEditingRelicEffect
{
    public MutableRules.Type Type => MutableRules.Type.Additive;
    public MutableRules.Condition Condition => MutableRules.Condition.TreasureUnitMultiplier;
    public float Value { get; private set; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = 
            new PropDescriptions {
                [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt)] = new PropDescription ("Additional Unit Count")
            };
        return propDescriptions;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // For example, a parameter of 1 becomes Value 1.0, which is added to that condition rather
        // than multiplied.
        Value = relicEffectData.GetParamInt();
    }
}
