/*
 * Shows one challenge run (daily, shared by code, or being created) and lets the player start,
 * continue or publish it. FetchChallenge or SetChallenge records the run type and view flags, then
 * the challenge data, from the network or passed in, reaches HandleChallengeData, and Initialize
 * configures every widget from the derived Mode. ApplyScreenInput routes button presses to
 * refetches, submission or navigation, and the submit path passes through confirmation dialogs
 * before StartChallenge, ContinueChallenge or SubmitChallenge hand off to the game state and save
 * managers. The challengeData field is the shared state: it is cleared on each fetch and on
 * deactivation, and Initialize and the start methods do nothing while it is null.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using LansaLix.Loading;
using LansaLix.Networking;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using LansaLix;

public sealed class ChallengeDetailsScreen : UIScreen, IProvider {
    public enum Mode { SharecodeChallenge, DailyChallenge, CreateChallenge }
    public enum SubmitButtonResult { None, NewRun, ContinueRun }
    
    /// <summary>
    /// Create mode maps to the same run type as a sharecode challenge, so a challenge being built
    /// is treated as a Share run by the save manager in Initialize.
    /// </summary>
    static readonly IReadOnlyDictionary<Mode, RunType> ModeToRunType = new Dictionary<Mode, RunType>() {
        [Mode.SharecodeChallenge] = RunType.Share,
        [Mode.DailyChallenge] = RunType.Daily,
        [Mode.CreateChallenge] = RunType.Share,
    };

    /// <summary>
    /// Sentinel id: FetchChallenge compares against it to call the daily-challenge endpoint instead
    /// of looking up a challenge by id.
    /// </summary>
    public const string CurrentDailyChallengeId = "GET_CURRENT_DAILY_CHALLENGE_ID";
    
    private SaveManager SaveManager => AllGameManagers.Instance.GetSaveManager();
    private StatusEffectManager StatusEffectManager => AllGameManagers.Instance.GetStatusEffectManager();
    private GameStateManager GameStateManager => AllGameManagers.Instance.GetGameStateManager();
    
    [SerializeField]
    [AssertNotNull]
    CanvasGroup interactionCanvasGroup;
    [SerializeField]
    [AssertNotNull]
    TextMeshProUGUI titleLabel;
    [SerializeField]
    [AssertNotNull]
    GameObject detailsRoot;
    [SerializeField]
    [AssertNotNull]
    TextMeshProUGUI detailsLabel;
    [SerializeField]
    [AssertNotNull]
    ChallengeSubmitButton submitButton;
    
    [SerializeField]
    [AssertNotNull]
    GameUISelectableButton backButton;
    [SerializeField]
    [AssertNotNull]
    GameUISelectableButton yesterdaysChallengeButton;
    [SerializeField]
    [AssertNotNull]
    TextMeshProUGUI yesterdaysChallengeButtonLabel;
    [SerializeField]
    [AssertNotNull]
    GameUISelectableButton cleanRunOnlyButton;
    [SerializeField]
    [AssertNotNull]
    TextMeshProUGUI cleanRunsOnlyButtonLabel;
    [SerializeField]
    [AssertNotNull]
    GameUISelectableButton swapChampionButton;
    [SerializeField]
    [AssertNotNull]
    GameUISelectableButton randomizeDetailsButton;
    [SerializeField]
    [AssertNotNull]
    GameObject levelButtonRoot;
    [SerializeField]
    [AssertNotNull]
    GameUISelectableButton levelUpButton;
    [SerializeField]
    [AssertNotNull]
    GameUISelectableButton levelDownButton;
    [SerializeField]
    [AssertNotNull]
    GameUISelectableButton mainClassButton;
    [SerializeField]
    [AssertNotNull]
    GameUISelectableButton subClassButton;

    [Space]
    [SerializeField]
    [AssertNotNull]
    ChallengeDetailsUI detailsUI;
    [SerializeField]
    [AssertNotNull]
    ChallengeDetailsLeaderboardUI leaderboard;
    [SerializeField]
    [AssertNotNull]
    Spinner loadingSpinner;

    [Space]
    [SerializeField]
    [AssertNotNull]
    ChallengeSharingOptionsUI sharingUI;
    [SerializeField]
    [AssertNotNull]
    GameObject creatorRoot;
    [SerializeField]
    [AssertNotNull]
    TextMeshProUGUI creatorLabel;
    [SerializeField]
    [AssertNotNull]
    GameObject shareIcon;
    
    [Space]
    [SerializeField]
    [LocalizedTextKey]
    string customizeChallengeTitleKey = string.Empty;
    [SerializeField]
    [LocalizedTextKey]
    string dailyChallengeTitleKey = string.Empty;
    [SerializeField]
    [LocalizedTextKey]
    string sharecodeChallengeTitleFormatKey = string.Empty;
    [SerializeField]
    [LocalizedTextKey]
    string cantSubmitScoreTwiceConfirmationKey = string.Empty;
    [SerializeField]
    [LocalizedTextKey]
    string submitChallengeConfirmationKey = string.Empty;
    [SerializeField]
    [LocalizedTextKey]
    string yesterdaysChallengeButtonKey = string.Empty;
    [SerializeField]
    [LocalizedTextKey]
    string todaysChallengeButtonKey = string.Empty;
    [SerializeField]
    [LocalizedTextKey]
    string cleanRunsOnlyButtonKey = string.Empty;
    [SerializeField]
    [LocalizedTextKey]
    string allRunsButtonKey = string.Empty;
    
    /// <summary>
    /// Run type passed by the last FetchChallenge or SetChallenge; with editable it selects the
    /// Mode in Initialize and the back target in ApplyScreenInput.
    /// </summary>
    RunType challengeType;
    
    bool editable = false;
    ChallengeData challengeData = null;

    /// <summary>
    /// These three flags are set per fetch and feed the leaderboard setup in Initialize; the two
    /// viewing flags also pick the toggle button labels and are flipped by the toggle buttons to
    /// trigger a refetch.
    /// </summary>
    bool viewingYesterdaysChallenge;
    bool viewingCleanRunsOnly;
    bool skipCachedLeaderboard;
    
    /// <summary>
    /// Handle to the running music coroutine, stopped before a new one starts in Initialize and on
    /// destroy.
    /// </summary>
    CoroutineController startMusicCoroutine;

    /// <summary>
    /// Compared with both the class and subclass id of the challenge; a match while the Railforged
    /// DLC is not installed is passed to the submit button.
    /// </summary>
    const string RAILFORGED_CLASS_ID = "9d1f0ee1-3e81-4b65-8438-aecd6db91929";

    /// <summary>
    /// Registers the screen as a provider and listens for the loading-screen transition that
    /// WaitAndStartMusic waits on; OnDestroy undoes both.
    /// </summary>
    protected override void Start() {
        base.Start();
        LoadingScreen.TransitionStartingSignal.AddListener(FadingInAfterLoadingComplete);
        DepInjector.AddProvider(this);
    }

    /// <summary>
    /// Removes every listener the screen adds, including the create-mode ones added in Initialize,
    /// and stops pending music.
    /// </summary>
    protected override void OnDestroy() {
        base.OnDestroy();
        startMusicCoroutine?.Stop();
        DepInjector.Remove<ChallengeDetailsScreen>(this);
        detailsUI.ClassChangedSignal.RemoveListener(HandleClassChangedSignal);
        detailsUI.PyreHeartChangedSignal.RemoveListener(HandlePyreHeartChangedSignal);
        mainClassButton.StateChangedSignal.RemoveListener(HandleClassSelectedUI);
        subClassButton.StateChangedSignal.RemoveListener(HandleClassSelectedUI);
        LoadingScreen.TransitionStartingSignal.RemoveListener(FadingInAfterLoadingComplete);
    }
    
    public override IGameUIComponent GetDefaultGameUISelectable() => submitButton.GetDefaultGameUISelectable();

    /// <summary>
    /// Clears challengeData first so CanInitialize fails and Initialize returns early until the new
    /// response arrives in HandleChallengeData. Example: the yesterday button calls this with
    /// CurrentDailyChallengeId and yesterdaysChallenge true, which calls GetDailyChallenge with
    /// that flag; any other id goes to GetChallenge.
    /// </summary>
    public void FetchChallenge(RunType challengeType, string challengeId, bool editable = false, bool yesterdaysChallenge = false, bool cleanRunsOnly = false, bool skipCachedLeaderboard = false) {
        challengeData = null;

        this.challengeType = challengeType;
        this.editable = editable;
        this.skipCachedLeaderboard = skipCachedLeaderboard;
        viewingYesterdaysChallenge = yesterdaysChallenge;
        viewingCleanRunsOnly = cleanRunsOnly;

        CoreSignals.HideAllTooltips.Dispatch();
        detailsUI.HideChildTooltips();
        
        titleLabel.SetTextSafe(dailyChallengeTitleKey.Localize());
        detailsLabel.SetTextSafe(string.Empty);
        // Hides the content and shows the spinner until Initialize calls SetLoading(false).
        SetLoading(true);
        
        if (challengeId == CurrentDailyChallengeId) {
            HadesNetworkCaller.GetDailyChallenge(HandleChallengeData, HandleNetworkError, yesterdaysChallenge);     
        } else {
            HadesNetworkCaller.GetChallenge(challengeType, challengeId, HandleChallengeData, HandleNetworkError);
        }
    }

    /// <summary>
    /// Skips the network and initializes straight from the given data; the clean-runs and
    /// skip-cache flags keep their previous values.
    /// </summary>
    public void SetChallenge(RunType challengeType, ChallengeData challengeData, bool editable = false) {
        this.challengeType = challengeType;
        this.editable = editable;

        viewingYesterdaysChallenge = false;
        
        HandleChallengeData(challengeData);
    }
    
    /// <summary>
    /// Responses arriving after the screen was closed are dropped, so a slow request cannot set up
    /// a screen that is no longer shown.
    /// </summary>
    void HandleChallengeData(ChallengeData challengeData) {
        if (screenManager.GetScreenActive(ScreenName.ChallengeDetails)) {
            this.challengeData = challengeData;
            Log.Debug(LogGroups.Network, $"Setting up ChallengeDetails: {challengeData}");

            TryInitialize(true);
        }
    }

    /// <summary>
    /// While the screen is active, shows the response's error message, falling back to a
    /// connection-check key, and returns to the main menu when the dialog is dismissed; otherwise
    /// returns to the menu at once.
    /// </summary>
    void HandleNetworkError(NetworkErrorInformation error) {
        if (screenManager.GetScreenActive(ScreenName.ChallengeDetails)) {
            var errorKey = error.GetResponseLocalizationKey("Message_Network_ConnectionCheck");
            screenManager.ShowNotificationDialog(errorKey.Localize(), ReturnToMainMenu);
            loadingSpinner.Toggle(false);
            SetSubmitting(false);
        } else {
            ReturnToMainMenu();
        }
    }

    /// <summary>
    /// Every activation starts in the loading state; deactivation drops the data and queues
    /// unloading of the class-selection assets on the challenge-details load layer.
    /// </summary>
    public override void SetScreenActive(bool active) {
        base.SetScreenActive(active);
        if (active) {
            SetLoading(true);
        } else {
            challengeData = null;
            LoadingScreen.AddTask(new UnloadClassSelectionAssets(AssetLoadingManager.LoadLayer.ChallengeDetails), true);
        }
    }

    public override ScreenName GetScreenName() {
        return ScreenName.ChallengeDetails;
    }

    public override Hud.State GetHudState() {
        return Hud.State.Hidden;
    }

    /// <summary>
    /// Forwards platform services to the leaderboard when they become available through the
    /// injector.
    /// </summary>
    public override void NewProviderAvailable(IProvider newProvider) {
        base.NewProviderAvailable(newProvider);
        if (newProvider is IPlatformServices services) {
            leaderboard.SetPlatformServices(services);
        }
    }

    /// <summary>
    /// Initialization waits for both managers and for challenge data to be present.
    /// </summary>
    protected override bool CanInitialize() {
        return base.CanInitialize() &&
               this.SaveManager != null &&
               StatusEffectManager != null &&
               challengeData != null;
    }

    /// <summary>
    /// Builds the whole screen from challengeData and the derived Mode; it may run several times,
    /// once per fetch.
    /// </summary>
    protected override void Initialize() {
        if (challengeData == null) {
            return;
        }
        
        Log.Info(LogGroups.Gameflow,
            editable ? "Entered Create a Challenge" : $"Entered Challenge Details: {challengeType} - {challengeData.GetSharecodeOrID()}");
        base.Initialize();

        var sharecode = challengeData.GetInitiatorData().ShareCode;
        // SetLoading(false) turns every optional button back on, so the lines below must follow it
        // to hide the ones the current mode does not use.
        SetLoading(false);
        SetSubmitting(false);

        detailsUI.Set(challengeData.GetStartingConditionsCopy(), challengeType, editable, screenManager, StatusEffectManager);
        
        // Editable always means CreateChallenge; otherwise Daily becomes DailyChallenge and any
        // other run type SharecodeChallenge. Example: editable false with RunType.Share gives
        // SharecodeChallenge, which maps back to RunType.Share.
        var mode = !editable ? challengeType != RunType.Daily ? Mode.SharecodeChallenge : Mode.DailyChallenge : Mode.CreateChallenge;
        var runType = ModeToRunType[mode];
        SaveManager.SetActiveRunType(runType);
        
        // True when the saved run is not a daily run, or when it is a daily run for this same
        // challenge id; a daily save for another day gives false.
        var isMatchingRunId = SaveManager.GetRunType() != RunType.Daily || SaveManager.GetChallengeOrShareId() == challengeData.GetSharecodeOrID();
        var dlcInstalled = this.SaveManager.IsDlcInstalled(DLC.Railforged);
        var RailforgedChallenge = (challengeData.GetStartingConditions().ClassId == RAILFORGED_CLASS_ID || challengeData.GetStartingConditions().SubclassId == RAILFORGED_CLASS_ID) && !dlcInstalled;
        
        
        // The third argument is true only when a saved run exists for this run type and id and the
        // id check above passes; the last one marks a challenge using the DLC class while the DLC
        // is missing.
        submitButton.Initialize(mode, challengeData.GetEndTime(), SaveManager.HasRun(runType, challengeData.GetSharecodeOrID()) && isMatchingRunId,
            RailforgedChallenge);
        
        sharingUI.SetActive(mode == Mode.SharecodeChallenge);
        creatorRoot.SetActive(mode == Mode.SharecodeChallenge);
        shareIcon.SetActive(mode == Mode.SharecodeChallenge);
        
        // The yesterday toggle label shows the target view: while viewing yesterday it offers
        // today's challenge, and the reverse.
        yesterdaysChallengeButton.gameObject.SetActive(mode == Mode.DailyChallenge);
        yesterdaysChallengeButtonLabel.SetLocKey(viewingYesterdaysChallenge ? todaysChallengeButtonKey : yesterdaysChallengeButtonKey);
        yesterdaysChallengeButton.interactable = mode == Mode.DailyChallenge;

        cleanRunOnlyButton.gameObject.SetActive(mode == Mode.SharecodeChallenge || mode == Mode.DailyChallenge);
        cleanRunsOnlyButtonLabel.SetLocKey(viewingCleanRunsOnly ? allRunsButtonKey : cleanRunsOnlyButtonKey);

        var usingNavigation = InputManager.Inst.currentInputModeUsesNavigation;
        
        // Randomize and swap buttons only appear in create mode when the current input mode uses
        // navigation; swap additionally needs a class button highlighted or selected, and
        // HandleClassSelectedUI keeps this up to date later.
        randomizeDetailsButton.gameObject.SetActive(mode == Mode.CreateChallenge && usingNavigation);
        randomizeDetailsButton.interactable = mode == Mode.CreateChallenge && usingNavigation;
        var mainClassHighlighted = mainClassButton.IsCurrentlyHighlighted() || mainClassButton.IsCurrentlySelected();
        var subClassHighlighted = subClassButton.IsCurrentlyHighlighted() || subClassButton.IsCurrentlySelected();
        var adjustValue = mainClassHighlighted || subClassHighlighted;
        
        swapChampionButton.gameObject.SetActive(mode == Mode.CreateChallenge && adjustValue && usingNavigation);
        swapChampionButton.interactable = mode == Mode.CreateChallenge && adjustValue && usingNavigation;
        
        levelButtonRoot.SetActive(mode == Mode.CreateChallenge);
        levelDownButton.gameObject.SetActive(mode == Mode.CreateChallenge);
        levelUpButton.gameObject.SetActive(mode == Mode.CreateChallenge);
        
        detailsRoot.SetActive(mode != Mode.CreateChallenge);
        
        if (challengeType == RunType.Daily) {
            SaveManager.SetDailyChallengeLastSeen();
        }
        
        // Create mode hides the leaderboard and its pagination, wires validation of the starting
        // conditions and sets the submit button's state once before any change signal fires.
        if (mode == Mode.CreateChallenge) {
            titleLabel.SetTextSafe(customizeChallengeTitleKey.Localize());
            detailsLabel.SetTextSafe(string.Empty);
            leaderboard.gameObject.SetActive(false);
            var pagination = leaderboard.GetPaginationControls();
            if (pagination != null) {
                pagination.gameObject.SetActive(false);
            }
            
            detailsUI.ClassChangedSignal.AddListener(HandleClassChangedSignal);
            detailsUI.PyreHeartChangedSignal.AddListener(HandlePyreHeartChangedSignal);
            HandleClassChangedSignal();
            mainClassButton.StateChangedSignal.AddListener(HandleClassSelectedUI);
            subClassButton.StateChangedSignal.AddListener(HandleClassSelectedUI);

            ResolveSelectedUI();
        } else {
            if (mode == Mode.SharecodeChallenge) {
                titleLabel.SetTextSafe(sharecodeChallengeTitleFormatKey.Localize());
                detailsLabel.SetTextSafe(sharecode);
                creatorLabel.SetTextSafe(GetSafeCreatorName(challengeData));
                
                sharingUI.Initialize(challengeData, screenManager);
            } else {
                // A start time of DateTime.MinValue means no date is shown, only the title.
                if (challengeData.GetStartTime() == DateTime.MinValue) {
                    titleLabel.SetTextSafe(dailyChallengeTitleKey.Localize());
                } else {
                    // The start time is converted through the culture calendar and then to local
                    // time before being printed as a date.
                    var date = LocalizationUtil.GetDateTimeFromCultureCalendar(challengeData.GetStartTime());
                    var localDate = date.ToLocalTime();
                    titleLabel.SetTextSafe(dailyChallengeTitleKey.Localize());
                    detailsLabel.SetTextSafe(localDate.ToString("yyyy-MM-dd"));
                }
            }
            
            leaderboard.gameObject.SetActive(true);

            // True only when the challenge end time is at or before the current UTC time and the
            // saved run id does not match.
            var isCurrent = challengeData.GetEndTime() - LocalizationUtil.GetUtcFromCultureCalendar() <= TimeSpan.Zero && !isMatchingRunId;
            leaderboard.Initialize(SaveManager, challengeType, challengeData.GetSharecodeOrID(),
                SaveManager.GetPlatformUserId(),
                SaveManager.GetPlatformUserDisplayName(), screenManager, viewingYesterdaysChallenge, isCurrent, viewingCleanRunsOnly, skipCachedLeaderboard);
            // The skip-cache request applies to this one leaderboard load only; later
            // initializations use the cache again.
            skipCachedLeaderboard = false;
        }

        // Collects the details panel targets followed by the submit button target so the
        // leaderboard knows where leftward navigation should land.
        var leftNavTargets = new List<IGameUIComponent>();
        detailsUI.GetNavTargetsFromLeft(leftNavTargets);
        leftNavTargets.Add(submitButton.GetNavTargetsFromLeft());
        leaderboard.SetLeftNavTargets(leftNavTargets);
        
        PreviouslySelectedUI = null;

        screenManager.SelectDefaultGameObject(true);
        
        // Stops a pending music coroutine so repeated initializations never run two at once.
        startMusicCoroutine?.Stop();
        startMusicCoroutine = this.StartCoroutineController(WaitAndStartMusic());
    }

    /// <summary>
    /// Set once by the loading-screen transition signal; nothing in this class resets it, so after
    /// the first transition the music wait passes immediately.
    /// </summary>
    bool fadingInAfterLoadingComplete;

    void FadingInAfterLoadingComplete() {
        fadingInAfterLoadingComplete = true;
    }

    /// <summary>
    /// Waits for a loading-screen transition or for the loading screen to be idle, then waits the
    /// configured delay before crossfading the Outpost music and the Base snapshot.
    /// </summary>
    IEnumerator WaitAndStartMusic() {
        // Start Outpost music slightly after any loading screen completes
        // (This is a workaround for the fact that this screen diverges from using the standard loading screen flow)
        yield return new WaitUntil(() => fadingInAfterLoadingComplete || !LoadingScreen.IsWorking());
        var balanceData = SaveManager.GetBalanceData();
        yield return CoroutineHelper.DelayForTimeOrFrameEquivalent(balanceData.GetMusicStartAfterLoadScreenDelayTimeLongSecs());
        soundManager.PlayMusic("Outpost", balanceData.GetMusicStartAfterLoadScreenCrossFadeTimeSecs());
        soundManager.TransitionToSnapshot("Base");
        // Clearing the handle means later Stop calls have nothing finished to stop.
        startMusicCoroutine = null;
    }

    /// <summary>
    /// Returns the creator's display name, but with streamer mode on any creator other than the
    /// local player is shown by a stream-safe name derived from their platform id; returns an empty
    /// string when there is no manager instance.
    /// </summary>
    string GetSafeCreatorName(ChallengeData challengeData) {
        var safeName = string.Empty;
        if (AllGameManagers.Instance != null) {
            var saveManager = AllGameManagers.Instance.GetSaveManager();
            safeName = challengeData.GetInitiatorData().GetPlatformUserDisplayName();
            if (saveManager.GetPreferencesManager().StreamerModeEnabled) {
                if (challengeData.GetInitiatorData().GetPlatformUserId() !=
                    AppManager.PlatformServices.GetPlayerUniquePlatformID()) {
                    safeName = StreamSafeIdUtility.GetStreamSafeName(challengeData.GetInitiatorData().GetPlatformUserId());
                }
            }
        }

        return safeName;
    }
    
    /// <summary>
    /// Child panels get the input first; if none consumes it, the screen buttons are checked in
    /// order and the method reports the input as handled in all cases.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID) {
        if (detailsUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            leaderboard.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            sharingUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)) {
            return true;
        }
        
        if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) || InputHelper.IsCloseInput(triggeredMappingID)) {
            // Leaving a shared challenge goes back to the community challenge list with the recent
            // sharecodes that StartChallenge records; every other run type returns to the main
            // menu.
            if (challengeType == RunType.Share) {
                var recentSharecodes = SaveManager.GetRecentSharecodes();
                GameStateManager.ShowCommunityChallengeDetails(recentSharecodes);
            } else {
                ReturnToMainMenu();
            }
        } else if (submitButton.TryTriggerButton(mapping, triggeredUI, triggeredMappingID, out var resultType)) {
            TrySubmit(resultType);
        } else if (randomizeDetailsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            detailsUI.RandomizeDetails();
        } else if (yesterdaysChallengeButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            // Refetches the daily challenge with the yesterday flag inverted while keeping the
            // clean-runs filter.
            FetchChallenge(RunType.Daily, CurrentDailyChallengeId, false, !viewingYesterdaysChallenge, viewingCleanRunsOnly);
        } else if (swapChampionButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
        } else if (cleanRunOnlyButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            // Daily challenges are refetched through the sentinel id and keep the yesterday flag;
            // others reuse the current sharecode, or an empty id if no data is loaded, and the
            // clean-runs filter is inverted in both cases.
            var challengeId = challengeType == RunType.Daily ? CurrentDailyChallengeId : (challengeData?.GetSharecodeOrID() ?? string.Empty);
            FetchChallenge(challengeType, challengeId, yesterdaysChallenge: challengeType == RunType.Daily ? viewingYesterdaysChallenge : false, cleanRunsOnly: !viewingCleanRunsOnly);
        }

        return true;
    }

    /// <summary>
    /// A continue result resumes the saved run directly; a new run goes through confirmation,
    /// publishing in create mode and leaderboard checks otherwise.
    /// </summary>
    void TrySubmit(SubmitButtonResult result) {
        if (result == SubmitButtonResult.ContinueRun) {
            ContinueChallenge();
            return;
        }
        
        if (editable) {
            screenManager.ShowConfirmationDialog(submitChallengeConfirmationKey.Localize(),
                SubmitChallenge);
        } else {
            // Guards against replacing an unfinished daily run: when the saved run is daily and
            // past its initial sequence, the enabled DLC sets of the challenge and the saved run
            // are compared. Example: the challenge enables Railforged but the saved run has no
            // DLC, so the sets differ and the warning is shown.
            if (SaveManager.GetRunType() == RunType.Daily && SaveManager.GetGameSequence() != SaveData.GameSequence.Initial && challengeData != null) {
                var incompleteRunDlcs = new HashSet<DLC>(challengeData.GetStartingConditions().GetEnabledDlcs());
                var queuedRunDlcs = new HashSet<DLC>(SaveManager.GetStartingConditions().GetEnabledDlcs());
                
                // Warn for an incomplete challenge
                if (!incompleteRunDlcs.SetEquals(queuedRunDlcs)) {
                    
                    // On confirmation the saved run is sent to the network before the leaderboard
                    // check continues to the new start.
                    screenManager.ShowConfirmationDialog("Message_DailyChallenge_InProgress_Warning".Localize(), () => {
                        SaveManager.SendToNetwork(null, null);
                        CheckForExistingLeaderboardEntry();
                    });
                    return;
                }
            }
            
            CheckForExistingLeaderboardEntry();
        }
    }

    /// <summary>
    /// A player who already has a leaderboard entry must confirm before starting, since the same
    /// score cannot be submitted twice; otherwise the run starts at once.
    /// </summary>
    void CheckForExistingLeaderboardEntry() {
        if (leaderboard.HasPlayerEntry) {
            screenManager.ShowConfirmationDialog(cantSubmitScoreTwiceConfirmationKey.Localize(), StartChallenge);
        } else {
            StartChallenge();
        }
    }
    
    /// <summary>
    /// Records the sharecode only for Share runs, which is the list the back button passes to the
    /// community challenge screen.
    /// </summary>
    void StartChallenge() {
        if (challengeData == null) {
            return;
        }
        
        Log.Info(LogGroups.Gameflow, $"Started challenge: {challengeType} - {challengeData.GetSharecodeOrID()}");
        
        GameStateManager.StartChallengeRun(challengeType, challengeData);

        if (challengeType == RunType.Share) {
            SaveManager.AddRecentSharecode(challengeData.GetSharecodeOrID());
        }
    }

    void ContinueChallenge() {
        if (challengeData == null) {
            return;
        }
        
        Log.Info(LogGroups.Gameflow, $"Continue challenge: {challengeType} - {challengeData.GetSharecodeOrID()}");
        
        SaveManager.ContinueRunWithReplay(challengeType, challengeData.GetSharecodeOrID(), null);
    }

    /// <summary>
    /// Blocks screen input while the starting conditions from the details panel are submitted; only
    /// the completion callback, the last argument, restores input.
    /// </summary>
    void SubmitChallenge() {
        SetSubmitting(true);
        GameStateManager.SubmitShareChallenge(detailsUI.CreateStartingConditions(), null, null, () => {
            SetSubmitting(false);
        });
    }

    /// <summary>
    /// Keeps the submit button enabled only while the details panel reports valid starting
    /// conditions; the pyre heart handler below applies the same rule.
    /// </summary>
    void HandleClassChangedSignal() {
        submitButton.SetCanSubmitChallenge(detailsUI.HasValidStartingConditions());
    }

    void HandlePyreHeartChangedSignal()
    {
        submitButton.SetCanSubmitChallenge(detailsUI.HasValidStartingConditions());
    
    }

    /// <summary>
    /// Same visibility rule as Initialize for the swap button without the mode check, since this
    /// listener is only added in create mode.
    /// </summary>
    void HandleClassSelectedUI()
    {
        var usingNavigation = InputManager.Inst.currentInputModeUsesNavigation;
        bool mainClassHighlighted = mainClassButton.IsCurrentlyHighlighted() || mainClassButton.IsCurrentlySelected();
        bool subClassHighlighted = subClassButton.IsCurrentlyHighlighted() || subClassButton.IsCurrentlySelected();
        bool adjustHighlight = mainClassHighlighted || subClassHighlighted;
        
        swapChampionButton.gameObject.gameObject.SetActive(adjustHighlight && usingNavigation); 
        swapChampionButton.interactable = adjustHighlight && usingNavigation;
    }

    /// <summary>
    /// Hides all content and optional buttons while loading; creatorRoot is only ever hidden here,
    /// and Initialize shows it again for sharecode challenges.
    /// </summary>
    void SetLoading(bool loading) {
        detailsUI.gameObject.SetActive(!loading);
        leaderboard.gameObject.SetActive(!loading);
        loadingSpinner.Toggle(loading);
        titleLabel.gameObject.SetActive(!loading);
        detailsLabel.gameObject.SetActive(!loading);
        sharingUI.SetActive(!loading);
        
        yesterdaysChallengeButton.gameObject.SetActive(!loading);
        cleanRunOnlyButton.gameObject.SetActive(!loading);
        randomizeDetailsButton.gameObject.SetActive(!loading);
        swapChampionButton.gameObject.SetActive(!loading);

        if (loading) {
            creatorRoot.SetActive(false);
        }
    }

    /// <summary>
    /// Stops pointer raycasts on the canvas group while submitting so nothing else can be clicked,
    /// and passes the state to the submit button.
    /// </summary>
    void SetSubmitting(bool submitting) {
        if (interactionCanvasGroup != null) {
            interactionCanvasGroup.blocksRaycasts = !submitting;
        }

        submitButton.SetSubmitting(submitting);
    }
    
    protected override void ResolveSelectedUI() {
        detailsUI.ResolveSelectedUI();
    }

    /// <summary>
    /// Platforms that support the mute feature switch to the Mute snapshot before the menu
    /// transition.
    /// </summary>
    void ReturnToMainMenu() {
        if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions)) {
            soundManager.TransitionToSnapshot("Mute");
        }
        
        screenManager.ReturnToMainMenu();
    }
}
