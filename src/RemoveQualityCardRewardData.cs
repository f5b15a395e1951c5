/*
 * Grants removal of the highest-ranked non-champion card in the deck. The same search fills in the
 * card name in the description. A card's rank is its rarity times 1000 plus its number of
 * upgrades.
 */
using LansaLix;

public sealed class RemoveQualityCardRewardData : GrantableRewardData {
    public override void GrantReward(GrantParams grantParams) {
        // If no card qualifies, nothing is removed, but both callbacks still fire.
        var cardState = FindCardToRemove(grantParams.coreGameManagers.GetSaveManager());
        if (cardState != null) {
            grantParams.coreGameManagers.GetSaveManager().RemoveCardFromDeck(cardState);
        }

        grantParams.rewardGrantedCallback?.Invoke(new GrantResult());
        grantParams.interactionCompleteCallback?.Invoke();
    }
    
    public override string GetDescriptionText(SaveManager saveManager) {
        return string.Format("RemoveQualityCardRewardData_Description_Format".Localize(),
            FindCardDataToRemove(saveManager)?.GetName() ?? "");
    }
    public CardData FindCardDataToRemove(SaveManager saveManager) {
        CardState cardState = FindCardToRemove(saveManager);
        if (cardState == null) {
            return null;
        }
        return saveManager.GetAllGameData().FindCardData(cardState.GetCardDataID());
    }
    
    public CardState FindCardToRemove(SaveManager saveManager) {
        var unfilteredDeck = saveManager.GetDeckState();

        using var _ = GenericPools.GetList<(CardState card, int priority)>(out var worstCardsInDeck);
        for (int i = 0; i < unfilteredDeck.Count; i++) {
            var cardState = unfilteredDeck[i];
            // Starter ranks lowest and Rare highest among the listed rarities. Any other rarity
            // scores 0, below Starter.
            int priorityByRarity = cardState.GetRarityType() switch {
                CollectableRarity.Starter => 1,
                CollectableRarity.Common => 2,
                CollectableRarity.Uncommon => 3,
                CollectableRarity.Rare => 4,
                _ => 0
            };
            // Rarity dominates while a card has fewer than 1000 upgrades. For example, a Rare with
            // 2 upgrades scores 4002 and beats an Uncommon with 5 upgrades, which scores 3005.
            priorityByRarity *= 1000;
            priorityByRarity += cardState.GetCardStateModifiers()?.GetCardUpgrades()?.Count ?? 0;
            worstCardsInDeck.Add((cardState, priorityByRarity));
        }

        // Sorts by descending priority. `List.Sort` is unstable, so the order among equal scores
        // is not fixed.
        worstCardsInDeck.Sort((tupleA, tupleB) => tupleB.priority.CompareTo(tupleA.priority));

        CardState cardToRemove = null;
        for (int i = 0; i < worstCardsInDeck.Count; i++) {
            // Champion cards are never chosen. The result is null if the deck is empty or holds
            // only champion cards.
            if (!worstCardsInDeck[i].card.IsChampionCard()) {
                cardToRemove = worstCardsInDeck[i].card;
                break;
            }  
        }

        return cardToRemove;
    }
}
