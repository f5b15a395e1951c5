/// <summary>
/// Makes a card never playable, from hand or from play, reporting the Unplayable selection error
/// each time, and supplies the trait's card text.
/// </summary>
public sealed class CardTraitUnplayable : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override bool GetIsPlayableFromHand(CardManager cardManager, RoomManager roomManager, int sourceCharacterRoomIndex, out CommonSelectionBehavior.SelectionError selectionError)
    {
        // The error is set before returning false, so callers can tell why the play was refused.
        selectionError = CommonSelectionBehavior.SelectionError.Unplayable;
        return false;
    }

    public override bool GetIsPlayableFromPlay(CardManager cardManager, RoomManager roomManager, int sourceCharacterRoomIndex, out CommonSelectionBehavior.SelectionError selectionError)
    {
        selectionError = CommonSelectionBehavior.SelectionError.Unplayable;
        return false;
    }

    public override string GetCardText()
    {
        return LocalizeTraitKey("CardTraitUnplayable_CardText");
    }
}
