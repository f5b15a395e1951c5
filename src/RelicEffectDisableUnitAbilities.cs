/// <summary>
/// Declares the disable-unit-abilities relic interface and supplies an empty inspector description
/// set.
/// </summary>
public sealed class RelicEffectDisableUnitAbilities : RelicEffectBase, IDisableUnitAbilitiesRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions();
    }
}
