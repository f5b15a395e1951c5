/*
 * Shows the details of one finished run and, when leaderboard data is supplied, lets the player
 * step to the previous or next leaderboard entry, loading further pages and run details over the
 * network. Setup stores the run and optional leaderboard state, and UpdateSummaryDetailsUI turns
 * that state into the details view and button states. NavigateToNextEntry moves the entry index,
 * then either fetches the run directly or first fetches a neighbouring page; both kinds of fetch
 * close a shared waiting dialog on reply. Cancelling that dialog restores the saved index and
 * entries and makes late replies be ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using LansaLix.Networking;
using UnityEngine;

public sealed class RunSummaryScreen : UIScreen
{
    /// <summary>
    /// Offsets passed to NavigateToNextEntry: -1 steps back one entry, 1 steps forward.
    /// </summary>
    private const int PreviousEntryOffset = -1;
    private const int NextEntryOffset = 1;
    
    [SerializeField]
    [AssertNotNull]
    private RunSummaryDetailsUI summaryDetailsUI;
    
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton backButton;
    
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton previousEntryButton;
    
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton nextEntryButton;

    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton createChallengeButton;
    
    [SerializeField]
    [LocalizedTextKey]
    private string createChallengeConfirmationKey = string.Empty;

    private SaveManager saveManager;
    private GameStateManager gameStateManager;
    private StatusEffectManager statusEffectManager;
    private IPlatformServices platformServices;
    
    private RunAggregateData runData;
    /// <summary>
    /// Null when the screen shows a single run, which hides the previous and next buttons.
    /// </summary>
    private RunSummaryLeaderboardData runSummaryLeaderboardData;

    /// <summary>
    /// Position of the shown run within currentEntries of the current page.
    /// </summary>
    private int currentEntryIndex;
    
    /// <summary>
    /// waitingDialog is the dialog handed back by ShowWaitingDialog; showWaitingDialog records
    /// whether it should still be open when it arrives, since a reply can close it before its
    /// instance has been delivered.
    /// </summary>
    private Dialog waitingDialog;
    private bool showWaitingDialog = true;
    /// <summary>
    /// Lets the first Initialize draw the details once; later draws come from Setup, language
    /// changes and fetch replies.
    /// </summary>
    private bool hasNeverBeenInitialized = true;
    /// <summary>
    /// Set when the player cancels the waiting dialog so replies to the cancelled request change
    /// nothing; cleared at the start of each navigation.
    /// </summary>
    private bool ignoreNetworkResponse;

    /// <summary>
    /// Paging state of the leaderboard the run was opened from. Page 1 is treated as the first
    /// page, and maxRows is both the page size requested and the number of entries kept from each
    /// response.
    /// </summary>
    public sealed class RunSummaryLeaderboardData
    {
        public RunType challengeType = RunType.Class;
        public string challengeId = string.Empty;

        public List<ChallengeLeaderboardData.LeaderEntry> currentEntries = new();

        public string[] friendIds = Array.Empty<string>();
        public int maxRows;
        public int currentPage;
        public int lastPage;
        public bool cleanRunsOnly;
    }

    public override ScreenName GetScreenName() => ScreenName.RunSummary;
    public override Hud.State GetHudState() => Hud.State.Hidden;
    public override IGameUIComponent GetDefaultGameUISelectable() => summaryDetailsUI.GetDefaultGameUISelectable();

    /// <summary>
    /// Stores the run and optional leaderboard data; before initialization the first Initialize
    /// draws them, afterwards they are drawn at once.
    /// </summary>
    public void Setup(RunAggregateData runData, RunSummaryLeaderboardData runSummaryLeaderboardData = null)
    {
        this.runData = runData;
        this.runSummaryLeaderboardData = runSummaryLeaderboardData;

        if (initialized)
        {
            UpdateSummaryDetailsUI();
        }
    }

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);

        DepInjector.MapProvider(newProvider, ref saveManager);
        DepInjector.MapProvider(newProvider, ref gameStateManager);
        DepInjector.MapProvider(newProvider, ref statusEffectManager);
        DepInjector.MapProvider(newProvider, ref platformServices);
    }

    /// <summary>
    /// Initialization waits for every injected manager and the platform services, since
    /// UpdateSummaryDetailsUI reads the save, status-effect and asset managers.
    /// </summary>
    protected override bool CanInitialize()
    {
        return base.CanInitialize() &&
               saveManager != null &&
               gameStateManager != null &&
               statusEffectManager != null &&
               assetLoadingManager != null &&
               platformServices != null;
    }
    
    protected override void Initialize()
    {
        Log.Info(LogGroups.Gameflow, "Entered Run Summary");

        base.Initialize();

        if (hasNeverBeenInitialized)
        {
            UpdateSummaryDetailsUI();
            hasNeverBeenInitialized = false;
        }

        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            createChallengeButton.TrySetLockedInDemoIndicatorVisible(true);
        }
    }

    /// <summary>
    /// Leaving the screen queues a loading task that unloads the run-summary assets before the base
    /// call runs.
    /// </summary>
    public override void SetScreenActive(bool active)
    {
        if (!active)
        {
            LoadingScreen.AddTask(new UnloadRunSummaryAssets(null));
        }

        base.SetScreenActive(active);
    }

    /// <summary>
    /// Keeps the demo-lock indicator on the create-challenge button hidden for mouse input and
    /// visible for every other device.
    /// </summary>
    public override void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        base.OnInputModeChanged(deviceID, previousdeviceID);

        var isMouse = deviceID == InputDeviceType.Mouse;
        createChallengeButton.TrySetLockedInDemoIndicatorVisible(!isMouse);
    }

    /// <summary>
    /// Redraws the details so localized text follows the new language.
    /// </summary>
    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();

        UpdateSummaryDetailsUI();
    }
    
    /// <summary>
    /// Recomputes the entry index from the run's ID, shows the paging buttons only with leaderboard
    /// data, enables them by the checks below, then hands everything to the details view.
    /// </summary>
    private void UpdateSummaryDetailsUI()
    {
        if (runSummaryLeaderboardData != null)
        {
            // FindIndex gives -1 when the run is not among the current page's entries.
            currentEntryIndex = runSummaryLeaderboardData.currentEntries.FindIndex(e => e.GetRunId() == runData.GetID());
        }

        GameObjectUtil.OrNull(previousEntryButton)?.gameObject.SetActive(runSummaryLeaderboardData != null);
        GameObjectUtil.OrNull(nextEntryButton)?.gameObject.SetActive(runSummaryLeaderboardData != null);
        
        previousEntryButton.interactable = HasPreviousLeaderboardEntry();
        nextEntryButton.interactable = HasNextLeaderboardEntry();

        summaryDetailsUI.Set(runData, 
            runSummaryLeaderboardData, 
            saveManager.GetAllGameData(),
            statusEffectManager, 
            assetLoadingManager,
            saveManager,
            screenManager);
    }
    
    /// <summary>
    /// A previous entry exists on any page after the first, or past index 0 of page 1. Example:
    /// page 1, index 0 gives false; page 2, index 0 gives true, since the previous page can be
    /// loaded.
    /// </summary>
    private bool HasPreviousLeaderboardEntry()
    {
        return runSummaryLeaderboardData != null && (runSummaryLeaderboardData.currentPage > 1 || currentEntryIndex > 0);
    }
    
    /// <summary>
    /// A next entry exists on any page before the last, or before the final index of the last page.
    /// Example: lastPage 3, currentPage 3, 10 entries: index 9 gives false, index 8 gives true.
    /// </summary>
    private bool HasNextLeaderboardEntry()
    {
        return runSummaryLeaderboardData != null && (runSummaryLeaderboardData.currentPage < runSummaryLeaderboardData.lastPage || currentEntryIndex < runSummaryLeaderboardData.currentEntries.Count - 1);
    }

    /// <summary>
    /// Requests the run at currentEntryIndex; both callbacks do nothing after a cancel and touch
    /// the screen only while it is still active.
    /// </summary>
    private void FetchCurrentRunDetails()
    {
        HadesNetworkCaller.GetGameRun(
            runSummaryLeaderboardData.currentEntries[currentEntryIndex].GetRunId(),
            RunDetailSuccessCallback,
            RunDetailFailureCallback,
            false);

        return;

        void RunDetailSuccessCallback(RunAggregateData runAggregateData)
        {
            if (!ignoreNetworkResponse)
            {
                CloseWaitingDialog();

                // A reply arriving after the screen was left closes the dialog but leaves the view
                // alone.
                if (screenManager.GetScreenActive(ScreenName.RunSummary))
                {
                    runData = runAggregateData;

                    UpdateSummaryDetailsUI();
                }
            }
        }

        // On failure the player sees a localized error, using the response's key or the
        // load-failed default, and is returned to the main menu once it is dismissed.
        void RunDetailFailureCallback(NetworkErrorInformation error)
        {
            if (!ignoreNetworkResponse)
            {
                CloseWaitingDialog();
                
                if (screenManager.GetScreenActive(ScreenName.RunSummary))
                {
                    var localizationKey = error.GetResponseLocalizationKey("Message_RunSummaryLoadFailed");

                    screenManager.ShowNotificationDialog(localizationKey.Localize(),
                        () => screenManager.ReturnToMainMenu(), anchor: Dialog.Anchor.Center);
                }
            }
        }
    }

    /// <summary>
    /// Shows the waiting dialog first, then moves currentEntryIndex by the offset. Within the page
    /// the run is fetched directly; stepping off either end loads the neighbouring page, whose
    /// reply then fetches the run. Example with maxRows 10 on page 3: index 0 and offset -1 gives
    /// -1, so the index becomes 9 and page 2 is requested; index 9 of 10 entries with offset 1
    /// gives 10, so the index becomes 0 and page 4 is requested unless page 3 is the last.
    /// </summary>
    private void NavigateToNextEntry(int nextEntryOffset)
    {
        ignoreNetworkResponse = false;
        showWaitingDialog = true;
        
        // Snapshot of index and entries, taken before anything changes, so a cancel can put them
        // back.
        var tempCurrentEntryIndex = currentEntryIndex;
        var tempLeaderboardEntries = new List<ChallengeLeaderboardData.LeaderEntry>(runSummaryLeaderboardData.currentEntries);

        screenManager.ShowWaitingDialog("Message_RunSummary_Loading".Localize(),
            dialog =>
            {
                // The dialog arrives through this callback; if a reply has already come,
                // showWaitingDialog is false and the dialog is closed at once.
                waitingDialog = dialog;

                if (showWaitingDialog == false && waitingDialog != null)
                {
                    waitingDialog.Close(false);
                }
            },
            () =>
            {
                // Cancel restores the snapshot into the current list and marks any reply still in
                // flight to be ignored.
                currentEntryIndex = tempCurrentEntryIndex;

                runSummaryLeaderboardData.currentEntries.Clear();
                runSummaryLeaderboardData.currentEntries.AddRange(tempLeaderboardEntries);

                ignoreNetworkResponse = true;
            });

        var updatedArrayEntry = currentEntryIndex + (nextEntryOffset);

        if (updatedArrayEntry < 0)
        {
            // Don't navigate if we're at the first page and first item.
           if (runSummaryLeaderboardData.currentPage == 1)
           {
               return;
           }
            
            // Points at the last row of a full previous page.
            currentEntryIndex = runSummaryLeaderboardData.maxRows - 1;

            FetchLeaderboardEntries(runSummaryLeaderboardData.currentPage - 1);
        }
        else if (updatedArrayEntry > runSummaryLeaderboardData.currentEntries.Count - 1)
        {
            // Don't navigate if we're at the last page and last item.
            if (runSummaryLeaderboardData.currentPage == runSummaryLeaderboardData.lastPage)
            {
                return;
            }
            
            currentEntryIndex = 0;

            FetchLeaderboardEntries(runSummaryLeaderboardData.currentPage + 1);
        }
        else
        {
            currentEntryIndex = updatedArrayEntry;
            
            FetchCurrentRunDetails();
        }
    }

    /// <summary>
    /// Requests one page of the challenge leaderboard with the stored filters; on success it
    /// becomes the current page and the run at currentEntryIndex is fetched.
    /// </summary>
    private void FetchLeaderboardEntries(int newPage)
    {
        HadesNetworkCaller.GetChallengeLeaderboard(
            runSummaryLeaderboardData.challengeType,
            runSummaryLeaderboardData.challengeId,
            null,
            runSummaryLeaderboardData.friendIds,
            runSummaryLeaderboardData.cleanRunsOnly,
            newPage,
            runSummaryLeaderboardData.maxRows,
            resp =>
            {
                if (!ignoreNetworkResponse)
                {
                    CloseWaitingDialog();

                    if (screenManager.GetScreenActive(ScreenName.RunSummary))
                    {
                        // The page number advances even when the response has no entries, in which
                        // case the old entries are kept.
                        runSummaryLeaderboardData.currentPage = newPage;

                        if (resp.GetLeaderboardEntries() != null)
                        {
                            // Entries beyond maxRows are dropped so indices stay within one page.
                            runSummaryLeaderboardData.currentEntries = resp.GetLeaderboardEntries()
                                .Take(runSummaryLeaderboardData.maxRows)
                                .ToList();
                        }

                        FetchCurrentRunDetails();
                    }
                }
            },
            error =>
            {
                if (!ignoreNetworkResponse)
                {
                    CloseWaitingDialog();
                    
                    if (screenManager.GetScreenActive(ScreenName.RunSummary))
                    {
                        var localizationKey = error.GetResponseLocalizationKey("Message_LeaderboardLoadFailed");

                        screenManager.ShowNotificationDialog(localizationKey.Localize(),
                            () => screenManager.ReturnToMainMenu(), anchor: Dialog.Anchor.Center);
                    }
                }
            },false);
    }

    /// <summary>
    /// Clears showWaitingDialog first so a dialog delivered later closes itself; a dialog that has
    /// already arrived is closed directly.
    /// </summary>
    private void CloseWaitingDialog()
    {
        showWaitingDialog = false;

        if (waitingDialog != null)
        {
            waitingDialog.Close(false);
        }
    }
    
    /// <summary>
    /// After confirmation the button is disabled while the challenge is submitted; success marks
    /// the run public and adds it to run history, and failure re-enables the button.
    /// </summary>
    private void HandleCreateChallengeButton()
    {
        screenManager.ShowConfirmationDialog(createChallengeConfirmationKey.Localize(), () =>
        {
            createChallengeButton.interactable = false;

            var startingConditions = runData.GetStartingConditionsCopy();
            // The submitted challenge always has the true final boss forced unlocked in its
            // starting conditions.
            startingConditions.ForceTrueFinalBossUnlocked();

            gameStateManager.SubmitShareChallenge(startingConditions, runData, () =>
            {
                runData.SetPublic(true);

                saveManager.RunHistoryManager.AddRun(runData, true);
            }, () =>
            {
                // Failure
                if (createChallengeButton != null) createChallengeButton.interactable = true;
            });
        });
    }

    /// <summary>
    /// The details view gets input first; then back or any close input, create challenge, previous
    /// and next are checked in order, and the first match consumes the input.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (summaryDetailsUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            return true;

        // back
        if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) ||
            InputHelper.IsCloseInput(triggeredMappingID))
        {
            // Closing goes through an instant full-screen loading task rather than a direct Close
            // call.
            LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.FullScreen, Close));
            return true;
        }
        
        // create challenge
        if (createChallengeButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            HandleCreateChallengeButton();
            return true;
        }

        // previous entry
        if (previousEntryButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            NavigateToNextEntry(PreviousEntryOffset);
            return true;
        }

        // next entry
        if (nextEntryButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            NavigateToNextEntry(NextEntryOffset);
            return true;
        }

        return false;
    }
}
