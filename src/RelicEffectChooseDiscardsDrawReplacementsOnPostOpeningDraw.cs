/*
 * After the opening draw, lets the player discard cards from hand one at a time and then draws the
 * same number of replacements. Cards with the infusion or persistent trait are excluded from
 * choice. ApplyEffectOnPostOpeningDraw resets the discard counter and opens the selection. Each
 * chosen card is discarded and counted; then either another selection is queued, or replacements
 * are drawn once no eligible card is left. Cancelling the selection also draws replacements, so
 * the shared counter is read at whichever point the flow ends.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public sealed class RelicEffectChooseDiscardsDrawReplacementsOnPostOpeningDraw : RelicEffectBase, IPostOpeningDrawRelicEffect
{
    /// <summary>
    /// Cards discarded in the current flow; reset at each apply and used as the draw count.
    /// </summary>
    private int _discardCount = 0;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
    
    public override string GetActivatedDescription()
    {
        return string.Empty;
    }

    public bool TestEffectOnPostOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        return this.CanApplyEffect(cardManager);
    }

    /// <summary>
    /// True when the hand holds at least one card that the filter does not exclude. The pooled list
    /// is returned when the using block ends.
    /// </summary>
    private bool CanApplyEffect(CardManager cardManager)
    {
        List<CardState> hand = cardManager.GetHand();
        if (hand.Count == 0)
        {
            return false;
        }
            
        using (GenericPools.GetList<CardState>(out var filteredHand))
        {
            foreach (CardState cardState in hand)
            {
                if (!CardFilterFunc(cardState))
                {
                    filteredHand.Add(cardState);
                }
            }

            if (filteredHand.Count == 0)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// True marks a card as excluded; CanApplyEffect keeps only the cards for which this returns
    /// false.
    /// </summary>
    private bool CardFilterFunc(CardState cardState)
    {
        return cardState.HasTrait<CardTraitInfusion>() || cardState.HasTrait<CardTraitPersistent>();
    }

    public IEnumerator ApplyEffectOnPostOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        _discardCount = 0;
        
        CardManager cardManager = coreGameManagers.GetCardManager();
        BalanceData.AnimationTimingData animationTimingData = coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData();
        yield return ShowDiscardFlow(cardManager, animationTimingData);
    }

    private IEnumerator ShowDiscardFlow(CardManager cardManager, BalanceData.AnimationTimingData animationTimingData)
    {
        yield return cardManager.SelectCardFromHand(new HandSelectionUI.Params
        {
            descriptionKey = "ScreenDeck_Select_CardEffectChooseDiscard",
            overrideActionKey = "ScreenDeck_Discard_Action",
            overrideCancelKey = "ScreenDeck_DiscardComplete_Action",
            cardChosenCallback = HandleChooseCard,
            cancelledCallback = HandleDiscardComplete,
            filterCallback = this.CardFilterFunc,
            instantApplyDelay = animationTimingData.cardDrawAnimationDuration,
            disableIneligibleCards = true,
            allowShowCancel = true,
            selectionHandState = CardUI.CardUIState.HandDiscardCard
        });
    }

    private IEnumerator HandleChooseCard(CardState chosenCard, CardManager cardManager)
    {
        CardManager.DiscardCardParams discardParams = new CardManager.DiscardCardParams
        {
            discardCard = chosenCard,
            triggeredByCard = true,
            wasPlayed = false
        };
        yield return cardManager.DiscardCard(discardParams);
        
        cardManager.RefreshHandCards();
        
        _discardCount++;

        // While eligible cards remain, the next selection is queued to start after the current one
        // completes. It runs on the global coroutine host rather than being yielded here.
        if (CanApplyEffect(cardManager))
        {
            // Timing data is fetched through the global manager instance because this callback
            // receives only the card manager.
            ICoreGameManagers coreGameManagers = AllGameManagers.Instance.GetCoreManagers();
            BalanceData.AnimationTimingData animationTimingData = coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData();
            
            cardManager.AddSelectCardFromHandOnCompletedCallback(() =>
            {
                GlobalMonoBehavior.Inst.StartCoroutine(ShowDiscardFlow(cardManager, animationTimingData));
            });
        }
        else
        {
            // For example, after two discards with no eligible card left, two replacement cards
            // are drawn.
            HandleDrawReplacementCards(cardManager);
        }
    }

    private IEnumerator HandleDiscardComplete(CardManager cardManager)
    {
        // Finishing through the cancel action draws one card for each card discarded so far, or
        // none if nothing was discarded.
        HandleDrawReplacementCards(cardManager);
        yield break;
    }

    private void HandleDrawReplacementCards(CardManager cardManager)
    {
        cardManager.DrawCards(_discardCount);
    }
}
