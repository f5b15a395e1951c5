/*
 * Fills a Unity run summary panel from one RunAggregateData record. Set stores the passed managers
 * and then fills every section: the header, run type, outcome, score, class icons, pyre heart and
 * relic collections. It then calls AddCards, and for non-endless runs AddBattles and then
 * AddPyreHearts, which walks the battle items and uses the pyre heart data filled by those earlier
 * steps. AddCards groups duplicate cards with GetUniqueCardStates and CardsMatch, sorts them with
 * CardStateSummaryComparer, and queues an art-loading task that sets cardArtLoaded when it
 * finishes. ApplyScreenInput then handles hover and preview input, and card hover is ignored until
 * cardArtLoaded is true.
 */
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public sealed class RunSummaryDetailsUI : MonoBehaviour
{
    /// <summary>
    /// Inspector-set localization keys that Set resolves with Localize for the run type and outcome
    /// labels; sharecodeKey labels any run type the switch in Set does not list.
    /// </summary>
    [Header("Loc Keys")]
    [SerializeField, LocalizedTextKey] private string victoryKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string lossKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string sharecodeKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string dailyChallengeKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string customRunKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string singleplayerKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string spChallengeKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string endlessKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string soulSaviorKey = string.Empty;

    [Header("Top Header")]
    [SerializeField, AssertNotNull] private TextMeshProUGUI userIdLabel;
    [SerializeField, AssertNotNull] private GameObject sharecodeRoot;
    [SerializeField, AssertNotNull] private TextMeshProUGUI sharecodeLabel;
    [SerializeField, AssertNotNull] private GameObject generateChallengeButton;
    [SerializeField, AssertNotNull] private TextMeshProUGUI timeLabel;
    [SerializeField, AssertNotNull] private GameObject victoryRoot;
    [SerializeField, AssertNotNull] private GameObject defeatRoot;

    [Header("Run Details")]
    [SerializeField, AssertNotNull] private TextMeshProUGUI runTypeLabel;
    [SerializeField, AssertNotNull] private GameObject outcomeContainerDefault;
    [SerializeField, AssertNotNull] private Image cleanRunIcon;
    [SerializeField, AssertNotNull] private TextMeshProUGUI outcomeLabelDefault;
    [SerializeField, AssertNotNull] private GameObject outcomeContainerEndless;
    [SerializeField, AssertNotNull] private TextMeshProUGUI outcomeLabelEndless;

    [SerializeField, AssertNotNull] private TextMeshProUGUI runTimeLabel;
    [SerializeField, AssertNotNull] private CurrencyScoreRow goldScoreRow;
    [SerializeField, AssertNotNull] private GameObject scoreContainer;
    [SerializeField, AssertNotNull] private TextMeshProUGUI scoreLabel;

    [Header("Run Setup Info")]
    [SerializeField, AssertNotNull] private ClassIconUI mainClanUI;
    [SerializeField, AssertNotNull] private ClassIconUI subClanUI;
    [SerializeField, AssertNotNull] private PyreHeartInfoUI pyreHeartUI;
    [SerializeField, AssertNotNull] private GameObject covenantContainer;
    [SerializeField, AssertNotNull] private TextMeshProUGUI covenantLabel;
    [SerializeField, AssertNotNull] private GameObject difficultyTierContainer;
    [SerializeField, AssertNotNull] private DifficultyTierUI difficultyTierUI;
    [SerializeField, AssertNotNull] private GameObject mutatorContainer;
    [SerializeField, AssertNotNull] private RelicCollectionUI mutatorCollection;

    [Header("Artifacts, Souls, Cards and Battles")]
    [SerializeField, AssertNotNull] private LayoutElement artifactsContainer;
    [SerializeField, AssertNotNull] private RelicCollectionUI blessingCollection;
    [SerializeField, AssertNotNull] private RectTransform cardsContainer;
    [SerializeField, AssertNotNull] private ScrollRect cardsScrollRect;
    [SerializeField, AssertNotNull] private LayoutGroup cardsLayout;
    [SerializeField, AssertNotNull] private CardSummaryPreview cardPreview;
    [SerializeField, AssertNotNull] private LayoutGroup battleHistoryLayout;
    [SerializeField, AssertNotNull] private GameObject battlesContainer;
    [SerializeField, AssertNotNull] private RelicCollectionUI soulsCollection;
    [SerializeField, AssertNotNull] private GameObject soulsContainer;

    [Header("Uncertain")]
    [SerializeField, AssertNotNull] private GameObject zoomButton;

    /// <summary>
    /// The record passed to Set; AddCards and AddBattles read it, so Set must assign it before
    /// calling them.
    /// </summary>
    private RunAggregateData currentRunData;
    private AllGameData allGameData;
    private SaveManager saveManager;
    private ScreenManager screenManager;
    private StatusEffectManager statusEffectManager;
    private AssetLoadingManager assetLoadingManager;
    /// <summary>
    /// Reset to false at the start of AddCards and set to true only by the loading task callback;
    /// while false, ApplyScreenInput ignores card hover.
    /// </summary>
    private bool cardArtLoaded;
    /// <summary>
    /// The one relic icon currently marked selected, kept so HighlightRelic can deselect it before
    /// selecting another.
    /// </summary>
    private RelicIconUI highlightedRelicUI;
    /// <summary>
    /// Set on card pointer enter, and only to unlocked cards; it controls zoomButton visibility and
    /// what ShowCardPreview opens.
    /// </summary>
    private CardState currentlySelectedCardState;

    private List<CardSummaryItem> cardUIs = new List<CardSummaryItem>();
    private List<BattleHistoryItem> battleHistoryItems = new List<BattleHistoryItem>();
    private List<SoulInfoUI> soulInfoUIs = new List<SoulInfoUI>();

    /// <summary>
    /// Assigned in Set only when the pyre character lookup succeeds; AddPyreHearts does nothing
    /// while it is null.
    /// </summary>
    private PyreHeartData pyreHeartData;
    private Coroutine cardsCoroutine;

    /// <summary>
    /// Picks initial focus: the blessing collection's default selectable first, and if that is null
    /// the first card item's selectable, and null when neither exists.
    /// </summary>
    public IGameUIComponent GetDefaultGameUISelectable()
    {
        IGameUIComponent selectedUIComponent = blessingCollection.GetDefaultGameUISelectable();
        if (selectedUIComponent == null)
        {
            CardSummaryItem firstCard = cardUIs.GetValueOrDefault(0);
            if (firstCard != null)
            {
                selectedUIComponent = firstCard.SelectableUI;
            }
        }
        return selectedUIComponent;
    }

    /// <summary>
    /// Keeps zoomButton in step with the active input device; OnDestroy removes this same handler.
    /// </summary>
    private void Start()
    {
        LansaLix.CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
    }

    private void OnDestroy()
    {
        LansaLix.CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);

        KillCoroutines();
    }

    /// <summary>
    /// Stops the stored coroutine if there is one and clears the field, so a second call does
    /// nothing.
    /// </summary>
    private void KillCoroutines()
    {
        if (cardsCoroutine != null)
        {
            StopCoroutine(cardsCoroutine);
            cardsCoroutine = null;
        }
    }

    /// <summary>
    /// Fills the whole panel from data. The manager fields are stored first because
    /// SetupRelicCollection, AddCards and the card hover path use them. runSummaryLeaderboardData
    /// may be null; only its challengeId is read, as a sharecode source. AddBattles must run before
    /// AddPyreHearts, which loops over the battle items AddBattles creates.
    /// </summary>
    public void Set(RunAggregateData data, RunSummaryScreen.RunSummaryLeaderboardData runSummaryLeaderboardData, AllGameData setAllGameData, StatusEffectManager setStatusEffectManager, AssetLoadingManager setAssetLoadingManager, SaveManager setSaveManager, ScreenManager setScreenManager)
    {
        currentRunData = data;
        allGameData = setAllGameData;
        saveManager = setSaveManager;
        screenManager = setScreenManager;
        statusEffectManager = setStatusEffectManager;
        assetLoadingManager = setAssetLoadingManager;

        RunType runType = data.GetRunTypeEnum();
        SpChallengeData spChallengeData = allGameData.FindSpChallengeData(data.GetSpChallengeId());

        string streamSafeName = data.GetPlatformUserDisplayName();

        // With streamer mode on, another player's name is replaced by a generated name; the local
        // player's own entry keeps its name here.
        if (saveManager.GetPreferencesManager().StreamerModeEnabled && data.GetPlatformUserId() != AppManager.PlatformServices.GetPlayerUniquePlatformID())
        {
            streamSafeName = StreamSafeIdUtility.GetStreamSafeName(data.GetPlatformUserId());
        }

        // For the local player's own entry on platforms with DisplayNameAuthority, the name comes
        // from the platform rather than the saved record.
        if (AppManager.PlatformServices.SupportsFeature(LansaLix.PlatformFeature.DisplayNameAuthority) && data.GetPlatformUserId() == AppManager.PlatformServices.GetPlayerUniquePlatformID())
        {
            streamSafeName = AppManager.PlatformServices.GetPlayerDisplayName();
        }

        TextMeshProHelper.SetTextSafe(userIdLabel, streamSafeName);

        // Hidden first so it does not carry over from a previously shown run; only the
        // MalickaChallenge case (when its data is found) and the default case turn it back on.
        sharecodeRoot.SetActive(false);

        // The escaped colons are literal colons in the .NET custom format, not the culture's time
        // separator, so the output is always in the form yyyy-MM-dd HH:mm:ss.
        System.DateTime dateTime = LocalizationUtil.GetDateTimeFromCultureCalendar(data.GetSaveDate()).ToLocalTime();
        TextMeshProHelper.SetTextSafe(timeLabel, dateTime.ToString("yyyy-MM-dd HH\\:mm\\:ss"));

        bool isEndless = data.IsEndless();

        // Endless takes precedence over the run type, so an endless run never gets a sharecode or
        // challenge name row.
        if (isEndless)
        {
            TextMeshProHelper.SetTextSafe(runTypeLabel, endlessKey.Localize());
        }
        else
        {
            switch (runType)
            {
                case RunType.Custom:
                    TextMeshProHelper.SetTextSafe(runTypeLabel, customRunKey.Localize());
                    break;
                case RunType.Class:
                    TextMeshProHelper.SetTextSafe(runTypeLabel, singleplayerKey.Localize());
                    break;
                case RunType.MalickaChallenge:
                    TextMeshProHelper.SetTextSafe(runTypeLabel, spChallengeKey.Localize());
                    // When the challenge data is missing, a warning is logged and the sharecode
                    // row stays hidden.
                    Log.AssertWarning(spChallengeData != null, LogGroups.UI, $"spChallengeData not found for MalickaChallenge run {data.GetSpChallengeId()}");
                    if (spChallengeData != null)
                    {
                        sharecodeRoot.SetActive(true);
                        TextMeshProHelper.SetTextSafe(sharecodeLabel, spChallengeData.GetNameKey().Localize());
                    }
                    break;
                case RunType.Daily:
                    TextMeshProHelper.SetTextSafe(runTypeLabel, dailyChallengeKey.Localize());
                    break;
                case RunType.RegionRun:
                    TextMeshProHelper.SetTextSafe(runTypeLabel, soulSaviorKey.Localize());
                    break;
                // Every other run type is shown as a sharecode run; a non-null leaderboard
                // challengeId takes precedence over the share code saved with the run.
                default:
                    TextMeshProHelper.SetTextSafe(runTypeLabel, sharecodeKey.Localize());
                    string sharecode = runSummaryLeaderboardData?.challengeId ?? data.GetShareCode();
                    sharecodeRoot.SetActive(true);
                    TextMeshProHelper.SetTextSafe(sharecodeLabel, sharecode);
                    break;
            }
        }

        // Endless runs swap the victory/loss block for the count of endless battles won; the score
        // and gold rows below are hidden for them too.
        outcomeContainerDefault.SetActive(!isEndless);
        cleanRunIcon.gameObject.SetActive(data.IsClean());
        TextMeshProHelper.SetTextSafe(outcomeLabelDefault, (data.GetVictory() ? victoryKey : lossKey).Localize());
        outcomeContainerEndless.SetActive(isEndless);
        if (isEndless)
        {
            TextMeshProHelper.SetTextSafe(outcomeLabelEndless, LocalizationUtil.FormatNumber(data.GetEndlessBattlesWon()));
        }

        mainClanUI.Set(allGameData.FindClassData(data.GetMainClassID()), data.GetStartingConditionsMainClassLevel(), allGameData.GetBalanceData());
        subClanUI.Set(allGameData.FindClassData(data.GetSubClassID()), data.GetStartingConditionsSubClassLevel(), allGameData.GetBalanceData());
        CharacterData pyreCharacterData = allGameData.FindCharacterData(data.GetPyreCharacterId());
        if (pyreCharacterData != null)
        {
            pyreHeartData = pyreCharacterData.GetPyreHeartData();
        }
        // Called even when the character was not found, in which case it receives null.
        pyreHeartUI.Set(pyreCharacterData, false);

        scoreContainer.SetActive(!isEndless);
        TextMeshProHelper.SetTextSafe(scoreLabel, LocalizationUtil.FormatNumber(data.GetScore()));
        TextMeshProHelper.SetTextSafe(runTimeLabel, LocalizationUtil.FormatTimeSpan(data.GetRunTime(), true));
        int numBattlesWon = data.GetNumBattlesWon();
        goldScoreRow.Set(data.GetFinalGold(), numBattlesWon);
        goldScoreRow.gameObject.SetActive(!isEndless);

        // A lazy projection to relic data IDs; SetupRelicCollection drops any ID whose lookup
        // returns null.
        var blessings = currentRunData.GetBlessings().Select(b => b.GetRelicDataID());

        SetupRelicCollection(blessingCollection, blessings, setAllGameData.FindCollectableRelicData);

        // Region runs show a difficulty tier and souls in place of the covenant level; the else
        // branch hides the tier and souls.
        if (runType == RunType.RegionRun)
        {
            int tier = currentRunData.GetStartingConditions().GetRegionRunDifficultyTier();
            difficultyTierContainer.SetActive(true);
            difficultyTierUI.SetLevel(tier);

            covenantContainer.SetActive(false);

            var souls = currentRunData.GetSouls().Select(b => b.GetRelicDataID());

            // souls is a lazy query, so it is enumerated once by this emptiness check and again by
            // SetupRelicCollection.
            soulsContainer.SetActive(!souls.IsNullOrEmpty());

            SetupRelicCollection(soulsCollection, souls, setAllGameData.FindSoulData);
        }
        else
        {
            int ascensionLevel = data.GetAscensionLevel();
            // A level of 0 or less leaves the covenant label empty rather than showing "0"; a
            // level of 3 shows the formatted "3".
            string ascensionLevelText = ascensionLevel > 0 ? LocalizationUtil.FormatNumber(ascensionLevel) : string.Empty;
            covenantContainer.SetActive(true);
            TextMeshProHelper.SetTextSafe(covenantLabel, ascensionLevelText);

            difficultyTierContainer.SetActive(false);
            soulsContainer.SetActive(false);
        }

        var mutators = data.GetMutatorIDs();
        bool hasMutators = !mutators.IsNullOrEmpty();

        generateChallengeButton.SetActive(runType.AllowGenerateChallengeButton() && !data.IsEndless());

        // The container is hidden for region runs, but the collection below is still filled
        // whenever mutators exist.
        mutatorContainer.SetActive(hasMutators && runType != RunType.RegionRun);
        if (hasMutators)
        {
            SetupRelicCollection(mutatorCollection, currentRunData.GetMutatorIDs(), setAllGameData.FindMutatorData);
        }

        AddCards();
        if (!isEndless)
        {
            AddBattles();
            AddPyreHearts();
        }

        battlesContainer.SetActive(!isEndless);

        // Each newly shown run starts on the first page of blessings.
        if (blessingCollection is PaginatedRelicCollectionUI paginatedBlessings)
        {
            paginatedBlessings.SetPage(0);
        }

        // Clears any relic highlight and card preview left from earlier interaction with the
        // panel.
        HighlightRelic(null);
        cardPreview.Hide();

        bool isVictory = data.GetVictory();

        victoryRoot.SetActive(isVictory);
        defeatRoot.SetActive(!isVictory);
    }

    /// <summary>
    /// Applies the same rule as card pointer enter: zoom is offered only while an unlocked card is
    /// selected and the device is not a mouse.
    /// </summary>
    public void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        zoomButton.SetActive(currentlySelectedCardState != null && InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
    }

    /// <summary>
    /// Deselects the previously highlighted icon before selecting the new one; passing null only
    /// clears the highlight.
    /// </summary>
    private void HighlightRelic(RelicIconUI relic)
    {
        if (highlightedRelicUI != null)
        {
            highlightedRelicUI.SetSelected(false);
        }

        if (relic != null)
        {
            relic.SetSelected(true);
        }

        highlightedRelicUI = relic;
    }

    /// <summary>
    /// Turns IDs into RelicState objects in input order, skipping any ID for which dataGetter
    /// returns null, then hands them to the collection along with the status effect manager. For
    /// IDs a, b, c where b has no data, the collection gets two states. The list comes from
    /// GenericPools inside the using block.
    /// </summary>
    private void SetupRelicCollection(RelicCollectionUI collection, IEnumerable<string> ids, System.Func<string, RelicData> dataGetter)
    {
        using (GenericPools.GetList<RelicState>(out var relics))
        {
            foreach (var id in ids)
            {
                var relicData = dataGetter(id);

                if (relicData != null)
                {
                    relics.Add(new RelicState(relicData));
                }
            }

            collection.Set(relics);
            collection.SetStatusEffectManager(statusEffectManager);
        }
    }

    /// <summary>
    /// Loads merged, grafted and boxed card states and registers each with saveManager, then sets
    /// up the deck cards. A card whose data lookup or LoadFromFile fails is logged and not set up.
    /// Deck cards whose required DLC is not installed are marked locked. Deck cards are then
    /// grouped into summary items, and art loading is queued for each distinct CardData.
    /// </summary>
    private void AddCards()
    {
        var allDeckCardStates = currentRunData.GetCards();
        var mergedCards = currentRunData.GetMergedCards();
        var boxedCards = currentRunData.GetBoxedCards();
        var graftedCards = currentRunData.GetGraftedCards();
        var lockedCardStates = new List<CardState>();

        var uniqueCards = new HashSet<CardData>();

        // Cleared here so card hover stays ignored until this run's card art has finished loading.
        cardArtLoaded = false;

        if (mergedCards != null)
        {
            foreach (var cardState in mergedCards)
            {
                string cardDataID = cardState.GetCardDataID();
                CardData cardData = allGameData.FindCardData(cardDataID);
                if (cardData != null && cardState.LoadFromFile(allGameData, saveManager))
                {
                    cardState.Setup(cardData, saveManager, false);
                    saveManager.AddMergedCardState(cardState);
                }
                else
                {
                    Log.Warning(LogGroups.Save, "Failed to load merged card from backend data with data ID " + cardDataID + ".");
                }
            }
        }

        if (graftedCards != null)
        {
            foreach (var cardState in graftedCards)
            {
                string cardDataID = cardState.GetCardDataID();
                CardData cardData = allGameData.FindCardData(cardDataID);
                if (cardData != null && cardState.LoadFromFile(allGameData, saveManager))
                {
                    cardState.Setup(cardData, saveManager, false);
                    saveManager.AddGraftedCardState(cardState);
                }
                else
                {
                    Log.Warning(LogGroups.Save, "Failed to load grafted card from backend data with data ID " + cardDataID + ".");
                }
            }
        }

        if (boxedCards != null)
        {
            foreach (var cardState in boxedCards)
            {
                string cardDataID = cardState.GetCardDataID();
                var cardData = allGameData.FindCardData(cardDataID);
                if (cardData != null && cardState.LoadFromFile(allGameData, saveManager))
                {
                    cardState.Setup(cardData, saveManager, false);
                    saveManager.AddBoxedCardState(cardState);
                }
                else
                {
                    Log.Warning(LogGroups.Save, "Failed to load boxed card from backend data with data ID " + cardDataID + ".");
                }
            }
        }

        if (allDeckCardStates != null)
        {
            foreach (var cardState in allDeckCardStates)
            {
                string cardDataID = cardState.GetCardDataID();
                var cardData = allGameData.FindCardData(cardDataID);
                if (cardData != null && cardState.LoadFromFile(allGameData, saveManager))
                {
                    cardState.Setup(cardData, saveManager, false);
                    uniqueCards.Add(cardData);
                    // Marks cards whose required DLC is not installed as locked, so hovering them
                    // never selects a card for zoom.
                    if (!saveManager.IsDlcInstalled(cardData.GetRequiredDLC()))
                    {
                        lockedCardStates.Add(cardState);
                    }
                }
                else
                {
                    Log.Warning(LogGroups.Save, "Failed to load card from backend data with data ID " + cardDataID + ".");
                }
            }

            // GetUniqueCardStates sorts allDeckCardStates in place and returns one representative
            // card per matching group with its count. locked is checked with List.Contains on that
            // representative. For example, three identical unlocked copies become one entry with
            // count 3 and locked false.
            var cardStateEntries = GetUniqueCardStates(allDeckCardStates).Select(kvp => new CardSummaryItem.Data
            {
                cardState = kvp.Key,
                count = kvp.Value,
                locked = lockedCardStates.Contains(kvp.Key)
            }).ToList();

            // The returned items replace cardUIs, which GetDefaultGameUISelectable reads. The
            // immediate rebuild computes item positions and container size now, rather than at the
            // end of the frame, so ScrollTo reads current values.
            cardUIs = cardsLayout.PopulateViewList<CardSummaryItem.Data, CardSummaryItem>(cardStateEntries);
            LayoutRebuilder.ForceRebuildLayoutImmediate(cardsLayout.GetComponent<RectTransform>());

            // Loads art for each distinct CardData behind a full-screen loading display. When
            // loading finishes, every deck card refetches its assets, and cardArtLoaded turns on
            // hover previews.
            LoadingScreen.AddTask(new LoadCardsForRunSummary(uniqueCards, LoadingScreen.DisplayStyle.FullScreen, () =>
            {
                allDeckCardStates.ForEach(cs =>
                {
                    cs.RefetchAssets(allGameData.FindCardData(cs.GetCardDataID()));
                });
                cardArtLoaded = true;
            }));
        }
    }

    /// <summary>
    /// Sorts the battle records in place by battleIndex, then populates the history layout using
    /// run balance data. That data is chosen by the starting conditions' IsFtueRun flag, by whether
    /// the run is endless, and by whether it is a region run. If the records are null, the sort is
    /// skipped and null is passed on.
    /// </summary>
    private void AddBattles()
    {
        List<CompletedBattleRecord> completedBattleRecords = currentRunData.GetBattleRecords();
        if (completedBattleRecords != null)
        {
            completedBattleRecords.Sort((a, b) => a.battleIndex.CompareTo(b.battleIndex));
        }
        var runData = allGameData.GetBalanceData().GetRunData(currentRunData.GetStartingConditions().IsFtueRun, currentRunData.IsEndless(), currentRunData.GetRunTypeEnum() == RunType.RegionRun);

        battleHistoryItems = battleHistoryLayout.PopulateViewList<CompletedBattleRecord, BattleHistoryItem, RunData>(completedBattleRecords, runData);

        //Sets the last visible battle item to display its finish line
        var finishLineHit = false;
        // Walks backward so the first active item met is the last visible one. Only that item gets
        // Order.Last, while every active item gets the status effect manager on its relic
        // tooltips. Inactive items are skipped entirely.
        for (var i = battleHistoryItems.Count - 1; i >= 0; i--)
        {
            if (battleHistoryItems[i].gameObject.activeSelf)
            {
                if (!finishLineHit)
                {
                    battleHistoryItems[i].SetLine(BattleHistoryItem.Order.Last);
                    finishLineHit = true;
                }
                Array.ForEach(battleHistoryItems[i].GetComponentsInChildren<RelicTooltipProvider>(), r => r.SetStatusEffectManager(statusEffectManager));
            }
        }
    }

    /// <summary>
    /// Gives each battle item's score event the run's pyre heart data; it does nothing when Set
    /// found no pyre character.
    /// </summary>
    private void AddPyreHearts()
    {
        if (pyreHeartData == null)
        {
            return;
        }

        foreach (var historyItem in battleHistoryItems)
        {
            historyItem.ScoreEventUI.SetPyreHeartData(pyreHeartData);
        }
    }

    /// <summary>
    /// Sort order: null titles first, then champion cards before all others. Next come Monster,
    /// Spell and Blight in that order, then base cost ascending, then title, with more upgrades
    /// first. Two champion cards compare equal however they differ.
    /// </summary>
    private class CardStateSummaryComparer : IComparer<CardState>
    {
        public int Compare(CardState x, CardState y)
        {
            if (x?.GetTitle() == null)
            {
                if (y?.GetTitle() != null)
                {
                    return -1;
                }
                return 0;
            }
            else if (y?.GetTitle() == null)
            {
                return 1;
            }

            if (x.IsChampionCard())
            {
                if (!y.IsChampionCard())
                {
                    return -1;
                }
                return 0;
            }
            else if (y.IsChampionCard())
            {
                return 1;
            }

            // IndexOf gives -1 for any type not in this list, so such cards sort ahead of
            // monsters.
            var typeOrder = new List<CardType> { CardType.Monster, CardType.Spell, CardType.Blight };
            var xIndex = typeOrder.IndexOf(x.GetCardType());
            var yIndex = typeOrder.IndexOf(y.GetCardType());
            if (xIndex != yIndex)
            {
                return xIndex.CompareTo(yIndex);
            }

            if (x.GetCostWithoutAnyModifications() != y.GetCostWithoutAnyModifications())
            {
                return x.GetCostWithoutAnyModifications().CompareTo(y.GetCostWithoutAnyModifications());
            }

            if (x.GetTitle() != y.GetTitle())
            {
                // string.CompareTo is a culture-sensitive comparison, so title order follows the
                // current culture.
                return x.GetTitle().CompareTo(y.GetTitle());
            }

            var xUpgradeCount = x.GetCardStateModifiers()?.GetCardUpgrades().Count ?? 0;
            var yUpgradeCount = y.GetCardStateModifiers()?.GetCardUpgrades().Count ?? 0;
            // Negated so more upgrades sort first: with 2 upgrades for x and 0 for y, CompareTo
            // gives 1, so the result is -1 and x comes first.
            return -xUpgradeCount.CompareTo(yUpgradeCount);
        }
    }

    /// <summary>
    /// Sorts the caller's list in place, then groups cards that pass the type filter (Invalid means
    /// no filter). Each card is checked against the existing keys with CardsMatch; the first match
    /// has its count raised, otherwise the card becomes a new key with count 1. Each key is the
    /// first card of its group in sorted order.
    /// </summary>
    private Dictionary<CardState, int> GetUniqueCardStates(List<CardState> cards, CardType cardType = CardType.Invalid)
    {
        var dict = new Dictionary<CardState, int>();

        if (cards != null && cards.Count > 0)
        {
            cards.Sort(new CardStateSummaryComparer());

            foreach (CardState card in cards)
            {
                if (cardType == CardType.Invalid || card.GetCardType() == cardType)
                {
                    bool found = true;

                    // The loop breaks right after changing dict, so the Keys enumeration is never
                    // continued once the dictionary has been written to.
                    foreach (CardState uniqueCard in dict.Keys)
                    {
                        if (CardsMatch(uniqueCard, card))
                        {
                            found = false;
                            dict[uniqueCard] += 1;
                            break;
                        }
                    }

                    if (found)
                    {
                        dict.Add(card, 1);
                    }
                }
            }
        }

        return dict;
    }

    /// <summary>
    /// Cards match when they share a data ID, have the same number of upgrades and the same set of
    /// upgrade IDs, the same set of merged card IDs, and the same damage bonus. Except compares
    /// sets, so upgrades A, A, B and A, B, B pass both the count check and the set check.
    /// </summary>
    private bool CardsMatch(CardState card1, CardState card2)
    {
        if (card1.GetCardDataID() != card2.GetCardDataID())
        {
            return false;
        }

        using (GenericPools.GetList<string>(out var card1UpgradeIDs))
        using (GenericPools.GetList<string>(out var card2UpgradeIDs))
        {
            CardStateModifiers modifiers1 = card1.GetCardStateModifiers();
            CardStateModifiers modifiers2 = card2.GetCardStateModifiers();

            foreach (CardUpgradeState cus in modifiers1.GetCardUpgrades())
            {
                card1UpgradeIDs.Add(cus.GetCardUpgradeDataId());
            }
            foreach (CardUpgradeState cus in modifiers2.GetCardUpgrades())
            {
                card2UpgradeIDs.Add(cus.GetCardUpgradeDataId());
            }

            if (card1UpgradeIDs.Count != card2UpgradeIDs.Count)
            {
                return false;
            }

            int subtractedCount1 = card1UpgradeIDs.Except(card2UpgradeIDs).Count();
            int subtractedCount2 = card2UpgradeIDs.Except(card1UpgradeIDs).Count();
            if (subtractedCount1 + subtractedCount2 > 0)
            {
                return false;
            }

            int mergeSubtractedCount1 = modifiers1.GetMergedCardStateIDs().Except(modifiers2.GetMergedCardStateIDs()).Count();
            int mergeSubtractedCount2 = modifiers2.GetMergedCardStateIDs().Except(modifiers1.GetMergedCardStateIDs()).Count();
            if (mergeSubtractedCount1 + mergeSubtractedCount2 > 0)
            {
                return false;
            }

            // Starting from 0 means only the damage the modifiers add is compared, not the card's
            // base damage.
            int card1Damage = CardStateModifiers.GetUpgradedStatValue(0, CardStateModifiers.StatType.Damage, modifiers1);
            int card2Damage = CardStateModifiers.GetUpgradedStatValue(0, CardStateModifiers.StatType.Damage, modifiers2);
            if (card1Damage != card2Damage)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Runs only in navigation input modes. The card's extent, padded by 15 on each side and
    /// clamped to the container, and the visible window are both converted to fractions of
    /// container width. With a container 1000 wide, a viewport 400 wide and a position of 0.5, the
    /// view is 0.3 to 0.7. A card at x 800, 100 wide, ends at 0.915, so the position becomes 0.915.
    /// </summary>
    private void ScrollTo(CardSummaryItem enteredCard)
    {
        if (!InputManager.Inst.currentInputModeUsesNavigation)
        {
            return;
        }

        float containerWidth = cardsContainer.sizeDelta.x;
        float viewportWidth = cardsScrollRect.viewport.sizeDelta.x;
        RectTransform cardRect = enteredCard.RectTransform;

        float buffer = 15f;

        float cardStart = Mathf.Max(cardRect.anchoredPosition.x - buffer, 0) / containerWidth;
        float cardEnd = Mathf.Min(cardRect.anchoredPosition.x + cardRect.sizeDelta.x + buffer, containerWidth) / containerWidth;

        // Treats the normalized scroll position, scaled to container width, as the center of the
        // viewport.
        float normalizedViewPosition = cardsScrollRect.horizontalNormalizedPosition * containerWidth;
        float viewMin = (Mathf.Max(normalizedViewPosition - viewportWidth / 2, 0)) / containerWidth;
        float viewMax = (Mathf.Min(normalizedViewPosition + viewportWidth / 2, containerWidth)) / containerWidth;

        if (cardStart < viewMin)
        {
            cardsScrollRect.horizontalNormalizedPosition = cardStart;
        }
        else if (cardEnd > viewMax)
        {
            cardsScrollRect.horizontalNormalizedPosition = cardEnd;
        }
    }

    /// <summary>
    /// Returns true when this panel handles the input. The pyre heart UI and paginated blessings
    /// are offered the input first, and false leaves it to the caller.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (pyreHeartUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (blessingCollection is PaginatedRelicCollectionUI paginatedBlessings && paginatedBlessings.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID, true))
        {
            return true;
        }

        switch (triggeredMappingID)
        {
            case InputManager.Controls.PointerEnter:
                {
                    // Card hover is ignored until card art has loaded; after that it shows the
                    // preview and scrolls the card into view, but a locked card is never selected
                    // for zoom.
                    CardSummaryItem cardUI = triggeredUI?.component.GetComponent<CardSummaryItem>();
                    if (cardUI != null && cardArtLoaded)
                    {
                        cardPreview.Show(cardUI, saveManager);
                        ScrollTo(cardUI);
                        currentlySelectedCardState = cardUI.CardState != null && !cardUI.Locked ? cardUI.CardState : null;
                        zoomButton.SetActive(currentlySelectedCardState != null && InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
                        return true;
                    }

                    // Reached when the target is not a card or art is still loading; relic icons
                    // are highlighted instead.
                    RelicIconUI relicUI = triggeredUI?.GetUISubComponent<RelicIconUI>();
                    if (relicUI != null)
                    {
                        HighlightRelic(relicUI);
                        return true;
                    }
                }
                break;
            case InputManager.Controls.PointerExit:
                // Leaving a card clears the preview, selection and zoom button together, so
                // ShowCardPreview cannot open a card the pointer has left.
                if (triggeredUI?.component.GetComponent<CardSummaryItem>() != null)
                {
                    cardPreview.Hide();
                    currentlySelectedCardState = null;
                    zoomButton.SetActive(false);
                    return true;
                }

                if (triggeredUI?.GetUISubComponent<RelicIconUI>() != null)
                {
                    HighlightRelic(null);
                    return true;
                }
                break;
            case InputManager.Controls.ShowCardPreview:
                // Opens the card details screen for the selected card; the callback reads the
                // selection and only clears it and the preview when the shown screen is a
                // CardDetailsScreen.
                if (currentlySelectedCardState != null)
                {
                    screenManager.ShowScreen(ScreenName.CardDetails, (screen) =>
                    {
                        if (screen is CardDetailsScreen cardDetails)
                        {
                            cardDetails.ShowCard(currentlySelectedCardState, null, null, null, null);
                            cardPreview.Hide();
                            currentlySelectedCardState = null;
                        }
                    });
                    return true;
                }
                break;
        }

        return false;
    }
}
