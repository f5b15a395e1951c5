/// <summary>
/// Marker relic effect with no parameters, hidden from the inspector entirely.
/// </summary>
public sealed class RelicEffectDisableRoomPreview : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
}
