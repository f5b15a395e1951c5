/// <summary>
/// Supplies only the card text for this trait and hides its editor parameters.
/// </summary>
public sealed class CardTraitUnpurgable : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override string GetCardText()
    {
        return LocalizeTraitKey("CardTraitUnpurgable_CardText");
    }
}
