/// <summary>
/// Parameterless marker relic effect; its inspector shows no fields.
/// </summary>
public sealed class RelicEffectDisableUndo : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
}
