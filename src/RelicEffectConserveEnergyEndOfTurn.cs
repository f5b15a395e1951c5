/// <summary>
/// Conserves all remaining energy at the end of the turn, using the all-energy parameters. It has
/// no editor parameters.
/// </summary>
public sealed class RelicEffectConserveEnergyEndOfTurn : RelicEffectBase, IConserveEnergyEndOfTurnRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions desc = PropDescriptions.DisplayNone;
        return desc;
    }
    
    public IConserveEnergyEndOfTurnRelicEffect.ConserveParamaters GetConserveParameters()
    {
        return IConserveEnergyEndOfTurnRelicEffect.ConserveParamaters.CreateAll();
    }
}
