/*
 * Discards cards from the hand at random, never the card that was played. Setup stores the parent
 * card so each discard can report it as the triggering card. TestEffect fails when the hand is
 * empty or holds only the played card. ApplyEffect takes the hand, drops the played card, removes
 * random cards until only the number to discard is left, and discards those one by one with a
 * growing animation delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Cards")]
public sealed class CardEffectRandomDiscard : CardEffectBase, ICardEffectDiscards
{
    /// <summary>
    /// Set in Setup and passed to every discard as the triggering card.
    /// </summary>
    private CardState sourceCardState;
    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => false;
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
                new PropDescription("Num Cards To Discard")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange),
                new PropDescription("Use Range For Num Cards To Discard")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt),
                new PropDescription("Min Num Cards To Discard")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt),
                new PropDescription("Max Num Cards To Discard")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier),
                new PropDescription("Range Multiplier")
            },
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);
        sourceCardState = cardEffectState.GetParentCardState();
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        var cardManager = coreGameManagers.GetCardManager();
        var numCardsInHand = cardManager.GetNumCardsInHand();
        if (numCardsInHand == 0)
        {
            return false;
        }

        if (numCardsInHand == 1 && cardManager.GetHand()[0] == cardEffectParams.playedCard)
        {
            // the last card in hand is the one that was played, so there's nothing to discard
            return false;
        }
        
        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var cardManager = coreGameManagers.GetCardManager();
        var allGameData = coreGameManagers.GetAllGameData();
        var cardsInHand = cardManager.GetHand(true);
        if (cardEffectParams.playedCard != null)
        {
            cardsInHand.Remove(cardEffectParams.playedCard); // don't discard the card that was played
        }

        // Count to discard, from the plain or the ranged integer parameter.
        var numCardsToDiscard = cardEffectState.GetIntInRange();
        // This picks the cards to keep rather than the ones to discard. With 5 other cards and 2
        // to discard, 3 are removed at random and the 2 left are discarded. If the count is as
        // large as the hand or larger, none are removed and every remaining card is discarded.
        var numCardsThatWillBeDiscarded = Mathf.Max(0, cardsInHand.Count - numCardsToDiscard);
        for (var i = 0; i < numCardsThatWillBeDiscarded; i++)
        {
            // Each removal shrinks the list, so the upper bound follows its current size.
            var randomIndex = RandomManager.Range(0, cardsInHand.Count, RngId.Battle);
            cardsInHand.RemoveAt(randomIndex);
        }
        
        // The delay starts at one step and grows by one step per card, so the third card waits
        // three steps.
        var effectDelay = allGameData.GetBalanceData().GetAnimationTimingData().cardEffectDiscardAnimationDelay;
        var discardParams = new CardManager.DiscardCardParams();
        foreach (var card in cardsInHand)
        {
            // One params object is reused, and every field is set again before each await, so
            // nothing from the previous card carries over.
            discardParams.effectDelay = effectDelay;
            discardParams.discardCard = card;
            discardParams.triggeredByCard = true;
            discardParams.triggeredCard = sourceCardState;
            // Marked as not played, since these discards are caused by another card.
            discardParams.wasPlayed = false;
            yield return cardManager.DiscardCard(discardParams);
            effectDelay += allGameData.GetBalanceData().GetAnimationTimingData().cardEffectDiscardAnimationDelay;
        }
    }
}
