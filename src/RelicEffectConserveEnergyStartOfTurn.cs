/// <summary>
/// Has no editor parameters and adds no behavior beyond the base relic effect.
/// </summary>
public sealed class RelicEffectConserveEnergyStartOfTurn : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions desc = PropDescriptions.DisplayNone;
        return desc;
    }
}
