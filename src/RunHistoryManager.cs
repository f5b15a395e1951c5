/*
 * Owns the signed-in player's run history and allows queries only once it is loaded. Start
 * registers with DepInjector. Once platform services are mapped, Initialize subscribes to player
 * ID changes and queues a loading-screen task that creates the run history directory, gets an
 * empty store from platform services and loads it. Until a store is set and reports data, adds,
 * reads and starring fail or do nothing. Reads are deferred one frame, so their callbacks never
 * run inside the caller.
 */
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using LansaLix.Networking;
using static LansaLix.Platform;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

public sealed class RunHistoryManager : MonoBehaviour, IProvider, IClient
{
    public const string RunHistoryDir = "run-history";
    public const int GlobalVersion = 2;

    /// <summary>
    /// Null whenever no user is loaded, and replaced on each StartInitUser.
    /// </summary>
    IRunHistoryData _runHistoryData;
    /// <summary>
    /// Set only after a load completes; Backup and the delete cheat check it.
    /// </summary>
    bool _initialized = false;
    IPlatformServices _platformServices;

    public bool HasData()
    {
        return _runHistoryData != null && _runHistoryData.HasData();
    }

    void Start()
    {
        DepInjector.AddProvider(this);
    }

    void OnDestroy()
    {
        DepInjector.Remove<RunHistoryManager>(this);
        if (_platformServices != null)
        {
            UnRegisterPlatformListeners();
        }
    }

    public void NewProviderAvailable(IProvider newProvider)
    {
        // Initialization starts only when the new provider is mapped into _platformServices.
        if (DepInjector.MapProvider(newProvider, ref _platformServices))
        {
            Initialize();
        }
    }

    public void ProviderRemoved(IProvider removeProvider)
    {
        // Listeners are removed before unmapping, while _platformServices still refers to the
        // provider being removed.
        if (removeProvider == _platformServices)
        {
            UnRegisterPlatformListeners();
        }
        DepInjector.UnmapProvider(removeProvider, ref _platformServices);
    }

    public void NewProviderFullyInstalled(IProvider newProvider) { }

    void RegisterPlatformListeners()
    {
        if (_platformServices != null)
        {
            // Removing before adding keeps a single subscription when Initialize runs again, e.g.
            // after local history is deleted.
            _platformServices.PlayerIDChanged -= HandleUserIdChanged;
            _platformServices.PlayerIDChanged += HandleUserIdChanged;
        }
    }

    void UnRegisterPlatformListeners()
    {
        if (_platformServices != null)
        {
            _platformServices.PlayerIDChanged -= HandleUserIdChanged;
        }
    }

    void StartDeletingLocalRunHistory(Action doneCallback = null)
    {
        Log.Info(LogGroups.RunHistory, "Run history: Deleting local run history");

        Log.Assert(AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay(), LogGroups.Save, "StartDeletingLocalRunHistory: No player is signed in");

        LoadingScreen.AddTask(new SaveDataFileTask(
            DeleteLocalRunHistoryAsync,
            LoadingScreen.DisplayStyle.Spinner,
            "DeleteLocalRunHistory",
            AppManager.PlatformServices.GetPlayerUniquePlatformID(),
	        false,
            SaveManager.NumFileIORetries,
            (ex) =>
            {
                SaveManager.LogFileIOError(ex,
                    "SaveManager_SaveErrorText",
                    SaveDir.GetRunHistoryDirectory(),
                    true);
            },
            doneCallback),
            true);
    }

    async Task DeleteLocalRunHistoryAsync(SaveDataFileTaskBase loadingTask)
    {
        if (!loadingTask.IsValidUser(true))
        {
            return;
        }

        // Deletion is followed by Initialize, which drops the old store and reloads an empty
        // history into a recreated directory.
        await DeleteRunHistoryDirAsync();
        Initialize();
    }

    public void Initialize()
    {
        RegisterPlatformListeners();
        StartInitUser();
    }

    void StartInitUser()
    {
        // Dropping the current store first means HasData is false while the load runs. When a
        // player ID is required but absent, nothing loads until PlayerIDChanged fires.
        SetToNoUser();

        if (_platformServices != null)
        {
            if (_platformServices.HasPlayerID() ||
                !_platformServices.IsPlayerIDNeededForPlay())
            {
                LoadingScreen.AddTask(new SaveDataFileTask(
                    async loadingTask => await InitUserAsync(loadingTask),
                    LoadingScreen.DisplayStyle.Spinner,
                    "RunHistoryInitUser",
                    AppManager.PlatformServices.GetPlayerUniquePlatformID(),
	                false,
                    SaveManager.NumFileIORetries,
                    (ex) => 
                    {
                        SaveManager.LogFileIOError(ex,
                            "SaveManager_SaveErrorText",
                            "",
                            true);
                    }),
                    true);
            }
        }
    }

    async Task InitUserAsync(SaveDataFileTaskBase loadingTask)
    {
        if (!loadingTask.IsValidUser(true))
        {
            return;
        }

        await CreateRunHistoryDirAsync();
        // The store type comes from platform services, and its own InitUserAsync reads any saved
        // file.
        _runHistoryData = AppManager.PlatformServices.CreateEmptyRunHistory();
        await _runHistoryData.InitUserAsync();
        _initialized = true;
    }

