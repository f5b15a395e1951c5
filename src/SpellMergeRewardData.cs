/*
 * Grants a merged spell by letting the player pick two cards from the deck on successive deck
 * screens. GrantReward starts the ShowDeckSelection coroutine on the screen manager, and the first
 * screen uses a filter built by CreateInitialFilter. The first pick's target mode selects which
 * MergeCardData's filter and result card apply to the second pick. Picks accumulate in
 * cardsChosen, and only when both are made does MergeCards add the result card, carrying the
 * picked cards as merge sources, before the reward is claimed. LoadFromFile and SetIdFromData
 * convert each MergeCardData between its stored card ID and its CardData reference.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine;

public sealed class SpellMergeRewardData : GrantableRewardData, IGrantableDataFromFileLoadable
{
    /// <summary>
    /// Number of picks and of deck screens, and also the minimum count of matching deck cards a
    /// merge filter needs in CreateInitialFilter.
    /// </summary>
    public readonly int numCardsToMerge = 2;
    
    [Header("SpellMergeRewardData CardReward")]
    [SerializeField] private CardUpgradeMaskData baseFilterData;
    [SerializeField] private CardPool cardsToIgnore;
    [SerializeField] private List<MergeCardData> mergeCardDatas = new List<MergeCardData>();

    /// <summary>
    /// Shared state for one grant: cleared when ShowDeckSelection starts, then read afterwards by
    /// MergeCards and GetCardData.
    /// </summary>
    private List<CardState> cardsChosen = new List<CardState>();

    private const string _firstPassInstructionKey = "MergeSpell_FirstInstruction";
    private const string _nextPassInstructionKey = "MergeSpell_NextInstruction";

    public override InteractionType interactionType => InteractionType.Targeted;

    public override void GrantReward(GrantParams grantParams)
    {
        grantParams.systemManagers.GetScreenManager().StartCoroutine(ShowDeckSelection(grantParams));
    }

    private IEnumerator ShowDeckSelection(GrantParams grantParams)
    {
        cardsChosen.Clear();

        CardUpgradeMaskData currentMaskData = CreateInitialFilter(grantParams.coreGameManagers.GetSaveManager(), grantParams.coreGameManagers.GetSaveManager().RelicManager);
        // One pass per pick; with two picks, numDeckScreensNeededAfterThis is 1 on the first pass
        // and 0 on the second.
        for (int cardChosenCount = 0; cardChosenCount < numCardsToMerge; ++cardChosenCount)
        {
            string instructionContent = _firstPassInstructionKey.Localize();
            if (cardChosenCount > 0)
            {
                // From the second pass on, the instruction names the previously picked card's
                // title.
                instructionContent = string.Format(_nextPassInstructionKey.Localize(), cardsChosen[cardChosenCount - 1].GetTitle());
            }

            bool cardChosen = false;
            bool interactionCompleted = false;
            // Each pass adds a handler that sets this pass's own flag, which the coroutine waits
            // on below.
            grantParams.interactionCompleteCallback += () => interactionCompleted = true;
            DoUIScreenConfirmationFlow(ScreenName.Deck, grantParams, (screen, screenSetupConfirmation) => 
            {
                DeckScreen deckScreen = screen as DeckScreen;
                deckScreen.Setup(new DeckScreen.Params
                {
                    mode = DeckScreen.Mode.SpellMergeSelection,
                    showCancel = true,
                    rewardSource = grantParams.source,
                    cardUpgradeMaskData = currentMaskData,
                    totalUses = grantParams.correspondingReward.TotalUses,
                    sourceRewardState = grantParams.correspondingReward,
                    forceExcludeCard = cardChosenCount > 0 ? cardsChosen[cardChosenCount - 1] : null,
                    numDeckScreensNeededAfterThis = numCardsToMerge - (cardChosenCount + 1),
                    titleKey = _rewardTitleKey,
                    overrideInstructionContent = instructionContent
                }); 
                deckScreen.AddDeckScreenCardStateChosenDelegate((CardState returnCardState) => 
                {
                    if (returnCardState != null)
                    {
                        SpellTargetChosen(returnCardState, grantParams);
                        cardChosen = true;

                        // Only the first pick narrows the filter: its target mode's
                        // selectionMaskFilter replaces the initial filter. The second screen also
                        // receives that first card as forceExcludeCard.
                        if (cardChosenCount == 0)
                        {
                            MergeCardData mergeCardData = GetMergeCardData(returnCardState.GetCardTargetMode());
                            if (mergeCardData != null)
                            {
                                currentMaskData = mergeCardData.selectionMaskFilter;
                            }
                            else
                            {
                                Log.Error(LogGroups.StoryEvents, "Trying to Merge Spell with incorrect TargetType");
                            }
                        }
                    }
                });
            }, RewardGrantedCallbackTiming.OnItemChosen);

            // Suspends until the interaction reports complete. A pass that completes without a
            // pick ends the loop.
            yield return new WaitWhile(() => !interactionCompleted);

            if (!cardChosen)
            {
                break;
            }
        }

        // Nothing is granted or claimed unless both picks were made; a partial selection is only
        // logged.
        if (cardsChosen.Count == numCardsToMerge)
        {
            MergeCards(grantParams);
            grantParams.rewardGrantedCallback?.Invoke(default);
            grantParams.correspondingReward.ClaimReward();
            Log.Info(LogGroups.Gameplay, "Granted SpellMergeRewardData reward " + GetCardData().GetAssetKey());
        }
        else
        {
            Log.Info(LogGroups.Gameplay, "Cancelled SpellMergeRewardData");
        }
    }

    public CardUpgradeMaskData CreateInitialFilter(SaveManager saveManager, RelicManager relicManager)
    {
        // Starts from baseFilterData and adds each merge filter that at least numCardsToMerge deck
        // cards pass. For example, if three deck cards pass one filter and one card passes
        // another, only the first filter is added.
        List<CardUpgradeMaskData> initialMasks = new List<CardUpgradeMaskData>();
        initialMasks.Add(baseFilterData);

        foreach (var mergeCardData in mergeCardDatas)
        {
            if (GetFilteredCardCount(mergeCardData.selectionMaskFilter, saveManager, relicManager) >= numCardsToMerge)
            {
                initialMasks.Add(mergeCardData.selectionMaskFilter);
            }
        }

        // Only allow cards that meet all Merge criteria
        CardUpgradeMaskData initialMaskData = CardUpgradeMaskData.MergeFilters(initialMasks);
        // Cards in cardsToIgnore are then disallowed on top of the merged filter.
        initialMaskData.AddDisallowedCardPool(cardsToIgnore);

        return initialMaskData;
    }

    private int GetFilteredCardCount(CardUpgradeMaskData maskData, SaveManager saveManager, RelicManager relicManager)
    {
        int count = 0;
        foreach(var card in saveManager.GetDeckState())
        {
            if (maskData.FilterCard(card, relicManager))
            {
                count++;
            }
        }
        return count;
    }

    private void MergeCards(GrantParams grantParams)
    {
        CardStateModifiers cardStateModifiers = new CardStateModifiers();
        foreach (CardState cardState in cardsChosen)
        {            
            // Each source is rebuilt as a fresh CardState from the CardData found by its ID,
            // rather than passing the deck instance.
            CardState sourceCardState = new CardState();
            CardData cardData = saveManager.GetAllGameData().FindCardData(cardState.GetCardDataID());
            sourceCardState.Setup(cardData, saveManager, true);
            cardStateModifiers.AddSourceMergeCard(sourceCardState, grantParams.coreGameManagers.GetSaveManager());
        }

        // The result card comes from GetCardData, so it depends on the first pick's target mode.
        // It is added without extra copies.
        grantParams.coreGameManagers.GetSaveManager().AddCardToDeck(GetCardData(), cardStateModifiers, true, extraCopies: 0, applyExtraCopiesMutator: false, showAnimation: ShowRewardAnimationInEvent, setupStartingUpgrades: true);
    }

    /// <summary>
    /// Returns the first entry with a matching target mode, or null when none matches.
    /// </summary>
    private MergeCardData GetMergeCardData(CardTargetMode targetMode)
    {
        foreach (var mergeCardData in mergeCardDatas)
        {
            if (mergeCardData.cardTargetMode == targetMode)
            {
                return mergeCardData;
            }
        }
        return null;
    }

    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        bool success = true;
        foreach (var mergeCardData in mergeCardDatas)
        {
            mergeCardData.cardData = allGameData.FindCardData(mergeCardData.cardDataId);
            // Keeps resolving after a failure so every entry gets its lookup, but one missing card
            // makes the whole load report false.
            success &= mergeCardData.cardData != null;
        }
        return success;
    }

    public void SetIdFromData()
    {
        foreach (var mergeCardData in mergeCardDatas)
        {
            // Requires every cardData to be assigned; this is the reverse of LoadFromFile.
            mergeCardData.cardDataId = mergeCardData.cardData.GetID();
        }
    }

    public List<CardData> GetAllCardData()
    {
        // Entries whose card was not resolved by LoadFromFile add null to the list.
        List<CardData> datas = new List<CardData>();
        foreach (var data in mergeCardDatas)
        {
            datas.Add(data.cardData);
        }
        return datas;
    }

    private CardData GetCardData()
    {
        // Logs an error and returns null when no MergeCardData has the chosen target mode.
        var mergeCardData = GetMergeCardData(GetChosenTargetMode());
        if (mergeCardData == null)
        {
            Log.Error(LogGroups.StoryEvents, $"Trying to Get Card Data for unsupported CardTargetMode: {GetChosenTargetMode()}");
            return null;
        }
        else
        {
            return mergeCardData.cardData;
        }
    }

    private CardTargetMode GetChosenTargetMode()
    {
        if (cardsChosen == null || cardsChosen.Count == 0)
        {
            // Set if no cards were chosen, then should be a story or item event where you just get the Merged Spell
            return CardTargetMode.All;
        }
        else
        {
            return cardsChosen.First().GetCardTargetMode();
        }
    }

    // Card was chosen in some way - whether it was by clicking on the CardInstance or by clicking card from a DeckSelection
    private void SpellTargetChosen(CardState chosenCard, GrantParams grantParams)
    {
        cardsChosen.Add(chosenCard);
    }

    [System.Serializable]
    public class MergeCardData
    {
        [SerializeField] public CardTargetMode cardTargetMode;
        [SerializeField] public CardData cardData;
        [SerializeField, HideInInspector] public string cardDataId;
        [SerializeField] public CardUpgradeMaskData selectionMaskFilter;
    }
}
