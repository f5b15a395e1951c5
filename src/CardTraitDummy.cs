// Dummy Trait Data, used for temporary card upgrades
public class CardTraitDummy : CardTraitState
{
    /// <summary>
    /// Shows no inspector fields for this trait.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
}
