/*
 * Pulls this card from the deck into the hand whenever a hand is drawn and reports how many cards
 * it added. It also returns true from IgnoreDraw.
 */
using System.Collections.Generic;

public sealed class CardTraitMagneticState : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override int OnDrawingHand(CardState thisCard, ICoreGameManagers coreGameManagers)
	{
		CardManager cardManager = coreGameManagers.GetCardManager();
		List<CardState> hand = cardManager.GetHand();
		// A card already in hand counts as 0, as does a failed draw. Only a successful pull
		// returns 1.
		if (hand != null && hand.Contains(thisCard))
		{
			return 0;
		}
		if (!cardManager.DrawSpecificCard(thisCard, useEffectDelay: false, HandUI.DrawSource.Deck))
		{
			return 0;
		}
		return 1;
	}

	public override bool IgnoreDraw()
	{
		return true;
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitMagneticState_CardText");
	}
}
