/*
 * Builds a card draft reward. It gathers candidate cards from a card pool, filtered by class and
 * rarity, then picks a rarity for each option, either from ticket weights or uniformly from a
 * range, and adds distinct cards of that rarity or of the nearest lower rarity that has any.
 * GrantReward sets the rarity floor, the ceiling and the match rule, which can come from the run's
 * rarity bucket or from an active relic. It then calls GetCardsFromClasses, which fills the
 * selected list through SelectCardRarity and AddNonDuplicateRandom. The picks are loaded behind a
 * loading screen, and then either the first card goes straight into the deck or the draft screen
 * opens. A rarity popped from the run's bucket is written back to the run state only when the
 * interaction completes.
 */
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(fileName = "NewDraftRewardData", menuName = "Data/Reward/DraftRewardData")]
public sealed class DraftRewardData : GrantableRewardData {
    #region Inspector
    [Header("Draft Reward Data")]
    [SerializeField] private CardPool draftPool;
    [SerializeField, EnumFlag] private RunState.ClassType classType;
    /// <summary>
    /// Each pass of the loop in GetCardsFromClasses tries to add one card, so the draft can end up
    /// with fewer options than this if no unpicked candidate remains at any rarity.
    /// </summary>
    [SerializeField, Range(1, 3)] private uint draftOptionsCount = 3;
    /// <summary>
    /// Passed unchanged to the draft screen setup.
    /// </summary>
    [SerializeField] private int extraCopies = 0;
    [SerializeField] private bool disableSkip = false;
    [SerializeField] private bool ignoreRelicRarityOverride;

    [SerializeField, Tooltip("When enabled, picks a rarity floor randomly from the RunData defined rarity buckets. If not enabled, uses rarity floor defined below.")]
    private bool useRunRarityFloors;

    [SerializeField, Tooltip("When enabled, flattens the draft rate for available rarities")]
    private bool flattenRarityForDraftRate;

    [SerializeField, Tooltip("CardRarityType rarity floor to be used when useRunRarityFloors is false.")]
    private CollectableRarity rarityFloorOverride = CollectableRarity.Common;

    [SerializeField, Tooltip("CardRarityType rarity ceiling to be used when useRunRarityFloors is false.")]
    private CollectableRarity rarityCeilingOverride = CollectableRarity.Unset;

    [SerializeField, Tooltip("Used to grant a single card instantly instead of a draft choice format, currently being used for story rewards.")]
    private bool grantSingleCard;

    /// <summary>
    /// When set, GetCardsFromClasses draws only from classDataOverride's cards. This takes priority
    /// over relic class overrides and the classType flags.
    /// </summary>
    [SerializeField] private bool classTypeOverride;
    [SerializeField] private ClassData classDataOverride;
    /// <summary>
    /// When set, the card ticket list below is used for rarity weights instead of the run's card
    /// tickets.
    /// </summary>
    [SerializeField] private bool useDraftTicketOverrideValues;

    [Header("Override ticket values")]
    [SerializeField] private List<RarityTicket> cardRarityTicketValues = new();
    [SerializeField] private List<RarityTicket> enhancerRarityTicketValues = new();
    [SerializeField] private List<RarityTicket> relicRarityTicketValues = new();

    [SerializeField, Tooltip("When populated, will replace the draft pool with the specified one, when the corresponding relic is active")]
    private List<RelicDraftPoolSubstitution> relicDraftPoolSubstitutions = new();

    [Serializable]
    public class RelicDraftPoolSubstitution {
        [SerializeField] private RelicData relicData;
        [SerializeField] private CardPool replacementDraftPool;
        public RelicData RelicData => relicData;
        public CardPool ReplacementDraftPool => replacementDraftPool;
    }
    #endregion

    public List<RarityTicket> GetCardRarityTicketValues() => cardRarityTicketValues;
    public List<RarityTicket> GetEnhancerRarityTicketValues() => enhancerRarityTicketValues;
    public List<RarityTicket> GetRelicRarityTicketValues() => relicRarityTicketValues;

