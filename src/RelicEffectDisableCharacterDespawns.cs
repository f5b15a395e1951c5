/*
 * Marker relic effect with no inspector fields and no data or behavior of its own.
 */
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectDisableCharacterDespawns : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
}
