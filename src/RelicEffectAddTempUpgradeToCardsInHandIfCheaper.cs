/*
 * When a card is played, gives the hand cards that cost strictly less than it a temporary upgrade.
 * It removes that upgrade again when such a card is discarded, or before the end-of-turn hand
 * discard. TestEffectOnCardPlayed collects the targets into cardsToUpgrade.
 * ApplyEffectOnCardPlayed relies on that list from the test just before it: it animates each card,
 * attaches the one shared upgradeState and records the card in upgradedCards. The discard and
 * end-turn handlers check upgradedCards, together with each card's own modifiers, to decide what
 * to remove.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectAddTempUpgradeToCardsInHandIfCheaper : RelicEffectBase, ICardPlayedRelicEffect, IRelicEffect, IOnDiscardNoConditionsRelicEffect, IOnDiscardRelicEffect, ITurnPhaseEndTurnPreHandDiscardRelicEffect
{
    /// <summary>
    /// One upgrade instance, set up from the relic data in Initialize and attached to every chosen
    /// card; the removal and HasUpgrade checks are passed this same instance.
    /// </summary>
    private CardUpgradeState upgradeState = new CardUpgradeState();
    private CardType cardType = CardType.Invalid;
    
    // runtime only field
    private readonly List<CardState> upgradedCards = new List<CardState>(5);

    /// <summary>
    /// Scratch list that each card-played test rebuilds and the matching apply step reads.
    /// </summary>
    private List<CardState> cardsToUpgrade = new List<CardState>(5);

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions descriptions = new PropDescriptions();
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription("Card Type", "");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Card Upgrade", "");

        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        cardType = relicEffectData.GetParamCardType();
        upgradeState.Setup(relicEffectData.GetParamCardUpgradeData(), false);
    }
    
    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // With a card type configured, only plays of that type trigger; with none configured, any
        // play that is not an ability triggers.
        if (cardType != CardType.Invalid && relicEffectParams.cardState.GetCardType() != cardType)
        {
            return false;
        }
        if (cardType == CardType.Invalid && relicEffectParams.cardState.IsAnyAbility())
        {
            return false;
        }

        cardsToUpgrade.Clear();

        int playedCost = 0;
        // For a card that consumes remaining energy, the cost comes from the statistics'
        // unmodified played cost; other cards use their current computed cost.
        if (relicEffectParams.cardState.IsConsumeRemainingEnergyCostType())
        {
            var valueData = new CardStatistics.StatValueData
            {
                cardState = relicEffectParams.cardState,
                trackedValue = CardStatistics.TrackedValueType.UnmodifiedPlayedCost
            };
            playedCost = relicEffectParams.cardStatistics.GetStatValue(valueData);
        }
        else
        {
            playedCost = relicEffectParams.cardState.GetCost(relicEffectParams.cardStatistics, coreGameManagers.GetMonsterManager(), coreGameManagers.GetRelicManager());
        }
        
        foreach (var cardState in coreGameManagers.GetCardManager().GetHand(false))
        {
            // An energy-consuming card in hand keeps the value 99, so it qualifies only when the
            // played cost is above 99.
            var cardCost = 99;
            if (!cardState.IsConsumeRemainingEnergyCostType())
            {
                cardCost = cardState.GetCost(relicEffectParams.cardStatistics, coreGameManagers.GetMonsterManager(), coreGameManagers.GetRelicManager());
            }
            
            // With no card type configured any non-ability card qualifies; otherwise hand cards
            // only qualify when their type equals the configured one.
            if (cardCost < playedCost && (cardType == CardType.Invalid ? !cardState.IsAnyAbility() : cardState.GetCardType() == cardType))
            {
                // Only cards strictly cheaper than the play reach this point: a 3-cost play admits
                // 2-cost cards but not other 3-cost ones. The flag is set when any filter rejects
                // the card, and the card is kept only if the flag stays false, so every filter
                // must accept it.
                var shouldUpgrade = false;
                foreach (CardUpgradeMaskData cardUpgradeMask in upgradeState.GetFilters())
                {
                    if (!cardUpgradeMask.FilterCard(cardState, relicEffectParams.relicManager))
                    {
                        shouldUpgrade = true;
                        break;
                    }
                }

                if (!shouldUpgrade)
                {
                    cardsToUpgrade.Add(cardState);
                }
            }
        }

        // Reports whether any hand card was selected for the apply step.
        return cardsToUpgrade.Count > 0;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        NotifyRelicTriggered(relicEffectParams.relicManager);

        foreach (CardState cardState in cardsToUpgrade)
        {
            // Each card's upgrade animation is dispatched before the upgrade is attached to it.
            var info = new CardAnimator.CardUpgradeAnimationInfo(cardState, upgradeState, CardPile.None, CardPile.DeckPileTop);
            CardAnimator.DoAddRecentCardUpgrade.Dispatch(info);

            cardState.GetTemporaryCardStateModifiers().AddUpgrade(upgradeState);
            upgradedCards.Add(cardState);
        }
        yield break;
    }
    
    public bool TestEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (relicEffectParams.discardCardParams.discardCard != null)
        {
            // Tracked cards match first; the HasUpgrade check below also matches a card that still
            // carries the upgrade after the tracking list has lost it.
            if (upgradedCards.Contains(relicEffectParams.discardCardParams.discardCard))
            {
                return true;
            }
            // Required to be safe if cards are cleared in end of battle of otherwise
            if (relicEffectParams.discardCardParams.discardCard.GetTemporaryCardStateModifiers().HasUpgrade(upgradeState))
            {
                return true;
            }
        }
        return false;
    }

    public IEnumerator ApplyEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Removes both the upgrade and the tracking entry; List.Remove just returns false when the
        // card was never tracked.
        relicEffectParams.discardCardParams.discardCard.GetTemporaryCardStateModifiers().RemoveUpgrade(upgradeState);
        upgradedCards.Remove(relicEffectParams.discardCardParams.discardCard);
        yield break;
    }

    public bool TestEffect(EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        foreach (var hand in coreGameManagers.GetCardManager().GetHand(false))
        {
            // A card is stripped only if it is both tracked and still holds the upgrade;
            // ApplyEffect uses the same condition, so for the same hand this test is true exactly
            // when the apply step has work to do.
            if (hand.GetTemporaryCardStateModifiers().HasUpgrade(upgradeState) && upgradedCards.Contains(hand))
            {
                return true;
            }
        }
        return false;
    }

    public IEnumerator ApplyEffect(EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        foreach (var hand in coreGameManagers.GetCardManager().GetHand(false))
        {
            if (hand.GetTemporaryCardStateModifiers().HasUpgrade(upgradeState) && upgradedCards.Contains(hand))
            {
                hand.GetTemporaryCardStateModifiers().RemoveUpgrade(upgradeState);
                upgradedCards.Remove(hand);
            }
        }
        yield break;
    }
}
