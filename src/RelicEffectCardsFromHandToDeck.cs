/*
 * At the start of the player's turn, after drawing, asks the player to pick a card from hand and
 * puts it on top of the deck. The test skips the effect when the hand is empty. The apply step
 * opens hand selection, and HandleChosenCard moves the card once it is chosen.
 */
using System.Collections;

public sealed class RelicEffectCardsFromHandToDeck : RelicEffectBase, ITurnPhaseStartOfPlayerTurnAfterDrawBeforeOtherRelicsRelicEffect
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return PropDescriptions.DisplayNone;		
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
	}

	public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// With an empty hand there is nothing to choose, so the selection screen is never opened.
		if(coreGameManagers.GetCardManager().GetNumCardsInHand() <= 0)
		{
			return false;
		}

		return true;
	}
	
	public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Waits for the selection to finish; the relic's icon is shown as the source, and the
		// instant-apply delay matches the card draw animation time.
		yield return coreGameManagers.GetCardManager().SelectCardFromHand(new HandSelectionUI.Params()
		{
			descriptionKey = "ScreenDeck_Select_ReturnCard",
			overrideActionKey = "ScreenDeck_Select_Action",
			cardChosenCallback = HandleChosenCard,
			instantApplyDelay = coreGameManagers.GetSaveManager().GetBalanceData().GetAnimationTimingData().cardDrawAnimationDuration,
			allowShowHide = true,
			sourceIcon = _srcRelicData.GetIcon()
		});
	}

	private IEnumerator HandleChosenCard(CardState chosenCard, CardManager cardManager)
	{
		// Placed on top of the deck, so it is the next card drawn.
		cardManager.MoveCardFromHandToTopOfDeck(chosenCard);
		
		yield break;
	}
}
