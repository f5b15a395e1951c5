/*
 * Fetches pages of run history through the save manager, sorted by the dropdown choice, and shows
 * them as RunHistoryEntryUI rows with pagination. Initalize stores the managers and triggers the
 * first fetch; pagination page requests and sort changes also go through FetchGameRuns, which a
 * flag keeps from overlapping. When cached save files are waiting to upload, a fetch after
 * Initalize first processes them behind a waiting dialog and loads the page only if none remain.
 * Row input either loads the full run and opens its summary, or flips the run's star. Load
 * failures show a dialog that closes the screen on dismissal.
 */
using LansaLix;
using LansaLix.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public sealed class RunHistoryUI : MonoBehaviour
{
    /// <summary>
    /// Dropdown entries in list order, so a dropdown index maps straight to this list's index.
    /// </summary>
    [Space]
    [SerializeField]
    private List<SortOption> sortOptions = new List<SortOption>();
    /// <summary>
    /// Rows requested per page.
    /// </summary>
    [SerializeField]
    private int maxRows;
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableDropdown sortDropdown;
    [SerializeField]
    [AssertNotNull]
    private PaginationControls paginationControls;
    [SerializeField]
    [AssertNotNull]
    private VerticalLayoutGroup rowsRoot;
    [SerializeField]
    [AssertNotNull]
    private CanvasGroup interactivityCanvasGroup;
    [SerializeField]
    [AssertNotNull]
    private Spinner loadingSpinner;

    /// <summary>
    /// Dispatched when the screen should close, after a cancelled sync or a dismissed error dialog.
    /// </summary>
    public Signal closeScreenSignal = new Signal();

    /// <summary>
    /// Set at the start of a fetch and cleared when a page is shown or a failure is handled; other
    /// fetches are ignored meanwhile.
    /// </summary>
    private bool fetchingGameRuns;
    private List<RunHistoryEntryUI> currentRows = new List<RunHistoryEntryUI>();
    /// <summary>
    /// Set by Initalize and cleared once a sync starts, so the sync and its waiting dialog run at
    /// most once per Initalize.
    /// </summary>
    private bool processSaveFileCache;
    /// <summary>
    /// Sync dialog, recorded by its instantiation callback and closed when a page arrives or a
    /// fetch fails.
    /// </summary>
    private Dialog waitingDialog;
    private Coroutine processingSaveCacheCoroutine;

    private ScreenManager screenManager;
    private SaveManager saveManager;
    private HadesNetworkCaller.SortFieldName currentSortFieldName;
    private HadesNetworkCaller.SortDirection currentSortDirection;

    [Serializable]
    private sealed class SortOption
    {
        public HadesNetworkCaller.SortFieldName fieldName;
        public HadesNetworkCaller.SortDirection direction;
        [LocalizedTextKey]
        public string labelKey = string.Empty;
    }

    /// <summary>
    /// Returns the first row's info button, or null when the page has no rows.
    /// </summary>
    public IGameUIComponent GetDefaultGameUISelectable()
    {
        if(currentRows.Count <= 0)
        {
            return null;
        }
        return currentRows[0].Button;
    }

    private void Start()
    {
        // Page changes from the pagination controls reuse the same guarded fetch path.
        paginationControls.pageRequestSignal.AddListener(FetchGameRuns);
    }

    private void OnDestroy()
    {
        paginationControls.pageRequestSignal.RemoveListener(FetchGameRuns);
    }

    public void Initalize(RunHistoryUIState uiState, ScreenManager screenManager, SaveManager saveManager)
    {
        this.screenManager = screenManager;
        this.saveManager = saveManager;
        currentSortFieldName = uiState.CurrentSortFieldName;
        currentSortDirection = uiState.CurrentSortDirection;
        // Options are set before the selected value is looked up by label; if no option matches
        // the stored sort, null is passed.
        sortDropdown.SetOptions(sortOptions.Select(option => option.labelKey.Localize()).ToList());
        sortDropdown.SetValue(FindSortOption(currentSortFieldName, currentSortDirection)?.labelKey.Localize());
        sortDropdown.optionChosenSignal.AddListener(HandleSortOptionChosen);
        processSaveFileCache = true;
        FetchGameRuns(uiState.CurrentPage);
    }

    /// <summary>
    /// First option with the same field and direction, or null.
    /// </summary>
    private SortOption FindSortOption(HadesNetworkCaller.SortFieldName fieldName, HadesNetworkCaller.SortDirection direction)
    {
        return sortOptions.Find((SortOption o) => o.fieldName == fieldName && o.direction == direction);
    }

    private void HandleSortOptionChosen(int index, string value)
    {
        if (sortOptions.HasIndex(index))
        {
            SortOption option = sortOptions[index];
            ChangeSort(option.fieldName, option.direction);
        }
    }

    /// <summary>
    /// A new sort always restarts at page 1.
    /// </summary>
    private void ChangeSort(HadesNetworkCaller.SortFieldName fieldName, HadesNetworkCaller.SortDirection direction)
    {
        currentSortFieldName = fieldName;
        currentSortDirection = direction;
        FetchGameRuns(1);
    }

    private void ShowRunSummary(RunAggregateData runData)
    {
        if (screenManager == null || saveManager == null)
        {
            return;
        }

        Dialog waitingDialog = null;
        // Set by the Cancel button; later network replies then do nothing, as they also do once
        // this screen is no longer active.
        bool ignoreNetworkResponse = false;

        Dialog.Data dialogData =
            new Dialog.Data()
            {
                content = "Message_RunSummary_Loading".Localize(),
                button1Text = "Cancel".Localize(),
                closeAutomatically = true,
                dialogInstantiated = (Dialog dialog) => { waitingDialog = dialog; },
                callback1 = () => { ignoreNetworkResponse = true; }
            };
        screenManager.ShowDialog(dialogData);

        saveManager.RunHistoryManager.GetGameRun(runData.GetPlatformUserId(), runData.GetID(), (RunAggregateData runAggregateData) =>
        {
            if (ignoreNetworkResponse || !screenManager.GetScreenActive(ScreenName.RunHistory))
            {
                return;
            }

            if (waitingDialog != null)
            {
                waitingDialog.Close(false);
            }

            // The summary screen gets its run through this callback once that screen is active.
            ScreenManager.ScreenActiveCallback callback = (IScreen screen) =>
            {
                RunSummaryScreen runSummaryScreen = screen as RunSummaryScreen;
                if (runSummaryScreen != null)
                {
                    runSummaryScreen.Setup(runAggregateData);
                }
            };

            RunHistoryUIState state = new RunHistoryUIState();
            state.CurrentPage = paginationControls.CurrentPage;
            state.CurrentSortFieldName = currentSortFieldName;
            state.CurrentSortDirection = currentSortDirection;
            screenManager.ShowScreen(ScreenName.RunSummary, callback);
        }, (NetworkErrorInformation error) =>
        {
            if (ignoreNetworkResponse || !screenManager.GetScreenActive(ScreenName.RunHistory))
            {
                return;
            }

            if (waitingDialog != null)
            {
                waitingDialog.Close(false);
            }

            string errorKey = error.GetResponseLocalizationKey("Message_RunSummaryLoadFailed");
            screenManager.ShowNotificationDialog(errorKey.Localize());
            SetFetchingGameRuns(false);
        });
    }

    /// <summary>
    /// Locks input on the canvas group, shows the spinner and hides rows and pagination while
    /// fetching; false reverses all four.
    /// </summary>
    private void SetFetchingGameRuns(bool fetching)
    {
        fetchingGameRuns = fetching;

        if (interactivityCanvasGroup != null)
        {
            interactivityCanvasGroup.interactable = !fetchingGameRuns;
        }

        loadingSpinner.Toggle(fetchingGameRuns);
        rowsRoot.gameObject.SetActive(!fetchingGameRuns);
        paginationControls.gameObject.SetActive(!fetchingGameRuns);
    }

    private IEnumerator WaitForSaveFileCache(int page)
    {
        if (saveManager == null)
        {
            yield break;
        }

        // Checks each frame until the save manager finishes processing its cache.
        yield return new WaitUntil(() => !saveManager.ProcessingSaveFileCache);

        // Files still waiting after processing count as a load failure, so no page is requested.
        if (saveManager.HasCachedSaveFilesToUpload)
        {
            HandleRunHistoryFailure("Message_RunHistoryLoadFailed");
        }
        else
        {
            GetGameRuns(page);
        }
    }

    private void FetchGameRuns(int page)
    {
        if (fetchingGameRuns)
        {
            return;
        }

        if (saveManager == null || screenManager == null)
        {
            return;
        }

        SetFetchingGameRuns(true);
        // Goes straight to the server when the sync was already started or nothing is waiting to
        // upload.
        if (!processSaveFileCache || !saveManager.HasCachedSaveFilesToUpload)
        {
            GetGameRuns(page);
            return;
        }
        
        // Cleared before syncing so later page or sort requests skip the sync.
        processSaveFileCache = false;

        if (!saveManager.ProcessingSaveFileCache)
        {
            saveManager.ProcessSaveFileCache();
        }

        // Cancelling the waiting dialog stops the wait coroutine and closes the screen.
        screenManager.ShowWaitingDialog("Message_RunHistorySynchronizing".Localize(),
            (Dialog dialog) => { waitingDialog = dialog; },
            () => {
                    StopCoroutine(processingSaveCacheCoroutine);
                    processingSaveCacheCoroutine = null;
                    closeScreenSignal.Dispatch();
                });
        processingSaveCacheCoroutine = StartCoroutine(WaitForSaveFileCache(page));
    }

    private void GetGameRuns(int page)
    {
        if (saveManager == null || screenManager == null)
        {
            return;
        }

        // Replies arriving after the screen has closed are dropped.
        saveManager.RunHistoryManager.GetGameRuns(page, maxRows, currentSortFieldName, currentSortDirection, (RunAggregateDatas runDatas) =>
        {
            if (!screenManager.GetScreenActive(ScreenName.RunHistory))
            {
                return;
            }

            ShowGameRunPage(runDatas);
        }, (NetworkErrorInformation error) =>
        {
            if (!screenManager.GetScreenActive(ScreenName.RunHistory))
            {
                return;
            }

            string errorKey = error.GetResponseLocalizationKey("Message_RunHistoryLoadFailed");
            HandleRunHistoryFailure(errorKey);
        });
    }

    private void ShowGameRunPage(RunAggregateDatas runDatas)
    {
        if (waitingDialog != null)
        {
            waitingDialog.Close(false);
        }

        if (runDatas == null || saveManager == null)
        {
            return;
        }

        // Pagination updates and the fetching lock lifts before the rows are rebuilt.
        paginationControls.SetPage(runDatas.GetCurrentPage(), runDatas.GetTotalPageCount(), PaginationControls.NoPage);
        SetFetchingGameRuns(false);

        // Each run's starred state is read from the run history manager when the page is built.
        List<RunHistoryEntryUI.InitData> initData =
            runDatas.GetRuns().Select(runData =>
                                       new RunHistoryEntryUI.InitData(runData,
                                                                      saveManager.RunHistoryManager.IsStarred(runData.GetID())))
                             .ToList();
        // The rows returned here are what ApplyScreenInput and GetDefaultGameUISelectable walk.
        currentRows = rowsRoot.PopulateViewList<RunHistoryEntryUI.InitData, RunHistoryEntryUI>(initData);
        InputManager.Inst.ReselectSelectedUI();
    }

    private void HandleRunHistoryFailure(string errorKey)
    {
        if (waitingDialog != null)
        {
            waitingDialog.Close(false);
        }

        if (screenManager != null)
        {
            // Dismissing the notification closes the screen.
            screenManager.ShowNotificationDialog(errorKey.Localize(), () => closeScreenSignal.Dispatch());
        }

        SetFetchingGameRuns(false);

        if (rowsRoot != null)
        {
            // Existing rows are cleared so no stale page remains under the error.
            rowsRoot.ClearViewList<RunHistoryEntryUI>();
            currentRows?.Clear();
        }
    }

    /// <summary>
    /// Input goes first to closing an open dropdown, then to the dropdown and pagination, then to
    /// the rows; the first taker wins.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if(sortDropdown.TryClose(mapping, triggeredUI))
        {
            return true;
        }
        
        if (sortDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) || paginationControls.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (currentRows != null)
        {
            foreach (RunHistoryEntryUI row in currentRows)
            {
                // For each row the info button is tested before the star; a consumed input returns
                // true even if the row has no run.
                if (row.WasRunSummaryButtonTriggered(mapping, triggeredUI, triggeredMappingID))
                {
                    RunAggregateData runData = row.GetRunData();
                    if (runData != null)
                    {
                        ShowRunSummary(runData);
                    }
                    
                    return true;
                }
                else if (row.WasStarButtonTriggered(mapping, triggeredUI, triggeredMappingID))
                {
                    RunAggregateData runData = row.GetRunData();
                    if (saveManager != null && runData != null)
                    {
                        // Reads the stored state and writes its opposite, then recolors only this
                        // row, e.g. an unstarred run becomes starred.
                        bool starred = !saveManager.RunHistoryManager.IsStarred(runData.GetID());
                        saveManager.RunHistoryManager.SetStarred(runData.GetID(), starred);
                        row.SetStarred(starred);
                    }
                    
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Page and sort to restore when the screen opens; defaults are page 1 and descending, with the
    /// sort field at its enum default.
    /// </summary>
    public sealed class RunHistoryUIState
    {
        public HadesNetworkCaller.SortFieldName CurrentSortFieldName { get; set; }
        public int CurrentPage { get; set; } = 1;
        public HadesNetworkCaller.SortDirection CurrentSortDirection { get; set; } = HadesNetworkCaller.SortDirection.Desc;
    }
}
