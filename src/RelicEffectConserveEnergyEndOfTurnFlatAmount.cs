/// <summary>
/// Conserves a fixed amount of energy at the end of the turn. The amount is read from the integer
/// parameter in Initialize, and a new parameter set is built from it on each call.
/// </summary>
public sealed class RelicEffectConserveEnergyEndOfTurnFlatAmount : RelicEffectBase, IConserveEnergyEndOfTurnRelicEffect
{
    private int _flatAmount;
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions desc = new PropDescriptions
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Flat Amount To Conserve Across Turns", "") },
        };
        return desc;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        _flatAmount = relicEffectData.GetParamInt();
    }
    
    public IConserveEnergyEndOfTurnRelicEffect.ConserveParamaters GetConserveParameters()
    {
        return IConserveEnergyEndOfTurnRelicEffect.ConserveParamaters.CreateFlatAmount(_flatAmount);
    }
}