    /// <summary>
    /// Rents a pooled list, fills it with the override tickets for the given type and returns the
    /// disposable wrapper. The caller must dispose it, as the using block in GetCardsFromClasses
    /// does, to return the list to the pool.
    /// </summary>
    private UsingGenericPoolObject<List<RarityTicket>> GetTempRarityTicketValuesOverride(RarityTicketType rarityTicketListType) {
        var returnList = GenericPools.GetList<RarityTicket>(out var rarityTicketListAddress);
        GetRarityTicketValuesOverride(rarityTicketListType, rarityTicketListAddress);
        return returnList;
    }

    /// <summary>
    /// Each override ticket goes through RarityTicketFloat and back. The target is cleared only
    /// after the conversion, so it ends with exactly one ticket per override entry, in the same
    /// order.
    /// </summary>
    private void GetRarityTicketValuesOverride(RarityTicketType rarityTicketListType, List<RarityTicket> rarityTicketValues) {
        using var rarityTicketFloatPool = GenericPools.GetList<RarityTicketFloat>(out var rarityTicketFloatList);

        var ticketListToOverride = GetRarityTicketOverrideValues(rarityTicketListType);
        foreach (var rarityTicket in ticketListToOverride) {
            rarityTicketFloatList.Add(RarityTicketFloat.Create(rarityTicket));
        }

        rarityTicketValues.Clear();
        foreach (var override_rarityTicketFloat in rarityTicketFloatList) {
            rarityTicketValues.Add(override_rarityTicketFloat.CreateRarityTicket());
        }
    }

    /// <summary>
    /// An unknown type logs a warning and yields a new empty list, so the caller gets no tickets
    /// instead of an exception.
    /// </summary>
    private List<RarityTicket> GetRarityTicketOverrideValues(RarityTicketType type) {
        switch (type) {
            case RarityTicketType.Card:
                return cardRarityTicketValues;
            case RarityTicketType.Enhancer:
                return enhancerRarityTicketValues;
            case RarityTicketType.Relic:
                return relicRarityTicketValues;
            default:
                Log.Warning(LogGroups.Gameplay, $"GetRarityTicketValues unknown type: {type}");
                return new List<RarityTicket>();
        }
    }

    /// <summary>
    /// grantSingleCard turns the reward into an instant grant with no draft screen.
    /// </summary>
    public override InteractionType interactionType => grantSingleCard ? InteractionType.Instant : InteractionType.Draft;
    public override bool CanBeSkipped => grantSingleCard;
    /// <summary>
    /// Skipping the draft pays the balance data's per-card gold amount, passed through the override
    /// helper.
    /// </summary>
    public override int GetGoldForSkipping(BalanceData.GoldForSkippingRewardsData data) => GetGoldForSkippingOverride(data.individualCard);

    public RunState.ClassType ClassType => classType;

