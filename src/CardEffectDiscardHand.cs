/*
 * Discards or consumes every card in the hand except the card being played, one card at a time
 * with a growing delay. The mode comes from ParamInt cast to DiscardMode. Setup caches the parent
 * card, and each discard is attributed to that card. The consumed count is reset on each
 * application and read back through GetNumCardsConsumed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LansaLix.Loading;
using LansaLix;
using RelicVisual = UnityEngine.Object;

[SearchWindowPath("Cards")]
public sealed class CardEffectDiscardHand : CardEffectBase, ICardEffectDiscards
{
    public enum DiscardMode
    {
        Discard,
        Consume,
    }

    /// <summary>
    /// Counts only cards handled in Consume mode during the latest ApplyEffect.
    /// </summary>
    private int numConsumed;
    private CardState sourceCardState;

    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => false;
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions props = new PropDescriptions();
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Discard Mode","",typeof(DiscardMode));
        return props;
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);
        sourceCardState = cardEffectState.GetParentCardState();
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {           
        CardManager cardManager =  coreGameManagers.GetCardManager();
        numConsumed = 0;
        // A ParamInt outside the enum's two values matches neither branch, so the loop only waits
        // and moves no cards.
        DiscardMode mode = (DiscardMode)cardEffectState.GetParamInt();
        
        List<CardState> handCards = cardManager.GetHand(true);
        if (cardEffectParams.playedCard != null)
        {
            // Keeps the played card out of the loop so the effect does not discard its own card.
            handCards.Remove(cardEffectParams.playedCard);
        }
        
        // The first card is handled with no wait, and each later card waits one more animation
        // delay. With a delay of 0.1, the waits are 0, 0.1, 0.2 and so on.
        float effectDelay = 0.0f;
        // One params object is reused, and every field is overwritten on each pass.
        var discardCardParams = new CardManager.DiscardCardParams();
        foreach (CardState cardToDiscard in handCards)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(effectDelay);
            discardCardParams.triggeredByCard = true;
            discardCardParams.triggeredCard = sourceCardState;
            discardCardParams.wasPlayed = false;
            discardCardParams.discardCard = cardToDiscard;
            
            if (mode == DiscardMode.Discard)
            {
                yield return cardManager.DiscardCard(discardCardParams, false);
            } 
            else if (mode == DiscardMode.Consume)
            {
                yield return cardManager.ConsumeCardWithoutPlaying(discardCardParams);
                numConsumed++;
            }
            effectDelay += coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData().handDiscardAnimationDelay;

        }
    }

    public int GetNumCardsConsumed()
    {
        return numConsumed;
    }
}
