/*
 * Keeps run history as one JSON file in the run history directory, with at most maxNumEntries
 * entries. InitUserAsync must complete before use: it loads the file into this object or starts
 * with an empty history. AddRun and SetStarred update entries and queue a background save of a
 * JSON snapshot of the whole object, while GetGameRunsLocal sorts a copy and returns one page.
 * Once the history is full, a new run takes the slot of the oldest unstarred entry.
 */
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using LansaLix.Networking;
using static LansaLix.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

[Serializable]
public sealed class RunHistoryDataJson : IRunHistoryData
{
    /// <summary>
    /// Score, date and isFull are copied out of the run so that sorting and slot recycling never
    /// have to parse runDataJson.
    /// </summary>
    [Serializable]
    public sealed class RunEntry
    {
        public string runId = "";
        public string saveDate = "";
        public bool starred = false;
        public string runDataJson = "";
        public int score = 0;
        public bool isFull = false;

        /// <summary>
        /// Leaves starred untouched, so rewriting an existing entry keeps the player's star.
        /// </summary>
        public void SetRun(RunAggregateData runData)
        {
            this.runId = runData.GetID();
            this.score = runData.GetScore();
            this.saveDate = runData.GetSaveDateString();
            this.isFull = runData.IsFull();
            this.runDataJson = JsonUtility.ToJson(runData);
            if (runData.GetReplayData().GetReplayEntries().Count > 0)
            {
                this.runDataJson = new ReplayData().InsertIntoSaveDataJson(this.runDataJson);
            }
        }

        public RunAggregateData GetRun()
        {
            RunAggregateData runData = new RunAggregateData();
            // Each call parses into a fresh object, so callers can modify the result without
            // altering the stored JSON.
            JsonUtility.FromJsonOverwrite(this.runDataJson, runData);
            return runData;
        }
    }
    
    public const string SaveFileName = "RunHistory.json";
    public const int Version = 1;

    [SerializeField] int _version;
    [SerializeField] List<RunEntry> _runEntries = new List<RunEntry>();
    /// <summary>
    /// These two fields have no SerializeField, so JsonUtility doesn't write them and loading the
    /// file never changes the cap or the loaded flag.
    /// </summary>
    readonly int _maxNumEntries;
    bool _hasData;

    public bool HasData()
    {
        return _hasData;
    }

    public RunHistoryDataJson(int maxNumEntries)
    {
        _maxNumEntries = maxNumEntries;
    }

    public async Task InitUserAsync()
    {
        string filePath = GetSaveFilePath();
        try
        {
            if (await SaveDataIO.FileExists(filePath))
            {
                string json = await SaveDataIO.ReadAllText(filePath);
                JsonUtility.FromJsonOverwrite(json, this);

                if (_runEntries == null)
                {
                    Log.Error(LogGroups.RunHistory, "Run entries loaded as null");
                    _runEntries = new List<RunEntry>();
                }
                _hasData = true;
                // The version is set to the current value after loading, whatever the file held.
                _version = Version;
            }
            else
            {
                // A missing file counts as a valid empty history with HasData true, so the first
                // AddRun writes the file.
                Init(new List<RunEntry>(), true);
            }
        }
        catch (Exception ex)
        {
            // After a failed read HasData stays false, which makes StartSaving skip every save
            // instead of overwriting the unreadable file.
            Init(new List<RunEntry>(0), false);
            SaveManager.LogFileIOError(ex, "SaveManager_SaveErrorText", filePath, true);
        }
    }
    
    public void SetToNoUser()
    {
        Init(new List<RunEntry>(0), false);
    }

    void Init(List<RunEntry> runEntries, bool hasData)
    {
        _version = Version;

        _runEntries = runEntries;
        _hasData = hasData;
    }

    string GetSaveFilePath()
    {
        string root = LansaLix.Platform.SaveDir.GetRunHistoryDirectory();
        return Path.Combine(root, SaveFileName);
    }

    public bool AddRun(RunAggregateData runData)
    {
        RunEntry entry = FindRun(runData.GetID());

        // A partial run never replaces a full entry with the same ID. Every path returns true,
        // including the ones that skip the run.
        if(runData.IsFull() == false && entry != null && entry.isFull) 
        {
            return true;
        }

        if (entry == null)
        {
            entry = CreateOrRecycleEntry();
        }

        if(entry == null)
        {
            Log.Warning(LogGroups.RunHistory, "Didn't add run " + runData.GetID() + " to run history because all the slots are starred.");
            return true; 
        }

        entry.SetRun(runData);
        StartSaving();

        return true;
    }

