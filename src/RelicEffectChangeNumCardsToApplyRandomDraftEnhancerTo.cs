/// <summary>
/// Adds an additive change to the rule for how many cards receive a random draft enhancer. The
/// integer parameter is stored as the float Value, so a parameter of 2 adds 2 to that count. A
/// negative parameter would lower the count by the same amount.
/// </summary>
public sealed class RelicEffectChangeNumCardsToApplyRandomDraftEnhancerTo : RelicEffectBase, IBalanceEditingRelicEffect
{
    public MutableRules.Type Type => MutableRules.Type.Additive;
    public MutableRules.Condition Condition => MutableRules.Condition.NumCardsToApplyRandomDraftEnhancerTo;
    public float Value { get; private set; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Additional Enhanced Cards", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        Value = relicEffectData.GetParamInt();
    }
}