    public override void GrantReward(GrantParams grantParams) {
        // None means no class flag is set. Nothing is granted and no callback fires.
        if (classType == RunState.ClassType.None) {
            Log.Error(LogGroups.Gameplay, "Draft reward must be of a valid class type, currently none selected for - " + this.RewardTitle + ".");
            return;
        }

        SaveManager saveManager = grantParams.coreGameManagers.GetSaveManager();
        RelicManager relicManager = grantParams.coreGameManagers.GetRelicManager();

        var selectedCards = new List<CardData>();
        CollectableRarity rarityFloor = rarityFloorOverride;
        // Unset becomes null, meaning no upper limit. Flattened mode then uses Champion as its
        // top.
        CollectableRarity? rarityCeiling = rarityCeilingOverride != CollectableRarity.Unset ? rarityCeilingOverride : null;
        CardDraftRarityBucket mainClassCardRarityBucketCopy = null;
        CardDraftRarityBucket subclassCardRarityBucketCopy = null;

        // Registered before anything is popped, and it runs only on interaction completion. It
        // commits the popped bucket copy into the run state, so a draft that never completes
        // leaves the run's bucket unchanged.
        grantParams.interactionCompleteCallback += () => {
            if (mainClassCardRarityBucketCopy != null) {
                grantParams.coreGameManagers.GetSaveManager().GetRunState().GetMainClassCardRarityBucket().CopyFrom(mainClassCardRarityBucketCopy);
            }

            if (subclassCardRarityBucketCopy != null) {
                grantParams.coreGameManagers.GetSaveManager().GetRunState().GetSubclassCardRarityBucket().CopyFrom(subclassCardRarityBucketCopy);
            }
        };

        // Run floors apply only when classType is exactly MainClass or exactly SubClass. With both
        // flags set, rarityFloorOverride stays the floor.
        if (useRunRarityFloors && classType != (RunState.ClassType.MainClass | RunState.ClassType.SubClass)) {
            if (classType == RunState.ClassType.MainClass) {
                // The pop acts on a copy, not the live bucket. Only the completion callback above
                // writes the result back.
                mainClassCardRarityBucketCopy = grantParams.coreGameManagers.GetSaveManager().GetRunState().GetMainClassCardRarityBucket().Copy();
                rarityFloor = mainClassCardRarityBucketCopy.Pop();
            } else if (classType == RunState.ClassType.SubClass) {
                subclassCardRarityBucketCopy = grantParams.coreGameManagers.GetSaveManager().GetRunState().GetSubclassCardRarityBucket().Copy();
                rarityFloor = subclassCardRarityBucketCopy.Pop();
            }
        }

        // Default rule: a card passes if its rarity is at or above the floor and, when a ceiling
        // exists, at or below it. For example, with floor Common and ceiling Rare, Common and Rare
        // pass and Champion fails.
        CardPoolHelper.RarityCondition rarityCondition = (rarityFloor, rarityCeling, cardRarity) => {
            if (rarityFloor <= cardRarity) {
                if (rarityCeling.HasValue) {
                    return cardRarity <= rarityCeling.GetValueOrDefault() && rarityCeling != null;
                }

                return true;
            }

            return false;
        };

        // An active relic floor replaces the floor, unless ignoreRelicRarityOverride is set. It
        // also narrows the rule to an exact match, so only cards of exactly that rarity pass and
        // the rule ignores the ceiling.
        if (!ignoreRelicRarityOverride && relicManager.TryGetDraftFloorOverride(out CollectableRarity relicFloor)) {
            rarityFloor = relicFloor;
            rarityCondition = (paramRarity, _, cardRarity) => { return paramRarity == cardRarity; };
        }

        // selectedCards is filled synchronously here, so the loading callback below sees the final
        // picks.
        GetCardsFromClasses(saveManager, relicManager, selectedCards, rarityFloor, rarityCeiling, rarityCondition);
        // The loading task loads the picked cards, then runs the callback that grants the card or
        // shows the draft.
        LoadingScreen.AddTask(new LansaLix.Loading.LoadAdditionalCards(selectedCards, false, LoadingScreen.DisplayStyle.Spinner, () => {
            // Show Draft Screen

            if (grantSingleCard) {
                // Single-card mode uses only the first pick. Invoking interactionCompleteCallback
                // also commits any popped bucket.
                saveManager.AddCardToDeck(selectedCards[0]);
                grantParams.rewardGrantedCallback?.Invoke(new GrantResult(selectedCards[0].GetID(), selectedCards[0].GetAssetKey(), typeAnalyticsName: "CardDraft"));
                grantParams.interactionCompleteCallback?.Invoke();
            } else {
                var fromRewardNodeData = grantParams.correspondingReward?.FromRewardNode;
                // The title comes from the reward node's tooltip when the reward came from a node,
                // otherwise RewardTitle.
                var title = fromRewardNodeData?.GetTooltipTitle() ?? RewardTitle;

                DoUIScreenConfirmationFlow(ScreenName.Draft, grantParams, (IScreen screen, ScreenSetupConfirmationDelegate screenSetupConfirmation) => {
                    var draftScreen = screen as CardDraftScreen;
                    CardManager cardManager = null;
                    if (AllGameManagers.Instance != null) {
                        cardManager = AllGameManagers.Instance.GetCardManager();
                    }
                    // Skipping is offered unless disableSkip is set. The chosen result is
                    // forwarded to the confirmation flow before the screen closes.
                    draftScreen.Setup(selectedCards, title, extraCopies, !disableSkip, fromRewardNodeData != null, cardManager, returnGrantedResult => {
                        screenSetupConfirmation.Invoke(returnGrantedResult);
                        draftScreen.Close();
                    });
                }, RewardGrantedCallbackTiming.OnItemChosen);
            }
        }), true);

    }

