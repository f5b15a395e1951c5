/*
 * Draws up to a rolled number of cards from the combined discard and draw piles. A card qualifies
 * if it passes an optional card filter or, when there is no filter, if it matches the target card
 * type. A secondary filter is tried only when a primary filter exists and drew nothing.
 * GetNumCardTargets counts target-type cards in both piles for this battle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Cards")]
public sealed class CardEffectDrawType : CardEffectBase, ICardTargetingCardEffect, ICardEffectDrawsCards
{
    /// <summary>
    /// Reused across calls and refilled at the start of each ApplyEffect. The loops iterate over
    /// this copy of the pile contents rather than over the piles themselves.
    /// </summary>
    private readonly List<CardState> toProcessCards = new List<CardState>();

    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions props = new PropDescriptions();
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Num Cards");

        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange)] = new PropDescription("Use Range For Num Cards");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt)] = new PropDescription("Min Num Cards");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt)] = new PropDescription("Max Num Cards");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier)] = new PropDescription("Range Multiplier");

        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardFilter)] = new PropDescription("Card Filter", "Optional. If one is defined it will supercede other card type checking");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardFilterSecondary)] = new PropDescription("Secondary Card Filter", "Optional. Only used if there is a primary card filter and it failed to find a match");
        return props;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        
        toProcessCards.Clear();
        toProcessCards.AddRange(cardManager.GetDiscardPile(false));
        toProcessCards.AddRange(cardManager.GetDrawPile(false));

        int drawnCards = 0;
        // Rolled once per application, so there is no fire-count scaling.
        int requestedAmount = cardEffectState.GetIntInRange();

        CardUpgradeMaskData filter = cardEffectState.GetParamCardFilter();
        CardUpgradeMaskData secondaryFilter = cardEffectState.GetParamCardFilterSecondary();
        
        // Scans from the end, so the draw pile's last entries are checked before the discard pile.
        // The played card is never drawn.
        for (int i = toProcessCards.Count - 1; i >= 0 && drawnCards < requestedAmount; i--)
        {
            CardState cardState = toProcessCards[i];
            if (cardState != cardEffectParams.playedCard)
            {
                // A primary filter replaces the card type check entirely; without one, the card
                // type must equal the target card type.
                if (filter != null)
                {
                    if (!filter.FilterCard(cardState, relicManager))
                        continue;
                }
                else if (cardState.GetCardType() != cardEffectState.GetTargetCardType())
                {
                    continue;
                }

                cardManager.DrawSpecificCard(cardState, false, HandUI.DrawSource.Deck, cardEffectState.GetParentCardState());
                drawnCards++;
            }
        }

        // The fallback runs only when a primary filter drew nothing at all. With 2 requested and 1
        // primary match, it does not run and just 1 card is drawn. Secondary matches ignore card
        // type.
        if (drawnCards == 0 && filter != null && secondaryFilter != null)
        {
            for (int i = toProcessCards.Count - 1; i >= 0 && drawnCards < requestedAmount; i--)
            {
                CardState cardState = toProcessCards[i];
                if (cardState != cardEffectParams.playedCard && secondaryFilter.FilterCard(cardState, relicManager))
                {
                    cardManager.DrawSpecificCard(cardState, false, HandUI.DrawSource.Deck, cardEffectState.GetParentCardState());
                    drawnCards++;
                }
            }
        }

        yield break;
    }

    public int GetNumCardTargets(CardState cardState, CardEffectState cardEffectState, CardStatistics cardStatistics)
    {
        // The query uses the target card type regardless of whether a card filter is set.
        var cardStatQuery = new CardStatistics.StatValueData
        {
            cardState = cardState,
            trackedValue = CardStatistics.TrackedValueType.TypeInDrawPile,
            entryDuration = CardStatistics.EntryDuration.ThisBattle,
            cardTypeTarget = cardStatistics.ConvertCardTypeToCardTargetType(cardEffectState.GetTargetCardType()),
        };

        var numCardsInDeck = cardStatistics.GetStatValue(cardStatQuery);

        cardStatQuery.trackedValue = CardStatistics.TrackedValueType.TypeInDiscardPile;

        var numCardsInDiscard = cardStatistics.GetStatValue(cardStatQuery);
        
        return numCardsInDeck + numCardsInDiscard;
    }
}
