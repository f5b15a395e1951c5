/*
 * Merges several equipment cards in battle into one new card. TestEffect runs the hand, discard
 * and draw piles through the merge reward's filter and allows play only when at least two cards
 * qualify. ApplyEffect hands the choice to the reward's temporary-grant flow, passing
 * AdditionalFilter so the same pile check applies there. That flow calls OnMergeCardsChosen with
 * the picked cards. OnMergeCardsChosen parks the source cards, folds their costs and upgrades into
 * one modifier set, builds the merged card and returns it to the deck or hand.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Loading;
using UnityEngine;
using UnityEngine.UI;

public class CardEffectMergeEquipment : CardEffectBase, ICardEffectUiDialog {
    public override bool CanApplyInPreviewMode => false;
    public override bool CanPlayAfterBossDead => false;

    public override PropDescriptions CreateEditorInspectorDescriptions() {
        PropDescriptions result = new PropDescriptions();
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamRewardData)] = new PropDescription("Reward Data");
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Card Upgrade");
        return result;
    }

    /// <summary>
    /// Returns false when the reward data is not an EquipmentMergeRewardData. A card qualifies when
    /// FilterFunc returns false for it, and every call shares the same pooled cache list. Both the
    /// running count and the distinct set must reach two. A card met in two piles therefore adds
    /// two to the count but only one to the set.
    /// </summary>
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers) {
        EquipmentMergeRewardData rewardData = cardEffectState.GetParamRewardData() as EquipmentMergeRewardData;
        if (rewardData == null) {
            return false;
        }

        CardManager cardManager = coreGameManagers.GetCardManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        using (GenericPools.GetList(out List<CardState> cache))
        using (GenericPools.GetHashSet(out HashSet<CardState> validCards)) {
            int validCount = 0;
            foreach (CardState card in cardManager.GetHand(false)) {
                if (rewardData.FilterFunc(card, cache, (CardState card) => AdditionalFilter(card, cardManager), relicManager) == false) {
                    validCount++;
                    validCards.Add(card);
                }
            }
            foreach (CardState card in cardManager.GetDiscardPile(false)) {
                if (rewardData.FilterFunc(card, cache, (CardState card) => AdditionalFilter(card, cardManager), relicManager) == false) {
                    validCount++;
                    validCards.Add(card);
                }
            }
            foreach (CardState card in cardManager.GetDrawPile(false)) {
                if (rewardData.FilterFunc(card, cache, (CardState card) => AdditionalFilter(card, cardManager), relicManager) == false) {
                    validCount++;
                    validCards.Add(card);
                }
            }

            return validCount >= 2 && (validCards.Count >= 2);
        }
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers) {
        AllGameManagers instance = AllGameManagers.Instance;
        if (instance == null) {
            yield break;
        }

        EquipmentMergeRewardData rewardData = cardEffectState.GetParamRewardData() as EquipmentMergeRewardData;
        if (rewardData == null) {
            yield break;
        }

        // The grant uses the run managers from AllGameManagers rather than the coreGameManagers
        // argument. The player may cancel, no cost is shown and temporary battle cards are
        // included. The granted and skipped callbacks are empty, so all work happens in the
        // cards-chosen callback.
        GrantableRewardData.GrantParams grantParams = new() {
            systemManagers = sysManagers,
            coreGameManagers = instance.GetGameRunManagers(),
            allowCancelOverride = true,
            displayedCost = 0,
            includeTemporaryCardsInBattle = true,
            interactionCompleteCallback = null,
            correspondingReward = new RewardState(rewardData, coreGameManagers.GetSaveManager()),
            rewardGrantedCallback = (GrantResult grantResult) => {
            },
            rewardSkippedCallback = () => {
            }
        };

        CardManager cardManager = coreGameManagers.GetCardManager();
        yield return rewardData.GrantTemporaryReward(grantParams, (List<CardState> cards) => {
            OnMergeCardsChosen(cards, cardEffectState, rewardData, coreGameManagers);
        },
            (CardState card) => AdditionalFilter(card, cardManager));
    }

    /// <summary>
    /// Returns false for any card now in the hand, discard or draw pile and true for every other
    /// card. TestEffect passes this check to FilterFunc, and ApplyEffect passes it to
    /// GrantTemporaryReward.
    /// </summary>
    private bool AdditionalFilter(CardState cardState, CardManager cardManager) {
        if (cardManager.IsCardInHand(cardState) || cardManager.IsCardInDiscardPile(cardState) || cardManager.IsCardInDrawPile(cardState)) {
            return false;
        }

        return true;
    }

    private void OnMergeCardsChosen(List<CardState> cardsChosen, CardEffectState cardEffectState, EquipmentMergeRewardData mergeRewardData, ICoreGameManagers coreGameManagers) {
        CardManager cardManager = coreGameManagers.GetCardManager();

        // The hand check must run before the move below, because moving a card to the stand-by
        // pile changes where it is. Its result later decides whether the merged card goes straight
        // into the hand.
        bool wasInHand = false;
        foreach (CardState card in cardsChosen) {
            wasInHand |= cardManager.IsCardInHand(card);
            cardManager.MoveToStandByPile(card, false, false, null, null);
        }

        CardStateModifiers modifiers = new();
        // Each source contributes itself as a merge source, its current cost as extra cost, and
        // its upgrades. For example, sources costing 1 and 2 add 3 to the new card's additional
        // cost.
        foreach (CardState card in cardsChosen) {
            modifiers.AddSourceMergeCard(card, coreGameManagers.GetSaveManager());
            // Take into account the upgraded cost from all cards being merged
            modifiers.IncrementAdditionalCost(card.GetCost(coreGameManagers.GetCardStatistics(), null, null, null));
            card.GetCardStateModifiers().AppendUpgradesTo(modifiers, coreGameManagers.GetAllGameData(), null);
        }

        CardState mergeCard = CardStateHelper.CreateCardStateFromData(mergeRewardData.GetCardData(), modifiers, true, true, false, coreGameManagers.GetRelicManager(), coreGameManagers.GetSaveManager(), coreGameManagers.GetAllGameData(), null);
        CardUpgradeData cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
        if (cardUpgradeData != null) {
            CardUpgradeState cardUpgradeState = new CardUpgradeState();
            cardUpgradeState.Setup(cardUpgradeData, false, false);
            mergeCard.ApplyTemporaryUpgrade(cardUpgradeState);
        }

        // The merged card is non-permanent. It is drawn into the hand at once when any source came
        // from the hand; otherwise it stays in the deck.
        cardManager.AddNonPermanentCardToDeck(mergeCard);
        if (wasInHand) {
            cardManager.DrawSpecificCard(mergeCard, false, HandUI.DrawSource.Deck, null);
        }
    }
}