    public RunAggregateDatas GetGameRunsLocal(int page, int numPerPage, HadesNetworkCaller.SortFieldName sortFieldName, HadesNetworkCaller.SortDirection sortDirection)
    {
        List<RunEntry> entriesToSort = new List<RunEntry>(_runEntries);
        // Sorting a copy keeps the stored order intact. saveDate is compared as text, so the order
        // follows the string format, and any other sort field compares as equal.
        entriesToSort.Sort((RunEntry entryA, RunEntry entryB) =>
        {
            int compare = 0;
            if (sortFieldName == HadesNetworkCaller.SortFieldName.SaveDate)
            {
                compare = entryA.saveDate.CompareTo(entryB.saveDate);
            }
            else if (sortFieldName == HadesNetworkCaller.SortFieldName.Score)
            {
                compare = entryA.score.CompareTo(entryB.score);
            }

            if (sortDirection == HadesNetworkCaller.SortDirection.Desc)
            {
                compare *= -1;
            }

            return compare;
        });

        List<string> runDataJsons = new List<string>();
        List<RunAggregateData> runDatas = new List<RunAggregateData>();
        // Pages are 1-based: page 3 with 10 per page starts at index 20, and a page past the end
        // comes back empty.
        int startIndex = (page - 1) * numPerPage;
        for (int i = startIndex; i < entriesToSort.Count && runDatas.Count < numPerPage; ++i)
        {
            runDataJsons.Add(entriesToSort[i].runDataJson);
            runDatas.Add(entriesToSort[i].GetRun());
        }

        // This is ceiling division. 25 entries at 10 per page give 2 + min(5, 1) = 3 pages, 20
        // entries give 2, and no entries give 0.
        int totalPageCount = (entriesToSort.Count / numPerPage) + Math.Min(entriesToSort.Count % numPerPage, 1);
        RunAggregateDatas result = new RunAggregateDatas(runDataJsons.ToArray(), totalPageCount, page);
        result.SetRuns(runDatas.ToArray());
        return result;
    }

    public RunAggregateData GetFullRunLocal(string runId)
    {
        return FindRun(runId)?.GetRun();
    }

    RunEntry FindRun(string runId)
    {
        foreach(RunEntry entry in _runEntries) 
        {
            // Null entries are skipped, and the first entry with the ID wins.
            if(entry?.runId == runId)
            {
                return entry;
            }
        }

        return null;
    }

    RunEntry CreateOrRecycleEntry()
    {
        if(_runEntries.Count < _maxNumEntries)
        {
            var entry = new RunEntry();
            _runEntries.Add(entry);
            return entry;
        }

        // Folds the unstarred entries down to the one with the smallest saveDate string, and on a
        // tie the later entry wins. If every entry is starred the result is null.
        RunEntry runRemoved = _runEntries
            .Where(r => !r.starred)
            .Aggregate<RunEntry, RunEntry>(null, (RunEntry runOldest, RunEntry runNext) =>
            {
                return (runOldest != null) && (runOldest.saveDate.CompareTo(runNext.saveDate) < 0) ? runOldest : runNext;
            });

        return runRemoved;
    }

    void StartSaving()
    {
        if (!HasData())
        {
            return;
        }

        Log.Assert(AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay(), LogGroups.Save, "StartSaving: No player is signed in");

        // The JSON is captured now, so edits made before the queued task runs aren't part of this
        // write.
        string dataAsJson = JsonUtility.ToJson(this);
        LoadingScreen.AddTask(new SaveDataFileTask(
            async loadingTask => await SaveAsync(loadingTask, dataAsJson),
            LoadingScreen.DisplayStyle.Background,
            "RunHistoryJson",
            AppManager.PlatformServices.GetPlayerUniquePlatformID(),
	        true,
            0,
            (ex) =>
            {
                SaveManager.LogFileIOError(ex,
                    "SaveManager_SaveErrorText",
                    GetSaveFilePath(),
                    true);
            }),
            true);
    }

    async Task SaveAsync(SaveDataFileTaskBase loadingTask, string dataAsJson)
    {
        // The write is skipped when the task reports that the user is no longer valid.
        if (!loadingTask.IsValidUser(true))
        {
            return;
        }

        await SaveDataIO.WriteAllTextWithBackup(GetSaveFilePath(), dataAsJson);
    }

    /// <summary>
    /// Neither migration nor backup does anything for this store.
    /// </summary>
    public void StartMigration(RunHistoryManager runHistoryManager) { }

    public bool IsStarred(string runId)
    {
        return FindRun(runId)?.starred ?? false;
    }

    public void SetStarred(string runId, bool starred)
    {
        RunEntry entry = FindRun(runId);
        // Saves only when the flag actually changes, and unknown IDs are ignored.
        if(entry != null && entry.starred != starred)
        {
            entry.starred = starred;
            StartSaving();
        }
    }

    public void Backup() { }
}