    /// <summary>
    /// Collects candidates into a pooled list, then for each of the draftOptionsCount options
    /// chooses a rarity and adds one card that is not yet in addToList.
    /// </summary>
    private void GetCardsFromClasses(SaveManager saveManager, RelicManager relicManager, List<CardData> addToList, CollectableRarity rarityFloor, CollectableRarity? rarityCeiling, CardPoolHelper.RarityCondition rarityCondition) {
        using var cardRarityListPool = GenericPools.GetList<CardData>(out var cardRarityList);

        var pool = draftPool;
        foreach (var substitution in relicDraftPoolSubstitutions) {
            if (relicManager.HasRelicState(substitution.RelicData.GetID())) {
                pool = substitution.ReplacementDraftPool;
            }
        }

        // Look in RunData to get out the classes we should look at
        // If classType override is set use that
        if (classTypeOverride) {
            // Uses the override class's own level in the run.
            cardRarityList.AddRange(CardPoolHelper.GetCardsForClass(pool, classDataOverride, saveManager.GetClassLevelInRun(classDataOverride.GetID()), rarityFloor, rarityCeiling, saveManager, rarityCondition));
        } else if (relicManager.TryGetOverrideDraftClassTypeRelic(out var relic)) {
            // The relic rewrites the configured flags, and each flag in the result adds that
            // class's cards.
            var overrideClassType = relic.ApplyClassTypeOverride(classType);
            if (overrideClassType.HasFlag(RunState.ClassType.MainClass)) {
                cardRarityList.AddRange(CardPoolHelper.GetCardsForClass(pool, saveManager.GetMainClass(),
                    saveManager.GetMainClassLevelInRun(), rarityFloor, rarityCeiling, saveManager,
                    rarityCondition));
            }

            if (overrideClassType.HasFlag(RunState.ClassType.SubClass)) {
                cardRarityList.AddRange(CardPoolHelper.GetCardsForClass(pool, saveManager.GetSubClass(),
                    saveManager.GetSubClassLevelInRun(), rarityFloor, rarityCeiling, saveManager, rarityCondition));
            }
        } else if (relicManager.HasRelicState("9fadc5fd-a4c5-423b-a8c5-8b1e333dc61d")) {
            // Skip to including all cards from all classes
            cardRarityList.AddRange(CardPoolHelper.GetCardsForAnyOrAllClasses(pool, rarityFloor, rarityCeiling, saveManager, rarityCondition));
        } else {
            // Each flag set in classType adds its class's cards. With both set, both lists are
            // combined.
            if (classType.HasFlag(RunState.ClassType.MainClass)) {
                cardRarityList.AddRange(CardPoolHelper.GetCardsForClass(pool, saveManager.GetMainClass(), saveManager.GetMainClassLevelInRun(), rarityFloor, rarityCeiling, saveManager, rarityCondition));
            }
            if (classType.HasFlag(RunState.ClassType.SubClass)) {
                cardRarityList.AddRange(CardPoolHelper.GetCardsForClass(pool, saveManager.GetSubClass(), saveManager.GetSubClassLevelInRun(), rarityFloor, rarityCeiling, saveManager, rarityCondition));
            }
        }

        // A second candidate list is fetched with a null class and the same rarity rules.
        // AddNonDuplicateRandom scans it after the class list as one combined range.
        var closestRarityList = CardPoolHelper.GetCardsForClass(pool, null, rarityFloor, rarityCeiling, saveManager, rarityCondition);
        // Both branches yield a disposable wrapper, and the using block below returns its list.
        var rarityTicketValues = useDraftTicketOverrideValues ? GetTempRarityTicketValuesOverride(RarityTicketType.Card) : saveManager.GetTempRarityTicketValues(RarityTicketType.Card);
        using (rarityTicketValues) {
            // Earlier picks sit in addToList, which AddNonDuplicateRandom treats as exclusions, so
            // later passes cannot repeat them.
            for (int i = 0; i < draftOptionsCount; i++) {
                if (flattenRarityForDraftRate) {
                    // Flattened mode picks a rarity uniformly, ignoring tickets. The upper bound
                    // defaults to Champion when no ceiling is set; the +1 includes it, as Range
                    // excludes its maximum.
                    var rarity = (CollectableRarity)RandomManager.Range((int)rarityFloor, (int)(rarityCeiling ?? CollectableRarity.Champion) + 1, RngId.Rewards);
                    AddNonDuplicateRandom(cardRarityList, closestRarityList, addToList, rarity);
                } else {
                    // Weighted draw over the tickets at or above the floor.
                    AddNonDuplicateRandom(cardRarityList, closestRarityList, addToList, SelectCardRarity(rarityTicketValues.Get(), rarityFloor));
                }
            }
        }
    }

