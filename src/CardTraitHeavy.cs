/// <summary>
/// Whenever the deck is shuffled, moves this card to the bottom of the deck through the card
/// manager. It has no inspector parameters and supplies localized card text.
/// </summary>
public sealed class CardTraitHeavy : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override void OnDeckShuffled(CardState thisCard, ICoreGameManagers coreGameManagers)
	{
		CardManager cardManager = coreGameManagers.GetCardManager();
		cardManager.MoveCardToBottomOfDeck(thisCard);
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitHeavy_CardText");
	}
}
