/*
 * When a qualifying card is played, picks up to numCardsToUpgrade random hand cards that pass the
 * upgrade's filters. It applies the relic's upgrade to each through CardUpgradeHelper, and removes
 * it when such a card is discarded. The test step fills cardsToUpgrade and the apply step consumes
 * it, so the two must run in that order. Each applied upgrade is stored beside its card in two
 * parallel lists, so the discard handler can remove that exact instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectAddTempUpgradeToRandomCardInHand : RelicEffectBase, ICardPlayedRelicEffect, IRelicEffect, IOnDiscardNoConditionsRelicEffect, IOnDiscardRelicEffect
{
    /// <summary>
    /// Used here only for its filters; the upgrade that reaches the cards is built by
    /// CardUpgradeHelper from the same upgrade data.
    /// </summary>
    private CardUpgradeState relicUpgradeState = new CardUpgradeState();
    private CardType cardType = CardType.Invalid;
    private int numCardsToUpgrade;

    // runtime only field
    private readonly List<CardState> upgradedCards = new List<CardState>(5);
    // The upgrade applied to each entry of upgradedCards, at the same index.
    private readonly List<CardUpgradeState> appliedUpgrades = new List<CardUpgradeState>(5);

    private List<CardState> cardsToUpgrade = new List<CardState>(5);

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions descriptions = new PropDescriptions();
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription("Card Type", "");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Num Cards to Upgrade", "");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Temp Upgrade", "");

        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        cardType = relicEffectData.GetParamCardType();
        numCardsToUpgrade = relicEffectData.GetParamInt();
        relicUpgradeState.Setup(relicEffectData.GetParamCardUpgradeData(), false);
    }
    
    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (cardType != CardType.Invalid && relicEffectParams.cardState.GetCardType() != cardType)
        {
            return false;
        }
        if (cardType == CardType.Invalid && relicEffectParams.cardState.IsAnyAbility())
        {
            return false;
        }
        
        cardsToUpgrade.Clear();

        foreach (var hand in coreGameManagers.GetCardManager().GetHand(false))
        {
            // Any hand card that every filter accepts is a candidate, with no cost condition; the
            // flag is set when a filter rejects the card, and that excludes it.
            bool shouldUpgrade = false;
            foreach (CardUpgradeMaskData cardUpgradeMask in relicUpgradeState.GetFilters())
            {
                if (!cardUpgradeMask.FilterCard(hand, relicEffectParams.relicManager))
                {
                    shouldUpgrade = true;
                    break;
                }
            }

            if (!shouldUpgrade)
            {
                cardsToUpgrade.Add(hand);
            }
        }

        // Trims only when there are more candidates than wanted. With 5 candidates and 2 to
        // upgrade, the list is shuffled with the battle RNG and the last 3 are removed; with 2 or
        // fewer candidates, all are kept. A count of 0 empties the list, so the test fails.
        if (numCardsToUpgrade < cardsToUpgrade.Count)
        {
            cardsToUpgrade.Shuffle(RngId.Battle);
            cardsToUpgrade.RemoveRange(numCardsToUpgrade, cardsToUpgrade.Count - numCardsToUpgrade);

            Log.Assert(cardsToUpgrade.Count == numCardsToUpgrade, LogGroups.Gameplay);
        }

        return cardsToUpgrade.Count > 0;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        NotifyRelicTriggered(relicEffectParams.relicManager);

        foreach (CardState cardState in cardsToUpgrade)
        {
            // Only successful applications are recorded, and each card is appended together with
            // its returned upgrade, which keeps the two lists aligned by index.
            if (CardUpgradeHelper.TryApplyUpgradeToCard(cardState, null, SourceRelicEffectData.GetParamCardUpgradeData(), true, false, coreGameManagers, out var appliedUpgrade))
            {
                var info = new CardAnimator.CardUpgradeAnimationInfo(cardState, appliedUpgrade, CardPile.None, CardPile.DeckPileTop);
                CardAnimator.DoAddRecentCardUpgrade.Dispatch(info);
                upgradedCards.Add(cardState);
                appliedUpgrades.Add(appliedUpgrade);
            }
        }
        yield break;
    }
    
    public bool TestEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Triggers only for cards this instance upgraded; this class has no fallback check on the
        // card's modifiers and no end-of-turn removal.
        return upgradedCards.Contains(relicEffectParams.discardCardParams.discardCard);
    }

    public IEnumerator ApplyEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Removal passes the upgrade instance returned when it was applied.
        int index = upgradedCards.IndexOf(relicEffectParams.discardCardParams.discardCard);
        if (index >= 0)
        {
            relicEffectParams.discardCardParams.discardCard.GetTemporaryCardStateModifiers().RemoveUpgrade(appliedUpgrades[index]);
            // Both lists are cut at the same index, so the remaining entries still pair each card
            // with its own upgrade.
            appliedUpgrades.RemoveAt(index);
            upgradedCards.RemoveAt(index);
        }
        yield break;
    }
}
