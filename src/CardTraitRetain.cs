/*
 * Brings the card back into the hand at the next hand draw after it was played, or after a discard
 * of an unplayable card that triggers when unplayed. The discard hook sets a flag. The pre-draw
 * hook consumes it, draws this card specifically and lowers the draw count modifier by one. The
 * flag is also cleared at the opening hand and on reset.
 */
using System.Collections;

public sealed class CardTraitRetain : CardTraitState
{
	private bool retained;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
	{
		// Besides played cards, an unplayable card that triggers on being unplayed also sets the
		// flag.
		bool flag = discardCardParams.discardCard.HasTrait(typeof(CardTraitUnplayable)) && discardCardParams.discardCard.TriggersOnUnplayed();
		if (discardCardParams.wasPlayed || flag)
		{
			retained = true;
		}
		yield break;
	}

	public override void OnPreDrawingHand(CardState thisCard, ICoreGameManagers coreGameManagers)
	{
		if (!retained)
		{
			return;
		}
		CardManager cardManager = coreGameManagers.GetCardManager();
		// The flag is cleared before the hand check, so a card already in hand still consumes it
		// without any draw or adjustment.
		retained = false;
		if (!cardManager.GetHand().Contains(thisCard))
		{
			cardManager.DrawSpecificCard(thisCard, useEffectDelay: false, HandUI.DrawSource.Deck);
			cardManager.AdjustDrawCountModifier(-1);
		}
	}

	public override void OnPreOpeningHand(CardState thisCard, ICoreGameManagers coreGameManagers)
	{
		// The opening hand discards any pending retain.
		retained = false;
	}

	public override void OnTraitStateReset()
	{
		retained = false;
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitRetain_CardText");
	}
}