    void SetToNoUser()
    {
        // The old store is told it has no user before it is released.
        _runHistoryData?.SetToNoUser();
        _runHistoryData = null;
    }

    void HandleUserIdChanged()
    {
        // Reloads only when nothing is loaded, so a change of ID while data is present keeps the
        // current history.
        if (!HasData())
        {
            StartInitUser();
        }
    }

    public void AddRuns(RunAggregateDatas runs, bool forceAdd)
    {
        foreach (RunAggregateData run in runs.GetRuns())
        {
            AddRun(run, forceAdd);
        }
    }

    public bool AddRun(RunAggregateData run, bool forceAdd = false)
    {
        if (!HasData())
        {
            return false;
        }

        // Runs with a score of 0 or less that aren't endless are dropped unless forceAdd is set,
        // yet they are still reported as handled with true.
        if (!forceAdd && run.GetScore() <= 0 && !run.IsEndless())
        {
            return true;
        }

        return _runHistoryData.AddRun(run);
    }

    public void GetGameRuns(int page, int numPerPage,
        HadesNetworkCaller.SortFieldName sortFieldName = HadesNetworkCaller.SortFieldName.SaveDate,
        HadesNetworkCaller.SortDirection sortDirection = HadesNetworkCaller.SortDirection.Desc,
        Action<RunAggregateDatas> onSuccess = null, Action<NetworkErrorInformation> onFailure = null)
    {
        // Deferred one frame so that onSuccess and onFailure always fire after this call returns.
        DelayForFrames.Start(1, () => GetGameRunsLocal(page, numPerPage, sortFieldName, sortDirection, onSuccess, onFailure));
    }

    void GetGameRunsLocal(int page, int numPerPage,
        HadesNetworkCaller.SortFieldName sortFieldName,
        HadesNetworkCaller.SortDirection sortDirection,
        Action<RunAggregateDatas> onSuccess, Action<NetworkErrorInformation> onFailure)
    {
        if (!HasData())
        {
            // Failures carry a default NetworkErrorInformation, since no network call is made on
            // this path.
            onFailure?.Invoke(default);
            return;
        }

        RunAggregateDatas runs = _runHistoryData.GetGameRunsLocal(page, numPerPage, sortFieldName, sortDirection);
        if (runs == null)
        {
            onFailure?.Invoke(default);
            return;
        }

        onSuccess?.Invoke(runs);
    }

    public void GetGameRun(string userId, string runId, Action<RunAggregateData> onSuccess = null, Action<NetworkErrorInformation> onFailure = null)
    {
        DelayForFrames.Start(1, () => GetFullRunLocal(userId, runId, onSuccess, onFailure));
    }

    void GetFullRunLocal(string userId, string runId, Action<RunAggregateData> onSuccess, Action<NetworkErrorInformation> onFailure)
    {
        if (!HasData())
        {
            onFailure?.Invoke(default);
            return;
        }

        RunAggregateData runData = _runHistoryData.GetFullRunLocal(runId);
        if (runData == null)
        {
            onFailure?.Invoke(default);
            return;
        }
        // The platform display name is attached only when the requested user ID matches the local
        // player's alternate platform ID.
        if (AppManager.PlatformServices.GetAlternatePlayerUniquePlatformID() == userId)
        {
            runData.SetPlatformUserDisplayName(AppManager.PlatformServices.GetPlayerDisplayName());
        }

        onSuccess?.Invoke(runData);
    }

    public bool IsStarred(string runId)
    {
        if (!HasData())
        {
            return false;
        }

        return _runHistoryData.IsStarred(runId);
    }

    public void SetStarred(string runId, bool starred)
    {
        if (!HasData())
        {
            return;
        }

        _runHistoryData.SetStarred(runId, starred);
    }

    /// <summary>
    /// Creates the run history directory only if it is missing, so every initialization can call
    /// it.
    /// </summary>
    public static async Task CreateRunHistoryDirAsync()
    {
        if (!await SaveDataIO.DirectoryExists(SaveDir.GetRunHistoryDirectory()))
        {
            await SaveDataIO.DirectoryCreate(SaveDir.GetRunHistoryDirectory());
        }
    }

    public static async Task DeleteRunHistoryDirAsync()
    {
        if (await SaveDataIO.DirectoryExists(SaveDir.GetRunHistoryDirectory()))
        {
            // The recursive delete removes the history file along with the directory.
            await SaveDataIO.DirectoryDelete(SaveDir.GetRunHistoryDirectory(), true);
        }
    }

    public void Backup()
    {
        if (!_initialized)
        {
            return;
        }

        if (_platformServices == null)
        {
            return;
        }

        // Backup runs only after a completed load, and only when a player is signed in or none is
        // required.
        if (_platformServices.HasPlayerID() || !_platformServices.IsPlayerIDNeededForPlay())
        {
            _runHistoryData?.Backup();
        }
    }

    /// <summary>
    /// Ignored before the first load completes; otherwise it queues the directory delete and the
    /// reload.
    /// </summary>
    public void Cheat_DeleteLocalRunHistory()
    {
        if (!_initialized)
        {
            return;
        }

        StartDeletingLocalRunHistory();
    }
}