    /// <summary>
    /// Starting at the target rarity, steps down one value at a time until some unpicked candidate
    /// has that exact rarity, then picks one from all of them. For example, if the target is value
    /// 3 with nothing unpicked at 3 but two cards at 2, one of those two is added. If nothing is
    /// found down to 0, no card is added.
    /// </summary>
    private void AddNonDuplicateRandom(List<CardData> cardRarityList, List<CardData> closestRarityList, List<CardData> existingPicks, CollectableRarity rarity) {
        List<CardData> allAvailableCards = new List<CardData>();
        // The two lists are walked as one index range, cardRarityList first. A null closestRarityList counts as empty.
        int totalCount = cardRarityList.Count + (closestRarityList?.Count ?? 0);
        for (int i = (int)rarity; i >= 0; i--) {
            bool foundAnyCards = false;
            for (int j = 0; j < totalCount; j++) {
                CardData candidateCard = j < cardRarityList.Count ? cardRarityList[j] : closestRarityList[j - cardRarityList.Count];
                // A card that appears in both lists is collected twice, which doubles its chance.
                if ((int)candidateCard.GetRarity() == i && !existingPicks.Contains(candidateCard)) {
                    allAvailableCards.Add(candidateCard);
                    foundAnyCards = true;
                }
            }
            if (foundAnyCards) break;
        }

        // addToList stays shorter than draftOptionsCount in this case.
        if (allAvailableCards.Count <= 0) return;

        // Tries up to 20 random draws on the Rewards RNG stream, then falls back to a shuffled
        // scan that takes the first unpicked card.
        const int tryCount = 20;
        for (int i = 0; i < tryCount; i++) {
            var index = RandomManager.Range(0, allAvailableCards.Count, RngId.Rewards);
            if (!existingPicks.Contains(allAvailableCards[index])) {
                existingPicks.Add(allAvailableCards[index]);
                return;
            }
        }

        var shuffled = new List<CardData>(allAvailableCards);
        shuffled.Shuffle(RngId.Rewards);
        for (int i = 0; i < shuffled.Count; i++) {
            var card = shuffled[i];
            if (!existingPicks.Contains(card)) {
                existingPicks.Add(card);
                return;
            }
        }
    }

    /// <summary>
    /// Weighted pick over tickets at or above the floor. For example, with tickets Common 60, Rare
    /// 30 and Champion 10 and a floor of Rare, the total is 40: a draw of 1 to 30 gives Rare, and 31 to
    /// 40 gives Champion.
    /// </summary>
    public static CollectableRarity SelectCardRarity(List<RarityTicket> ticketValues, CollectableRarity rarityFloor) {
        // Only tickets at or above the floor count toward the total.
        int validRarityTicketAmount = 0;
        for (int i = 0; i < ticketValues.Count; i++) {
            if (ticketValues[i].rarityType >= rarityFloor) {
                validRarityTicketAmount += ticketValues[i].ticketValue;
            }
        }

        // Range excludes its maximum, so the +1 gives a draw from 1 to the total.
        int randomTicketValue = RandomManager.Range(0, validRarityTicketAmount, RngId.Rewards) + 1;
        for (int i = 0; i < ticketValues.Count; i++) {
            if (ticketValues[i].rarityType >= rarityFloor) {
                // Tickets are walked in list order, so the order decides which draw values map to
                // which rarity, while each rarity's share still equals its weight.
                if (randomTicketValue <= ticketValues[i].ticketValue) {
                    return ticketValues[i].rarityType;
                } else {
                    randomTicketValue -= ticketValues[i].ticketValue;
                }
            }
        }

        // Reached when no eligible ticket absorbs the draw, for example when no ticket is at or
        // above the floor. The result then falls back to Common.
        Log.Error(LogGroups.Gameplay, "Could not randomly select a card rarity.");
        return CollectableRarity.Common;
    }
}
