/*
 * Lets the player pick two cards from the deck, one screen at a time, and replaces them with a
 * single merged card. ShowDeckSelection drives the flow. Each pass opens the deck screen with a
 * mask and FilterFunc, waits for the interaction callback, and stores the pick in cardsChosen,
 * which every later step reads. After two picks, a reward screen previews the merged card built
 * from GetStartingModifiersForChosenCards. Confirming either hands the picks to a caller's
 * callback, or removes them from the deck and adds the merged card. Cancelling either pass ends
 * the flow with nothing granted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LansaLix.Analytics;
using LansaLix.Logging;
using Log=LansaLix.Logging.Log;

/// <summary>
/// Grant to the player a choice of a given merge, with defined restrictions
/// </summary>
public sealed class EquipmentMergeRewardData : GrantableRewardData, IGrantableDataFromFileLoadable
{
    [Header("EquipmentMergeRewardData")]
    [SerializeField] CardUpgradeMaskData baseFilterData;
    /// <summary>
    /// Mask for the second pick, used in place of the merge card's selectionMaskFilter when the
    /// first pick carries a unit ability upgrade.
    /// </summary>
    [SerializeField] CardUpgradeMaskData equipmentNoAbilityFilterData;
    /// <summary>
    /// When set, this is added as one extra upgrade on top of the upgrades carried over from the
    /// source cards.
    /// </summary>
    [SerializeField] CardUpgradeData optionalUpgrade;

    [Serializable]
    public class MergeCardData
    {
        [SerializeField] public CardData cardData;
        /// <summary>
        /// Serialized form of cardData: SetIdFromData writes it, and LoadFromFile resolves it back
        /// to a CardData.
        /// </summary>
        [SerializeField, HideInInspector] public string cardDataId;
        /// <summary>
        /// FilterFunc checks every candidate against this mask, and it becomes the mask for the
        /// second pick unless the first pick has a unit ability upgrade.
        /// </summary>
        [SerializeField] public CardUpgradeMaskData selectionMaskFilter;
    }
    [SerializeField] MergeCardData equipmentMergeCardData = new MergeCardData();

    [Serializable]
    public class DisallowedPairs
    {
        [SerializeField] public CardData card1;
        [SerializeField] public CardData card2;
    }

    /// <summary>
    /// Each pair forbids merging its two cards together; once either card of a pair is chosen,
    /// FilterFunc hides both cards of that pair.
    /// </summary>
    [SerializeField] List<DisallowedPairs> disallowedPairs = new List<DisallowedPairs>();
    public readonly int numCardsToMerge = 2;
    /// <summary>
    /// Picks so far, in order. They are cleared at the start of each flow and read by the filter,
    /// the preview, the merge and the analytics event.
    /// </summary>
    List<CardState> cardsChosen = new List<CardState>();
    const string _firstPassInstructionKey = "MergeEquipment_FirstInstruction";
    const string _nextPassInstructionKey = "MergeEquipment_NextInstruction";

    public override GrantableRewardData.InteractionType interactionType
    {
        get => InteractionType.Targeted;
    }

    public override void GrantReward(GrantParams grantParams)
    {
        // intentionally calling when there is no "interaction" mode, so this presents a transition without dismissing the event popup
        grantParams.coreGameManagers.GetSaveManager().StartCoroutine(ShowDeckSelection(grantParams, false));
    }

    public IEnumerator GrantTemporaryReward(GrantParams grantParams, Action<List<CardState>> cardsChosenCallback, Func<CardState, bool> additionalFilter)
    {
        yield return ShowDeckSelection(grantParams, temporaryReward: true, customCallback: cardsChosenCallback, additionalFilter);
    }

    IEnumerator ShowDeckSelection(GrantParams grantParams, bool temporaryReward, Action<List<CardState>> customCallback = null, Func<CardState, bool> additionalFilter = null)
    {
        // Clearing here keeps picks from an earlier grant of this same reward object out of the
        // filter and the merge.
        cardsChosen.Clear();
        // The first pass uses baseFilterData; the chosen-card delegate below replaces this value
        // before the second pass.
        CardUpgradeMaskData currentMaskData = baseFilterData;

        for(int i = 0; i < numCardsToMerge; ++i)
        {
            string instructionContent = _firstPassInstructionKey.Localize();
            // From the second pass on, the instruction names the previous pick, formatted into the
            // localized next-pass string.
            if(i > 0)
            {
                instructionContent = string.Format(_nextPassInstructionKey.Localize(), cardsChosen[i - 1].GetTitle());
            }
            
            bool cardChosen = false;

            bool interactionCompleted = false;
            // The completion callback flips this flag, and the WaitWhile below polls it, so each
            // pass pauses until its screen flow ends.
            grantParams.interactionCompleteCallback += () => interactionCompleted = true;
            DoUIScreenConfirmationFlow(ScreenName.Deck, grantParams, (screen, screenSetupConfirmation) => {
                DeckScreen deckScreen = screen as DeckScreen;
                // currentMaskData is read when the screen is set up, so the second pass sees the
                // mask chosen after the first pick. On that pass the first pick is force-excluded,
                // and numDeckScreensNeededAfterThis counts down: with two cards it is 1, then 0.
                deckScreen.Setup(new DeckScreen.Params() {
                    mode = DeckScreen.Mode.SpellMergeSelection,
                    showCancel = true,
                    rewardSource = grantParams.source,
                    cardUpgradeMaskData = currentMaskData,
                    totalUses = grantParams.correspondingReward.TotalUses,
                    sourceRewardState = grantParams.correspondingReward,
                    forceExcludeCard = i > 0 ? cardsChosen[0] : null,
                    filterFunc = cardState => { return FilterFunc(cardState, this.cardsChosen, additionalFilter, grantParams.coreGameManagers.GetRelicManager()); },
                    numDeckScreensNeededAfterThis = numCardsToMerge - i - 1,
                    includeTemporaryCardsInBattle = grantParams.includeTemporaryCardsInBattle,
                    titleKey = _rewardTitleKey,
                    overrideInstructionContent = instructionContent
                });

                deckScreen.AddDeckScreenCardStateChosenDelegate((returnCardState) => {
                    // A null result leaves cardChosen false, which the loop below treats as a
                    // cancel.
                    if(returnCardState != null)
                    {
                        this.cardsChosen.Add(returnCardState);
                        cardChosen = true;
                        // Only the first pick decides the second mask: the merge card's
                        // selectionMaskFilter, or equipmentNoAbilityFilterData when the first card
                        // has a unit ability upgrade.
                        if(i == 0)
                        {
                            currentMaskData = GetChosenMergeCardData().selectionMaskFilter;
                            if(this.cardsChosen[0].HasUnitAbilityUpgrade())
                            {
                                if(this.cardsChosen[0].GetCardType() != CardType.Equipment)
                                {
                                    Log.Error(LogGroups.Gameplay, $"Equipment merge merchant: We chose a room card that has a unit ability.  A room card shouldn't have a unit ability. {this.cardsChosen[0].GetDebugName()}");
                                }
                                currentMaskData = equipmentNoAbilityFilterData;
                            }
                        }
                    }
                });
            }, RewardGrantedCallbackTiming.OnItemChosen);

            yield return new WaitWhile(() => !interactionCompleted);

            // Stopping after a cancelled pass leaves fewer than numCardsToMerge picks, so the
            // branch below only logs a cancel.
            if(!cardChosen)
                break;
        }

        // Both picks are needed. The reward screen previews the merged card before anything in the
        // deck changes.
        if(cardsChosen.Count == numCardsToMerge)
        {
            grantParams.systemManagers.GetScreenManager().ShowScreen(ScreenName.Reward, screen => {
                CardDisplayedAsReward displayedSpellCard = new CardDisplayedAsReward(CreateMergedCardStateForPreview(grantParams));
                displayedSpellCard.CanBeSkipped = true;
                // Temporary grants show a plain confirm label; otherwise the label formats
                // grantParams.displayedCost into the localized gold confirm string.
                displayedSpellCard.CollectButtonLabelOverride = temporaryReward ? "Confirm".Localize() : string.Format("ScreenReward_GoldForConfirmMergeFormat".Localize(), grantParams.displayedCost);
                displayedSpellCard.SkipButtonLabelKeyOverride = "Cancel";
                List<IRewardDisplayable> displayableRewards = new List<IRewardDisplayable>() { displayedSpellCard };
                (screen as RewardScreen).ShowDisplayableRewards(displayableRewards, source: GrantableRewardData.Source.Merchant, rewardGrantedCallback: (GrantResult rewardResult) => {
                    // A caller-supplied callback receives the picks instead, and that path skips
                    // the merge, the analytics event, the grant callback and the claim.
                    if(customCallback != null)
                    {
                        customCallback(cardsChosen);
                        return;
                    }
                    // The merge runs first; the analytics event then still records the IDs of the
                    // two removed source cards from cardsChosen.
                    MergeCardsAndUpdateDeck(grantParams);

                    Analytics.Track(new AnalyticsEvent.CardsMergedEvent(saveManager.GetCommonAnalyticsRunProperties()) {
                        string1 = cardsChosen[0].GetID(),
                        string2 = cardsChosen[1].GetID(),
                    });
                    grantParams.rewardGrantedCallback?.Invoke(new GrantResult());
                    grantParams.correspondingReward.ClaimReward();
                    Log.Info(LogGroups.Gameplay, $"Granted EquipmentMergeRewardData reward {GetCardData().GetAssetKey()}");
                });
            });
        }
        else
        {
            Log.Info(LogGroups.Gameplay, $"Cancelled EquipmentMergeRewardData");
        }
    }

    /// <summary>
    /// Returns true for a card that is kept out of the selection. That is a card that fails the
    /// merge card's mask, one the optional extra filter flags, one sharing a card data ID with a
    /// pick, or one from a disallowed pair with a card already chosen. Example: with pair (A, B)
    /// and A chosen, candidate B matches both checks in the loop and returns true. With nothing
    /// chosen, no pair applies.
    /// </summary>
    public bool FilterFunc(CardState cardState, List<CardState> cardsChosen, Func<CardState, bool> additioinalFilter, RelicManager relicManager)
    {
        if(!equipmentMergeCardData.selectionMaskFilter.FilterCard(cardState, relicManager))
            return true;

        if(additioinalFilter != null && additioinalFilter(cardState))
            return true;

        // The match is on card data IDs, so another copy of an already chosen card is excluded
        // too, not only the same instance.
        int findIndex = cardsChosen.FindIndex(chosenCardState => { return cardState.GetCardDataID() == chosenCardState.GetCardDataID(); });
        if(findIndex != -1)
            return true;

        foreach(DisallowedPairs disallowedPair in disallowedPairs)
        {
            bool containsDisallowedPair = cardsChosen.FindIndex(
                                              chosenCardState => {
                                                  return chosenCardState.GetCardDataID() == disallowedPair.card1.GetID() ||
                                                      chosenCardState.GetCardDataID() == disallowedPair.card2.GetID();
                                              }) != -1;
            bool isDisallowedCard = cardState.GetCardDataID() == disallowedPair.card1.GetID() || cardState.GetCardDataID() == disallowedPair.card2.GetID();
            if(containsDisallowedPair && isDisallowedCard)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds a card state for display only, from the merge card and the same modifiers the real
    /// merge uses, so the preview matches the result; nothing is added to the deck here.
    /// </summary>
    CardState CreateMergedCardStateForPreview(GrantParams grantParams)
    {
        IGameRunManagers gameRunManagers = grantParams.coreGameManagers;
        RelicManager relicManager = gameRunManagers.GetRelicManager();
        SaveManager saveManager = gameRunManagers.GetSaveManager();
        AllGameData allGameData = gameRunManagers.GetAllGameData();
        CardStateModifiers modifiers = GetStartingModifiersForChosenCards(gameRunManagers);
        return CardStateHelper.CreateCardStateFromData(
                    GetCardData(),
                    modifiers,
                    applyExistingRelicModifiers: true,
                    setupStartingUpgrades: true,
                    setPurified: false,
                    relicManager,
                    saveManager,
                    allGameData);
    }

    private void MergeCardsAndUpdateDeck(GrantParams grantParams)
    {
        SaveManager saveManager = grantParams.coreGameManagers.GetSaveManager();
        // Modifiers are built first, while the chosen cards are still in the deck. Then each
        // source card is removed, and one new card is added from the merge card data.
        CardStateModifiers startingModifiers = GetStartingModifiersForChosenCards(grantParams.coreGameManagers);
        foreach(CardState card in cardsChosen)
        {
            saveManager.RemoveCardFromDeck(card);
        }
        saveManager.AddCardToDeck(GetCardData(), startingModifiers, showAnimation: ShowRewardAnimationInEvent);
    }

    /// <summary>
    /// Folds all picks into one modifier set. Each pick is recorded as a merge source, its cost is
    /// added to the additional cost, and its upgrades are appended; the optional upgrade comes
    /// last. Example: picks costing 1 and 2 raise the additional cost by 3.
    /// </summary>
    public CardStateModifiers GetStartingModifiersForChosenCards(IGameRunManagers gameRunManagers)
    {
        SaveManager saveManager = gameRunManagers.GetSaveManager();
        CardStatistics cardStatistics = gameRunManagers.GetCardStatistics();
        AllGameData allGameData = gameRunManagers.GetAllGameData();
        CardStateModifiers modifiers = new CardStateModifiers();
        foreach(CardState card in cardsChosen)
        {
            modifiers.AddSourceMergeCard(card, saveManager);
            modifiers.IncrementAdditionalCost(card.GetCost(cardStatistics, null, null, null));
            card.GetCardStateModifiers().AppendUpgradesTo(modifiers, allGameData);
        }
        if(optionalUpgrade != null)
        {
            CardUpgradeState newUpgrade = new CardUpgradeState();
            newUpgrade.Setup(optionalUpgrade);
            modifiers.AddUpgrade(newUpgrade);
        }
        return modifiers;
    }

    /// <summary>
    /// Returns equipmentMergeCardData in every case, but logs an error when nothing is chosen yet
    /// or when the first pick's card type differs from the merge card's type.
    /// </summary>
    MergeCardData GetChosenMergeCardData()
    {
        if(cardsChosen.Count > 0)
        {
            CardType targetCardType = cardsChosen[0].GetCardType();
            if(equipmentMergeCardData.cardData.GetCardType() == targetCardType)
            {
                return equipmentMergeCardData;
            }
        }
        Log.Error(LogGroups.Gameplay, "EquipmentMergeRewardData.GetChosenMergeCardData: Merge card not found");
        return equipmentMergeCardData;
    }

    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        Log.Error(LogGroups.Engine, "Not fully supported, because we're not looking up baseFilterData, but this code was copied from SpellMergeRewardData -JD 6/28/24");
        // Resolves the stored ID back to card data, and reports false when no card with that ID is
        // found.
        equipmentMergeCardData.cardData = allGameData.FindCardData(equipmentMergeCardData.cardDataId);
        return (equipmentMergeCardData.cardData != null);
    }

    public void SetIdFromData()
    {
        // Counterpart of LoadFromFile: it stores the ID of the current card reference so that
        // reference can be restored later.
        equipmentMergeCardData.cardDataId = equipmentMergeCardData.cardData.GetID();
    }

    public List<CardData> GetAllCardData()
    {
        return new List<CardData>() { equipmentMergeCardData.cardData };
    }

    /// <summary>
    /// Goes through GetChosenMergeCardData, so calling this before any pick logs an error.
    /// </summary>
    public CardData GetCardData()
    {
        return GetChosenMergeCardData().cardData;
    }
}
