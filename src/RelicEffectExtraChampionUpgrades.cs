/*
 * Relic effect with no behavior of its own here; it only hides every editor inspector field.
 */
using LansaLix;

[RelicEffectAttribute(typeof(RelicEffectExtraChampionUpgrades))]
public sealed class RelicEffectExtraChampionUpgrades : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
}
