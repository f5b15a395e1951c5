/*
 * Shows one page of a challenge leaderboard, either global or limited to the player's friends, and
 * lets the user page through it, jump to the player's own page, switch tabs and open a run summary
 * for any row. Requests from the tab buttons and the pagination controls all go through
 * FetchLeaderboardEntries. It sets a busy flag, may add a throttle delay, and then runs a
 * coroutine that calls the network layer. On success, ShowLeaderboardPage fills the rows and
 * updates pagination and navigation. Initialize must run before any fetch, and SetPlatformServices
 * decides whether the friends tab can be used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using LansaLix.Networking;
using UnityEngine;
using UnityEngine.UI;
using Task = System.Threading.Tasks.Task;

public sealed class ChallengeDetailsLeaderboardUI : MonoBehaviour
{
    /// <summary>
    /// Page value that asks the server for the page holding the player's own run, rather than a
    /// numbered page.
    /// </summary>
    private const int FETCH_PLAYER_PAGE = -1;

    [SerializeField] [AssertNotNull] private GameUISelectableButton allEntriesButton;
    [SerializeField] [AssertNotNull] private GameUISelectableButton friendsOnlyButton;
    [SerializeField] [AssertNotNull] private Graphic friendsOnlyButtonLabel;
    /// <summary>
    /// Upper bound on rows requested per page; returned entries are also trimmed to this count.
    /// </summary>
    [SerializeField] private int maxRows;
    [SerializeField] [AssertNotNull] private PaginationControls paginationControls;
    [SerializeField] [AssertNotNull] private VerticalLayoutGroup rowsRoot;
    [SerializeField] [AssertNotNull] private CanvasGroup interactivityCanvasGroup;
    [SerializeField] [AssertNotNull] private Spinner loadingSpinner;
    [SerializeField] [AssertNotNull] private NavigationGroup navGroup;

    private RunType challengeType;
    private bool viewingYesterdaysChallenge;
    private bool allowViewingOtherRunSummaries;
    private bool viewingCleanRunsOnly;

    private string challengeId = string.Empty;
    private string playerId = string.Empty;
    private string playerDisplayName = string.Empty;
    private string[] friendIds = Array.Empty<string>();

    /// <summary>
    /// Page holding the player's run, or FETCH_PLAYER_PAGE while none is known; only Initialize
    /// resets it, so it survives tab and page changes.
    /// </summary>
    private int playerPage = FETCH_PLAYER_PAGE;

    private readonly List<LeaderboardRow> currentRows = new List<LeaderboardRow>();
    private readonly List<ChallengeLeaderboardData.LeaderEntry> currentEntries = new List<ChallengeLeaderboardData.LeaderEntry>();
    /// <summary>
    /// Components outside this panel that left navigation from the rows should reach; only those
    /// that are Selectable are applied.
    /// </summary>
    private readonly List<IGameUIComponent> leftNavTargets = new List<IGameUIComponent>();
    /// <summary>
    /// Timestamps in ticks of recent fetches, used only to compute the throttle delay.
    /// </summary>
    private readonly List<long> pageRequests = new List<long>();

    private TabType SelectedTab;
    private bool fetchingLeaderboard;

    private SaveManager saveManager;
    private ScreenManager screenManager;
    private IPlatformServices platformServices;

    private enum TabType
    {
        Global = 0,
        Friends = 1,
    }

    /// <summary>
    /// True once a server response has reported the player's page, which also lets rows open run
    /// summaries.
    /// </summary>
    public bool HasPlayerEntry => playerPage != FETCH_PLAYER_PAGE;

    private void Start()
    {
        // Paired with the removals in OnDestroy so the pagination controls hold no callbacks into
        // a destroyed panel.
        paginationControls.pageRequestSignal.AddListener(FetchLeaderboardPage);
        paginationControls.playerPageRequestSignal.AddListener(FetchLeaderboardPageForPlayer);
    }
    
    private void OnDestroy()
    {
        paginationControls.pageRequestSignal.RemoveListener(FetchLeaderboardPage);
        paginationControls.playerPageRequestSignal.RemoveListener(FetchLeaderboardPageForPlayer);
    }
    
    public void Initialize(SaveManager saveManager,
        RunType challengeType,
        string challengeId, 
        string playerId, 
        string playerDisplayName, 
        ScreenManager screenManager, 
        bool viewingYesterdaysChallenge = false, 
        bool allowViewingOtherRunSummaries = false,
        bool viewingCleanRunsOnly = false,
        bool skipCachedLeaderboard = false)
    {
        this.saveManager = saveManager;
        this.challengeType = challengeType;
        this.challengeId = challengeId;
        this.playerId = playerId;
        this.playerDisplayName = playerDisplayName;
        this.screenManager = screenManager;
        this.allowViewingOtherRunSummaries = allowViewingOtherRunSummaries;
        this.viewingCleanRunsOnly = viewingCleanRunsOnly;
        
        // The yesterday flag is only taken for daily challenges; for other run types the field
        // keeps its previous value.
        if (challengeType == RunType.Daily)
        {
            this.viewingYesterdaysChallenge = viewingYesterdaysChallenge;
        }

        // Always default the leaderboard to on open to be the global leaderboard and player's page.
        this.SelectedTab = TabType.Global;
        this.playerPage = FETCH_PLAYER_PAGE;
        
        // The fetch starts before the buttons are refreshed, so the Global tab shows as selected
        // while the first page loads.
        this.FetchLeaderboardEntries(FETCH_PLAYER_PAGE, skipCachedLeaderboard);
        this.RefreshLeaderboardButtons();
    }

    /// <summary>
    /// Until services are set, the friends tab stays non-interactable, because
    /// RefreshLeaderboardButtons treats a null service as no friends support.
    /// </summary>
    public void SetPlatformServices(IPlatformServices services)
    {
        platformServices = services;
        RefreshLeaderboardButtons();
    }

    public void SetLeftNavTargets(IReadOnlyList<IGameUIComponent> targets)
    {
        leftNavTargets.Clear();
        leftNavTargets.AddRange(targets);
        RefreshNavigation();
    }

    public PaginationControls GetPaginationControls()
    {
        return paginationControls;
    }
    
    private void RefreshLeaderboardButtons()
    {
        if (allEntriesButton != null)
        {
            allEntriesButton.SetState(SelectedTab == TabType.Global ? GameUISelectableButton.State.Selected : GameUISelectableButton.State.NotSelected);
        }

        if (friendsOnlyButton != null)
        {
            // The friends tab is enabled only when platform services exist and report friends
            // support.
            friendsOnlyButton.interactable = platformServices?.SupportsFeature(PlatformFeature.Friends) ?? false;
            friendsOnlyButton.SetState(SelectedTab == TabType.Friends ? GameUISelectableButton.State.Selected : GameUISelectableButton.State.NotSelected);
        }
    }

    /// <summary>
    /// Keeps the busy flag and the visuals in step: input is blocked, the spinner shows and the
    /// rows are hidden for as long as a fetch is pending.
    /// </summary>
    private void SetFetchingLeaderboard(bool fetchingLeaderboard)
    {
        this.fetchingLeaderboard = fetchingLeaderboard;
        if (interactivityCanvasGroup != null) interactivityCanvasGroup.interactable = !fetchingLeaderboard;
        loadingSpinner.Toggle(fetchingLeaderboard);
        rowsRoot.gameObject.SetActive(!fetchingLeaderboard);
    }

    private void FetchLeaderboardPage(int page)
    {
        FetchLeaderboardEntries(page);
    }

    private void FetchLeaderboardPageForPlayer()
    {
        FetchLeaderboardEntries(FETCH_PLAYER_PAGE);
    }

    private void FetchLeaderboardEntries(int page, bool skipCachedLeaderboard = false)
    {
        // Requests that arrive while a fetch is in flight are dropped, not queued. The flag is
        // cleared when the request completes, whether or not its result is shown.
        if (fetchingLeaderboard)
        {
            return;
        }
        
        // Friend IDs are looked up again on every fetch, and they stay empty on the Global tab so
        // the server does not filter by friends.
        friendIds = Array.Empty<string>();
        if (SelectedTab == TabType.Friends)
        {
            friendIds = platformServices?.GetFriendPlatformIDs(true).WaitForResult() ?? Array.Empty<string>();
        }
        
        Log.Debug(LogGroups.Network, $"Fetching challenge leaderboard. Focus on player? {page == FETCH_PLAYER_PAGE}. Friends only? {SelectedTab == TabType.Friends}.");

        SetFetchingLeaderboard(true);

        // The timestamp is added before the delay is computed, so the current request counts
        // toward the throttle window.
        this.pageRequests.Add(DateTime.Now.Ticks);
        // The coroutine runs on the global behaviour rather than on this component, so it is owned
        // by that object and not by this panel.
        GlobalMonoBehavior.Inst.StartCoroutine(FetchLeaderboardEntriesCoroutine(page, GetPageRequestThrottleDelaySeconds(), skipCachedLeaderboard));
    }

    private IEnumerator FetchLeaderboardEntriesCoroutine(int page, float throttleDelaySeconds, bool skipCachedLeaderboard)
    {
        // The throttle delay from GetPageRequestThrottleDelaySeconds is spent here, after the busy
        // state is shown, so the spinner covers the wait.
        yield return new WaitForSeconds(throttleDelaySeconds);
        
        // If a page of FETCH_PLAYER_PAGE (or any negative number) is requested, the server will return the page
        //	that the player's run is on.  We then display data from that page on the UI
        string targetPlayer = page == FETCH_PLAYER_PAGE ? this.playerId : string.Empty;

        // A numbered page request sends an empty target player, so only the player-page request
        // asks the server to locate the player.
        HadesNetworkCaller.GetChallengeLeaderboard(
            challengeType,
            challengeId,
            targetPlayer,
            friendIds,
            viewingCleanRunsOnly,
            page,
            maxRows,
            (ChallengeLeaderboardData leaderboardData) =>
            {
                // With data and the details screen active, the page is shown and
                // ShowLeaderboardPage clears the busy state.
                if (screenManager != null && leaderboardData != null)
                {
                    if (screenManager.GetScreenActive(ScreenName.ChallengeDetails))
                    {
                        this.ShowLeaderboardPage(leaderboardData);
                        return;
                    }
                }
                else if (screenManager != null && screenManager.GetScreenActive(ScreenName.ChallengeDetails))
                {
                    this.SetFetchingLeaderboard(false);
                    return;
                }

                this.fetchingLeaderboard = false;
            },
            (NetworkErrorInformation error) =>
            {
                // Errors are shown to the user only while the details screen is active, with a
                // fallback localization key when the response has none.
                if (screenManager != null && screenManager.GetScreenActive(ScreenName.ChallengeDetails))
                {
                    string responseLocalizationKey = error.GetResponseLocalizationKey("Message_LeaderboardLoadFailed");
                    screenManager.ShowNotificationDialog(responseLocalizationKey.Localize(), null, Dialog.Anchor.Center);
                    this.SetFetchingLeaderboard(false);
                    if (this.rowsRoot != null)
                    {
                        // After a failed load, no entries are passed to the row list.
                        this.rowsRoot.PopulateViewList<ChallengeLeaderboardData.LeaderEntry, LeaderboardRow>(null);
                    }
                }
                else
                {
                    this.fetchingLeaderboard = false;
                }
            },
            skipCachedLeaderboard);
    }
    
    /// <summary>
    /// Applies a server page to the UI: it records the player's page, sets pagination, rebuilds the
    /// rows from the entries and then refreshes navigation and tab buttons.
    /// </summary>
    private void ShowLeaderboardPage(ChallengeLeaderboardData data)
    {
        // If a page of FETCH_PLAYER_PAGE (or any negative number) is requested, the server will return the page
        // that the player's run is on.  Update the paginationControls to note this page number.
        if (data.GetTargetPlayerInfo() != null
            && data.GetTargetPlayerInfo().page > 0
            && data.GetTargetPlayerInfo().rank >= 0)
        {
                // Recorded only for a positive page and a non-negative rank, so a response without
                // a valid player position keeps the previous value.
                playerPage = data.GetTargetPlayerInfo().page;
        }
        
        // Update pagination controls with values from the returned data.
        paginationControls.SetPage(
            data.GetCurrentPage() < 1 ? 1 : data.GetCurrentPage(), 
            data.GetTotalPageCount(),
            playerPage
        );

        this.SetFetchingLeaderboard(false);
        
        if (data.GetLeaderboardEntries() != null && this.rowsRoot != null)
        {
            currentEntries.Clear();
            // Entries beyond maxRows are dropped; each kept entry is then given the save manager.
            currentEntries.AddRange(data.GetLeaderboardEntries().Take(maxRows));
            currentEntries.ForEach(entry => entry.SaveManager = saveManager);
            
            currentRows.Clear();
            currentRows.AddRange(this.rowsRoot.PopulateViewList<ChallengeLeaderboardData.LeaderEntry, LeaderboardRow>(currentEntries));
            foreach (LeaderboardRow row in currentRows)
            {
                // Rows can open run summaries when the player has an entry on this board or when
                // the caller allowed viewing other runs.
                row.RefreshForPlayer(playerId, this.HasPlayerEntry || allowViewingOtherRunSummaries);
            }
        }

        RefreshNavigation();
        RefreshLeaderboardButtons();
    }

    private void RefreshNavigation()
    {
        // Navigation is rebuilt only on a live, active panel, since the call can arrive from a
        // network callback after the screen is gone.
        if (this.IsDestroyedOrInactive())
        {
            return;
        }
        
        this.navGroup.ResetNavChildren(false);
        this.navGroup.RefreshNavigation();
        // Left targets that are not Selectable are dropped before they are applied; the other
        // directions are passed as null.
        this.navGroup.ApplyExternalNavTargets(null, null, leftNavTargets.Select(c => c as Selectable).Where(c => c != null).ToList(), null);
    }
    
    /// <summary>
    /// Opens a loading dialog, fetches the run and then opens the run summary screen with enough
    /// leaderboard context to page through the same board from there.
    /// </summary>
    private void ShowRunSummary(ChallengeLeaderboardData.LeaderEntry leaderEntry)
    {
        Dialog waitingDialog = null;
        // Set by the dialog's Cancel button; both network callbacks check it first and do nothing
        // once the user has cancelled.
        bool ignoreNetworkResponse = false;
        Dialog.Data data = new Dialog.Data
        {
            content = "Message_RunSummary_Loading".Localize(),
            button1Text = "Cancel".Localize(),
            closeAutomatically = true,
            dialogInstantiated = dialog => { waitingDialog = dialog; },
            callback1 = () => { ignoreNetworkResponse = true; },
        };

        if (screenManager != null)
        {
            screenManager.ShowDialog(data);
        }
        
        HadesNetworkCaller.GetGameRun(leaderEntry.GetRunId(), 
            (RunAggregateData runAggregateData) =>
            {
                if (ignoreNetworkResponse)
                {
                    return;
                }
                
                // The summary screen opens only while the details screen is still active;
                // otherwise the response is not used.
                if (screenManager != null && screenManager.GetScreenActive(ScreenName.ChallengeDetails))
                {
                    if (waitingDialog != null)
                    {
                        waitingDialog.Close(isBaseScreenChange: false);
                    }

                    screenManager.ShowScreen(ScreenName.RunSummary,
                        (screen) =>
                        {
                            RunSummaryScreen.RunSummaryLeaderboardData leaderboardData = new RunSummaryScreen.RunSummaryLeaderboardData()
                            {
                                challengeType = this.challengeType,
                                challengeId = this.challengeId,
                                currentEntries = this.currentEntries,
                                friendIds = this.friendIds,
                                maxRows = this.maxRows,
                                currentPage = paginationControls.CurrentPage,
                                lastPage = paginationControls.LastPage,
                                cleanRunsOnly = this.viewingCleanRunsOnly,
                            };

                            if (screen is RunSummaryScreen runSummaryScreen)
                            {
                                runSummaryScreen.Setup(runAggregateData, leaderboardData);
                            }
                        });
                }
            },
            (NetworkErrorInformation error) =>
            {
                if (ignoreNetworkResponse)
                {
                    return;
                }
                
                if (screenManager != null && screenManager.GetScreenActive(ScreenName.ChallengeDetails))
                {
                    if (waitingDialog != null)
                    {
                        waitingDialog.Close(isBaseScreenChange: false);
                    }

                    string responseLocalizationKey = error.GetResponseLocalizationKey("Message_RunSummaryLoadFailed");
                    screenManager.ShowNotificationDialog(responseLocalizationKey.Localize(), null, Dialog.Anchor.Center);
                    this.SetFetchingLeaderboard(false);
                }
            });
    }

    /// <summary>
    /// Returns the extra wait before a page request when the platform asks for throttling.
    /// Timestamps older than ten seconds are pruned first.
    /// </summary>
    private float GetPageRequestThrottleDelaySeconds()
    {
        if (!AppManager.PlatformServices.SupportsFeature(PlatformFeature.ThrottleRequests))
        {
            return 0f;
        }

        // Discard all old requests
        long tenSecondsAgo = DateTime.Now.AddSeconds(-10f).Ticks;
        // Iterates backwards so RemoveAt does not shift entries that have not been checked yet.
        for (int i = pageRequests.Count - 1; i >= 0; i--)
        {
            if (pageRequests[i] < tenSecondsAgo)
            {
                pageRequests.RemoveAt(i);
            }
        }

        // Two requests in the last 10s are free, the next two cost 1.5s, subsequent requests cost 3 seconds each.
        if (pageRequests.Count >= 5)
        {
            return 3f;
        }

        if (pageRequests.Count >= 3)
        {
            return 1.5f;
        }

        return 0f;
    }

    /// <summary>
    /// Routes input in a fixed order: pagination controls, then each row's run summary and user
    /// info buttons, then the two tab buttons. It returns true at the first handler that takes the
    /// input.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (paginationControls.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (currentRows != null)
        {
            foreach (LeaderboardRow row in currentRows)
            {
                if (row.TryTriggerRunSummaryButton(mapping, triggeredUI, triggeredMappingID))
                {
                    ShowRunSummary(row.GetEntryData());
                    return true;
                }
                
                if (row.TryTriggerUserInfoButton(mapping, triggeredUI, triggeredMappingID))
                {
                    AppManager.PlatformServices.OpenUserInfo(row.GetEntryData().GetPlayerId());
                    return true;
                }
            }
        }
        
        // Switching to either tab always refetches from the player's page rather than keeping the
        // current page number.
        if (allEntriesButton && allEntriesButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, allowInactive: false))
        {
            SelectedTab = TabType.Global;
            FetchLeaderboardEntries(FETCH_PLAYER_PAGE);
            return true;
        }
        
        // The tab button is triggered only when it is active, because allowInactive is false.
        if (friendsOnlyButton && friendsOnlyButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, allowInactive: false))
        {
            SelectedTab = TabType.Friends;
            FetchLeaderboardEntries(FETCH_PLAYER_PAGE);
            return true;
        }

        return false;
    }
}
