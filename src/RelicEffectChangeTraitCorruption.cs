/// <summary>
/// Adds an additive change to the amount of corruption added when a trait corrupts. The integer
/// parameter becomes the float Value, so a parameter of 1 adds 1 to that amount.
/// </summary>
public sealed class RelicEffectChangeTraitCorruption : RelicEffectBase, IBalanceEditingRelicEffect
{
    public MutableRules.Type Type => MutableRules.Type.Additive;
    public MutableRules.Condition Condition => MutableRules.Condition.CorruptionAddedOnTraitCorrupt;
    public float Value { get; private set; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Corruption Amount", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        Value = relicEffectData.GetParamInt();
    }
}
