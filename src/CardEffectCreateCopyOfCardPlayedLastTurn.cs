/*
 * Adds to the hand a copy of one card drawn at random from the cards played last turn, carrying
 * that card's modifiers and an optional temporary upgrade. Setup takes the filter and upgrade from
 * the effect state, and ApplyEffect reloads the filter if it is still null. CardFilterFunc returns
 * true for cards to exclude: champions, cards that cannot be copied, and, when a mask is given,
 * cards the mask does not accept. TestEffect reports whether any card played last turn passes that
 * exclusion, and GetCardsPlayedLastTurn builds the list ApplyEffect draws from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Loading;
using UnityEngine;

[SearchWindowPath("Cards")]
public sealed class CardEffectCreateCopyOfCardPlayedLastTurn : CardEffectBase, ICardEffectAddsCards, ICardEffect
{
    /// <summary>
    /// Optional upgrade for the copy; null means the copy gets no added upgrade.
    /// </summary>
    private CardUpgradeData upgradeData;
    private CardUpgradeMaskData cardFilter;

    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var paramCardFilter = CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardFilter);
        var paramCardUpgradeData = CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData);
        return new PropDescriptions
        {
            { paramCardFilter, new PropDescription("Card Filter", "") },
            { paramCardUpgradeData, new PropDescription("Card Upgrade", "Optional upgrade to apply to the new card copy") }
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        this.upgradeData = cardEffectState.GetParamCardUpgradeData();
        this.cardFilter = cardEffectState.GetParamCardFilter();
    }

    /// <summary>
    /// Returns false when either manager is missing or no filter is set; otherwise it returns true
    /// as soon as one non-null card played last turn is not excluded by CardFilterFunc.
    /// </summary>
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        if (cardManager == null || relicManager == null)
        {
            return false;
        }

        IReadOnlyList<CardState> cardsPlayedLastTurn = cardManager.GetCardsPlayedLastTurn();
        if (cardManager != null && this.cardFilter != null && relicManager != null)
        {
            foreach (CardState cardPlayedLastTurn in cardsPlayedLastTurn)
            {
                if (cardPlayedLastTurn != null && !CardFilterFunc(cardPlayedLastTurn, this.cardFilter, relicManager))
                {
                    return true;
                }
            }
        }
            
        return false;
    }
    
    /// <summary>
    /// Clears the given list and refills it with the non-null cards played last turn; without a
    /// filter no exclusion check runs and every non-null card is kept.
    /// </summary>
    private void GetCardsPlayedLastTurn(CardManager cardManager, RelicManager relicManager, List<CardState> cardsPlayedLastTurn)
    {
        cardsPlayedLastTurn.Clear();
        foreach (CardState cardPlayedLastTurn in cardManager.GetCardsPlayedLastTurn())
        {
            if (cardPlayedLastTurn == null)
            {
                continue;
            }

            if (this.cardFilter == null || !CardFilterFunc(cardPlayedLastTurn, this.cardFilter, relicManager))
            {
                cardsPlayedLastTurn.Add(cardPlayedLastTurn);
            }
        }
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // Reloads the filter from the effect state if Setup left it null.
        if (this.cardFilter == null)
        {
            this.cardFilter = cardEffectState.GetParamCardFilter();
        }
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        CardManager cardManager = coreGameManagers.GetCardManager();
        if (relicManager == null || cardManager == null)
        {
            yield break;
        }

        // Pooled list, returned to the pool when the using block ends after the copy is made.
        using ( LansaLix.GenericPools.GetList<CardState>(out List<CardState> cardsPlayedLastTurn) )
        {
            this.GetCardsPlayedLastTurn(cardManager, relicManager, cardsPlayedLastTurn);

            // The index into the filtered list is drawn from the CardDraw RNG stream.
            int randomCardIndex = RandomManager.Range(0, cardsPlayedLastTurn.Count, RngId.CardDraw);
            yield return HandleChooseCard(cardsPlayedLastTurn[randomCardIndex], coreGameManagers);
        }
    }

    private IEnumerator HandleChooseCard(CardState chosenCard, ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        if (cardManager == null)
        {
            yield break;
        }

        // Pooled list holding at most the one configured upgrade; it stays empty when no upgrade
        // is set.
        using ( LansaLix.GenericPools.GetList<CardUpgradeData>(out List<CardUpgradeData> upgradeDatas) )
        {
            if (upgradeData != null)
            {
                upgradeDatas.Add(upgradeData);
            }

            // The upgrade is flagged as temporary, and the chosen card is given as the source of
            // copied modifiers.
            var addCardUpgradingInfo = new CardManager.AddCardUpgradingInfo
            {
                upgradeDatas = upgradeDatas,
                tempCardUpgrade = true,
                copyModifiersFromCard = chosenCard
            };

            string chosenCardId = chosenCard.GetCardDataID();
            CardData data = coreGameManagers.GetAllGameData().FindCardData(chosenCardId);
            // The copy goes to the hand pile; if no card comes back, the text refresh is skipped.
            CardState copiedCard = cardManager.AddNewCardCopy(data, chosenCard, CardPile.HandPile, false, addCardUpgradingInfo, true);
            if (copiedCard != null)
            {
                // Refreshes the damage and body text of the new copy.
                copiedCard.UpdateDamageText();
                copiedCard.UpdateCardBodyText(null);
            }
        }
    }

    /// <summary>
    /// True means exclude; for example, a champion card is excluded even when the mask accepts it,
    /// and a card the mask rejects is excluded even if it can be copied.
    /// </summary>
    private bool CardFilterFunc(CardState checkCard, CardUpgradeMaskData mask, RelicManager relicManager)
    {
        if (mask != null)
        {
            return !mask.FilterCard(checkCard, relicManager) || checkCard.IsChampionCard() || !checkCard.CanBeCopied();
        }

        return checkCard.IsChampionCard() || !checkCard.CanBeCopied();
    }
}
