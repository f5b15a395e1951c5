/// <summary>
/// Adds nothing to its base class except hiding every inspector field.
/// </summary>
public sealed class RelicEffectNull : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
}
