/*
 * Pulls matching cards out of the discard and draw piles first. It then fills the remaining
 * requested count, capped by free hand space, with newly generated cards. These come either from
 * the card pool or from one fixed card, and each gets a temporary upgrade record. Setup caches the
 * configuration, and ApplyEffect reads it back. ApplyEffect borrows pooled lists that are released
 * when their using scopes end. GetNumCardTargets reports the count of matching cards in the draw
 * and discard piles from card statistics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Loading;
using RelicVisual = UnityEngine.Object;
using LansaLix.Logging;
using Random = UnityEngine.Random;

[SearchWindowPath("Cards")]
public sealed class CardEffectDrawOrAddBattleCard : CardEffectBase, ICardTargetingCardEffect, ICardEffectDrawsCards, ICardEffectStatuslessTooltip
{
    private int _numCards;
    /// <summary>
    /// Inverted from ParamBool, "Require Space In Hand", so enabling that option blocks play when
    /// the hand is full.
    /// </summary>
    private bool _canPlayWhenHandFull;

    private CardPool _cardPool;
    private CardUpgradeData _cardUpgradeData;
    private CardData _cardData;
    private bool _filterBasedOnMainSubClass;
    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => false;
    public override bool CanPlayWhenHandFull => _canPlayWhenHandFull;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions props = new PropDescriptions();
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Num Cards", "");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardPool)] = new PropDescription("Card Pool", "");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardFilter)] = new PropDescription("Card Filter (Optional)", "");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.FilterBasedOnMainSubClass)] = new PropDescription("Filter Based On Main/Sub Class", "");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Upgrade (Optional)", "");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] = new PropDescription("Require Space In Hand", "If enabled, will check if the player's hand is full");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardData)] = new PropDescription("Optional Card to Add", "If enabled, will add the specified card in hand instead of adding a random card from the CardPool.");
        return props;
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);
        _numCards = cardEffectState.GetParamInt();
        _canPlayWhenHandFull = !cardEffectState.GetParamBool();

        CardPool cardPool = cardEffectState.GetParamCardPool();
        if (cardPool == null)
        {
            Log.Error(LogGroups.Gameplay, "Must provide a CardPool to CardEffectDrawOrAddBattleCard");
            // Returning here also leaves the main/subclass flag, upgrade data and fixed card
            // unread.
            return;
        }
        _cardPool = cardPool;
        _filterBasedOnMainSubClass = cardEffectState.GetFilterBasedOnMainSubClass();

        _cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
        _cardData = cardEffectState.GetParamCardData();
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();

        // Match the discard and/or draw pile first
        using (GenericPools.GetList<CardState>(out List<CardState> combinedCheckedCards))
        {
            combinedCheckedCards.Clear();
            // The discard pile is added before the draw pile, and the scan runs from the end. This
            // means the draw pile's last entries are checked first.
            combinedCheckedCards.AddRange(cardManager.GetDiscardPile(false));
            combinedCheckedCards.AddRange(cardManager.GetDrawPile(false));

            int drawnCards = 0;
            // Stops at _numCards draws. The played card is skipped even if it belongs to the pool.
            for (int i = combinedCheckedCards.Count - 1; i >= 0 && drawnCards < _numCards; i--)
            {
                CardState cardState = combinedCheckedCards[i];
                if (cardState != cardEffectParams.playedCard && _cardPool.Contains(cardState.GetCardDataID()))
                {
                    cardManager.DrawSpecificCard(cardState, false, HandUI.DrawSource.Deck, cardEffectState.GetParentCardState());
                    drawnCards++;
                }
            }

            // Free hand space limits how many new cards are made. With max 10, 7 in hand,
            // _numCards 5 and 1 drawn, the result is min(3, 4) = 3; a negative result makes the
            // next loop do nothing.
            int cardsLeftToDraw = Math.Min(cardManager.GetMaxHandSize() - cardManager.GetNumCardsInHand(),
                                           _numCards - drawnCards);
            using (GenericPools.GetList<(CardData, CardManager.AddCardUpgradingInfo)>(out var newCardsToAdd))
            {
                using (GenericPools.GetList<CardData>(out var potentialCards))
                {
                    // Attempt to get a list of appropriate cards from the card pool
                    if (cardEffectState.GetFilteredCardListFromPool(relicManager, ref potentialCards) && cardEffectState.GetFilterBasedOnMainSubClass())
                    {
                        var mainClass = saveManager.GetMainClass();
                        var subClass = saveManager.GetSubClass();
                        for (int i = potentialCards.Count - 1; i >= 0; i--)
                        {
                            if (potentialCards[i].GetLinkedClass() != null &&
                                potentialCards[i].GetLinkedClass() != mainClass &&
                                potentialCards[i].GetLinkedClass() != subClass)
                            {
                                potentialCards.RemoveAt(i);
                            }
                        }
                    }

                    // Build the cards to upgrade and data about them
                    for (int j = 0; j < cardsLeftToDraw; j++)
                    {
                        // Add a random card from the pool, and if specified add a specific card
                        var addedCardState = potentialCards.Count > 0 ? potentialCards.RandomElement(RngId.Battle) : null;
                        if(_cardData != null)
                            addedCardState = _cardData;
                        if (addedCardState == null)
                            break;

                        // Each card gets its own upgrade info. The upgrade is marked temporary and
                        // attributed to the parent card even when no upgrade data is set.
                        var addCardUpgradingInfo = new CardManager.AddCardUpgradingInfo();
                        if (_cardUpgradeData != null)
                        {
                            addCardUpgradingInfo.upgradeDatas.Add(_cardUpgradeData);
                        }
                        addCardUpgradingInfo.tempCardUpgrade = true;
                        addCardUpgradingInfo.upgradingCardSource = cardEffectState.GetParentCardState();

                        newCardsToAdd.Add((addedCardState, addCardUpgradingInfo));
                    }
                    
                    // Add the selected cards in order
                    int x = 0;
                    foreach (var (cardDataToAdd, upgradingInfoToUse) in newCardsToAdd)
                    {
                        cardManager.AddNewCardWithSpecialPlacement(cardDataToAdd, CardPile.HandPile, false, false, x, cardsLeftToDraw, upgradingInfoToUse);
                        x++;
                    }
                }
            }
        }

        yield break;
    }
    
    /// <summary>
    /// Sums this battle's draw-pile and discard-pile statistics for the card.
    /// </summary>
    public int GetNumCardTargets(CardState cardState, CardEffectState cardEffectState, CardStatistics cardStatistics)
    {
        var cardStatQuery = new CardStatistics.StatValueData
        {
            cardState = cardState,
            trackedValue = CardStatistics.TrackedValueType.TypeInDrawPile,
            entryDuration = CardStatistics.EntryDuration.ThisBattle
        };

        int numCardsInDeck = cardStatistics.GetStatValue(cardStatQuery);

        cardStatQuery.trackedValue = CardStatistics.TrackedValueType.TypeInDiscardPile;

        int numCardsInDiscard = cardStatistics.GetStatValue(cardStatQuery);
        return numCardsInDeck + numCardsInDiscard;
    }
    public string GetTooltipBaseKey(CardEffectState cardEffectState)
    {
        return nameof(CardEffectDrawOrAddBattleCard);
    }
    
    public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
    {
        // Always reports zero strength.
        return 0;
    }
}
