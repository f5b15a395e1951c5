/// <summary>
/// Always starts in the opening hand.
/// </summary>
public sealed class CardTraitIntrinsicState : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override void OnPreOpeningHand(CardState thisCard, ICoreGameManagers coreGameManagers)
	{
		CardManager cardManager = coreGameManagers.GetCardManager();
		// Drawn from the deck before the opening hand, with no draw stagger delay.
		cardManager.DrawSpecificCard(thisCard, useEffectDelay: false, HandUI.DrawSource.Deck);
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitIntrinsicState_CardText");
	}
}
