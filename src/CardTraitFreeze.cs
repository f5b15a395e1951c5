/*
 * A temporary trait that stops a card from being discarded and shows a freeze effect on the hand
 * card when added. It removes itself once the card is played.
 */
using System.Collections;

public sealed class CardTraitFreeze : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override void OnTraitAdded(CardState cardState, ICoreGameManagers coreGameManagers)
	{
		CardManager cardManager = coreGameManagers.GetCardManager();
		cardManager.ShowHandCardVFX(cardState, HandUI.HandVFX.Freeze);
	}

	public override IEnumerator OnCardPlayed(CardState cardState, ICoreGameManagers coreGameManagers)
	{
		// Removing the trait first and then refreshing the body text drops the freeze line from
		// the card's displayed text.
		cardState.RemoveTemporaryTrait(this);
		cardState.UpdateCardBodyText();
		yield break;
	}

	public override bool GetIsDiscardable()
	{
		return false;
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitFreeze_CardText");
	}

	public override string GetCardTooltipId()
	{
		return "CardEffectFreezeCard";
	}
}
