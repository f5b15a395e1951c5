/*
 * Holds an on-disk cache of run data, which exists only while a player ID is set and the platform
 * supports the feature, and uploads its entries to the server from a coroutine. Initialize must
 * run to hook player ID changes; each change builds a new cache or drops it. AddSaveDataToCache
 * stores a run as UTF-8 JSON, and ProcessSaveFiles starts an upload pass that decodes each entry,
 * sends it with SaveRun and removes it once it succeeds or fails in a way that allows no retry.
 */
using System.Collections;
using System.Text;
using LansaLix;
using LansaLix.Logging;
using LansaLix.Networking;
using UnityEngine;

public class FileCacheManager : MonoBehaviour, IProvider
{
    private LansaLix.FileCache _saveFileCache;
    private SaveManager _saveManager;
    private Coroutine _processSaveFileCacheCoroutine;

    /// <summary>
    /// The property pattern is false when the cache is null, so with no player there is nothing to
    /// upload.
    /// </summary>
    public bool HasSaveFilesToUpload => _saveFileCache is { NumFilesInCache: > 0 };
    public bool ProcessingSaveFileCache => _processSaveFileCacheCoroutine != null;

    private void Start()
    {
        DepInjector.AddProvider(this);
    }

    private void OnDestroy()
    {
        AppManager.PlatformServices.PlayerIDChanged -= HandleUserIdChanged;
        DepInjector.Remove<FileCacheManager>(this);
    }

    public void Initialize(SaveManager saveManager)
    {
        _saveManager = saveManager;
        // Unsubscribing first keeps repeated Initialize calls from adding the handler twice.
        AppManager.PlatformServices.PlayerIDChanged -= HandleUserIdChanged;
        AppManager.PlatformServices.PlayerIDChanged += HandleUserIdChanged;
        // Called directly so the cache matches a player who is already signed in, without waiting
        // for a change event.
        HandleUserIdChanged();
    }

    private void InitUser()
    {
        if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.UploadFileCache))
        {
            _saveFileCache = new LansaLix.FileCache(Platform.SaveDir.GetFileCacheDirectory());
        }
    }

    private void ClearUser()
    {
        _saveFileCache = null;
    }

    private void HandleUserIdChanged()
    {
        if (AppManager.PlatformServices.HasPlayerID())
        {
            InitUser();
        }
        else
        {
            ClearUser();
        }
    }

    public void AddSaveDataToCache(RunAggregateData runAggregateData)
    {
        // The cache is null while no player ID is set, even where the feature is supported, so
        // that case is skipped as well.
        if (!AppManager.PlatformServices.SupportsFeature(PlatformFeature.UploadFileCache) || CoreUtil.IsDemoBuild() || _saveFileCache == null)
        {
            return;
        }

        // Stored as UTF-8 JSON bytes, the same form GetSaveDataFromCacheEntry decodes.
        string jsonString = JsonUtility.ToJson(runAggregateData);
        byte[] data = Encoding.UTF8.GetBytes(jsonString);
        _saveFileCache.AddDataToCache(data);

        Log.Info(LogGroups.Save, $"Added cached save file: {runAggregateData.GetID()}");
    }

    public void ProcessSaveFiles()
    {
        // Returns at once when nothing is cached or a pass is already running, so at most one
        // coroutine drains the cache.
        if (!HasSaveFilesToUpload || ProcessingSaveFileCache)
        {
            return;
        }

        _processSaveFileCacheCoroutine = StartCoroutine(ProcessSaveFileCache());
    }

    private RunAggregateData GetSaveDataFromCacheEntry(LansaLix.FileCacheEntry cacheEntry)
    {
        byte[] data = cacheEntry.GetContents();
        string saveData = Encoding.UTF8.GetString(data);

        RunAggregateData runAggregateData = new RunAggregateData();

        try
        {
            // Fills a fresh instance; on a parse exception, null is returned so the caller removes
            // the entry.
            JsonUtility.FromJsonOverwrite(saveData, runAggregateData);
        }
        catch (System.Exception ex)
        {
            runAggregateData = null;
            Log.Error(LogGroups.Save, $"Error populating RunAggregateData instance from saveData: {saveData}\n\nException: {ex.ToString()}");
        }

        return runAggregateData;
    }

    private IEnumerator ProcessSaveFileCache()
    {
        Log.Info(LogGroups.Save, $"Number of cached save files found: {_saveFileCache.NumFilesInCache}");

        bool hadNetworkError = false;
        // The attempt cap is the count at the start, so entries kept for retry can't keep the loop
        // going: with 3 files and one kept for retry, the pass ends after 3 attempts.
        int filesInCacheCount = _saveFileCache.NumFilesInCache;
        // Holding this reference lets the loop stop if a player change replaces or nulls
        // _saveFileCache mid-pass.
        LansaLix.FileCache cache = _saveFileCache;
        int fileUploadAttemptsCount = 0;

        while (_saveFileCache == cache && cache.NumFilesInCache > 0 && !hadNetworkError && fileUploadAttemptsCount < filesInCacheCount)
        {
            LansaLix.FileCacheEntry cacheEntry = _saveFileCache.GetNextCacheEntryToProcess();
            if (cacheEntry != null)
            {
                RunAggregateData runAggregateData = GetSaveDataFromCacheEntry(cacheEntry);
                if (runAggregateData != null)
                {
                    fileUploadAttemptsCount++;

                    Log.Info(LogGroups.Save, "Attempting upload of cached save file with run ID: " + runAggregateData.GetID());

                    // Stays null until a callback fires; the WaitUntil below polls it each frame.
                    bool? success = null;
                    NetworkErrorInformation networkErrorInformationResult = default;
                    HadesNetworkCaller.SaveRun(
                        runAggregateData,
                        onSuccess: (string json) =>
                        {
                            success = true;
                        },
                        onFailure: (NetworkErrorInformation networkErrorInformation) =>
                        {
                            success = false;
                            networkErrorInformationResult = networkErrorInformation;
                        });

                    yield return new WaitUntil(() => success.HasValue);

                    if (success.Value)
                    {
                        Log.Info(LogGroups.Save, "Successfully processed cached save file");
                        cache.RemoveFromCache(cacheEntry);
                    }
                    else if (networkErrorInformationResult.isNetworkError)
                    {
                        // A network error ends the whole pass, leaving this and later entries
                        // cached for the next call.
                        Log.Warning(LogGroups.Save, $"Network error encountered during save file cache processing - aborting");
                        hadNetworkError = true;
                    }
                    else if (!networkErrorInformationResult.AllowSaveRetry())
                    {
                        // Other failures remove the entry only when AllowSaveRetry is false;
                        // otherwise it stays cached for a later pass.
                        cache.RemoveFromCache(cacheEntry);
                    }

                    yield return CoreUtil.WaitForSecondsOrBreak(0.25f);
                }
                else
                {
                    Log.Info(LogGroups.Save, $"Invalid cache entry (file was not processed) - removing from cache");
                    _saveFileCache.RemoveFromCache(cacheEntry);
                }
            }
        }

        _processSaveFileCacheCoroutine = null;
    }
}
