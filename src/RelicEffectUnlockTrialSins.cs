/// <summary>
/// Relic effect that hides all editor fields and defines no other behaviour.
/// </summary>
public sealed class RelicEffectUnlockTrialSins : RelicEffectBase {
    override public PropDescriptions CreateEditorInspectorDescriptions() {
        return PropDescriptions.DisplayNone;

    }
}
