/// <summary>
/// Lets a card be played only when every card in hand is a spell, reporting the SpellAffinity
/// selection error otherwise; playing from play uses the same hand check.
/// </summary>
public sealed class CardTraitSpellAffinity : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override bool GetIsPlayableFromHand(CardManager cardManager, RoomManager roomManager, int sourceCharacterRoomIndex, out CommonSelectionBehavior.SelectionError selectionError)
    {
        // An empty hand passes. Because the loop covers the whole hand, any non-spell card there
        // blocks the play, including this card if it is held.
        foreach (CardState handCard in cardManager.GetHand())
        {
            if (handCard.GetCardType() != CardType.Spell)
            {
                selectionError = CommonSelectionBehavior.SelectionError.SpellAffinity;
                return false;
            }
        }

        selectionError = CommonSelectionBehavior.SelectionError.None;
        return true;
    }

    public override bool GetIsPlayableFromPlay(CardManager cardManager, RoomManager roomManager, int sourceCharacterRoomIndex, out CommonSelectionBehavior.SelectionError selectionError)
    {
        return GetIsPlayableFromHand(cardManager, roomManager, sourceCharacterRoomIndex, out selectionError);
    }

    public override string GetCardText()
    {
        return LocalizeTraitKey("CardTraitSpellAffinity_CardText");
    }
}
