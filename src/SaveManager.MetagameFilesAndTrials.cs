/*
 * Loads and saves the metagame save file and handles smaller run, trial and unlock bookkeeping for
 * the save manager. Loading reads the main file, keeps rotating numbered archives and a
 * largest-size copy, and on failure falls back to the ".backup" copy and then the newest archive.
 * It then rebuilds the share-run saves, sets hasLoadedMetagame and dispatches the loaded signal;
 * saving refuses to run until that flag is set. Saves turn the metagame into JSON right away and
 * write it later in a background loading-screen task. Run time is measured with an accumulator
 * minus recorded sleep time, and played cards and deaths feed tracked values that drive unlock
 * checks.
 */
#define LANSALIX_LOGGING_ENABLED

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using static LansaLix.Platform;
using UnityEngine;
using UnityEngine.SceneManagement;
using LogType = LansaLix.Logging.LogType;

/// <summary>
/// Responsible for managing <see cref="SaveData"/>
///
/// <p><b>Data Model Overview</b></p>
/// <p>
/// The save manager manages data across the whole game. It works with the data loaded into <see cref="AllGameData"/>
/// and with <see cref="AllGameManagers"/>, which contains the singleton managers that process that data.
/// </p>
/// </summary>
public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient
{
    /// <summary>Loads the metagame save, creating backups when it loads and falling back to backups when it doesn't.</summary>
    private async Task LoadMetagameAsync(SaveDataFileTaskBase loadingTask, string fileName)
    {
        // When the task's user check fails, loading stops here, so hasLoadedMetagame stays unset
        // and the loaded signal is not dispatched.
        if (!loadingTask.IsValidUser())
        {
            return;
        }

        // The save directory is created before the path is built and read.
        await CreateGameSaveDirectoryAsync();
        string loadPath = GetMetagameSavePath(fileName);
        // allowErrors is true only when the platform has no backup-file support, because then this
        // read is the only attempt; it picks LogType.Error over Assert and allows feedback to be
        // sent after an exception.
        bool success = await LoadMetagameFromPath(loadPath, !platformServices.SupportsFeature(PlatformFeature.BackupFiles));

        if (platformServices.SupportsFeature(PlatformFeature.BackupFiles))
        {
            // Archives are made only from a file that has just loaded without error, so an
            // unreadable main file never replaces a good archive.
            if (success)
            {
                // creating metagame backups when metagame load is successful
                if (LoadMetagameAsync_ShouldSaveBackup(loadPath))
                {
                    // The rotation below works from the oldest archive to the newest; with an
                    // archive count of 3 it deletes ".3", moves ".2" to ".3" and ".1" to ".2",
                    // then copies the main file to ".1".
                    Log.Info(LogGroups.Engine, "LoadMetagameAsync: Saving metagame backup");

                    // Deleting the oldest archive first leaves room for the moves below.
                    try
                    {
                        // will throw if there are no archives yet, if that's the case we can safely ignore the exception
                        await SaveDataIO.FileDelete(loadPath + $".{SaveManager.MetagameArchiveCount}");
                    }
                    catch
                    {
                        // ignored
                    }

                    // shift the existing archives up by one
                    for (int i = SaveManager.MetagameArchiveCount; i > 1; i--)
                    {
                        // A move fails when the lower-numbered archive does not exist yet; that
                        // failure is ignored, so an incomplete chain of archives still rotates.
                        try
                        {
                            // will throw if there are no archives yet, we can safely ignore the exception
                            await SaveDataIO.FileMove(loadPath + $".{i - 1}", loadPath + $".{i}");
                        }
                        catch
                        {
                            // ignored
                        }
                    }

                    // finally copy over the actual metagame path
                    await SaveDataIO.FileCopy(loadPath, loadPath + ".1", true);
                }

                // The ".max" copy holds the largest metagame file seen so far, kept apart from the
                // time-based archives.
                string loadMaxPath = loadPath + ".max";

                // This check only returns true in editor or Steam builds, so other builds never
                // write a ".max" copy.
                if (LoadMetagameAsync_ShouldSaveMaxSizeBackup(loadPath, loadMaxPath))
                {
                    Log.Info(LogGroups.Engine, "LoadMetagameAsync: Saving metagame max size backup");
                    await SaveDataIO.FileCopy(loadPath, loadMaxPath, true);
                }
            }
            else
            {
                // attempt to load metagame backup
                Log.Info(LogGroups.Save, "Failed to load metagame: " + fileName + ".  Attempting to load backup.");
                // The fallback order is the ".backup" copy first, then ".1", the newest rotating
                // archive.
                string backupPath = loadPath + ".backup";
                // allowErrors is false here, so a failed ".backup" read is logged as an Assert and
                // sends no feedback, because one more fallback remains.
                success = await LoadMetagameFromPath(backupPath, false);

                if (success)
                {
                    Log.Info(LogGroups.Save, "Succeeded in loading backup metagame.");
                }
                else
                {
                    Log.Info(LogGroups.Save, "Failed to load backup metagame. Attempting to load backup of backup.");
                    // ".1" is the last fallback, so its failures are reported with allowErrors set
                    // to true.
                    backupPath = loadPath + ".1";
                    success = await LoadMetagameFromPath(backupPath, true);

                    if (success)
                    {
                        Log.Info(LogGroups.Save, "Succeeded in loading backup of backup metagame.");
                    }
                    else
                    {
                        // Even when every attempt fails, execution goes on below: the sharecode
                        // saves are rebuilt and the loaded flag and signal are still set.
                        Log.Info(LogGroups.Save, "Failed to load backup of backup metagame.");
                    }
                }
            }
        }

        SetMetagameForPaxDemo();

        // The sharecode saves are rebuilt from scratch from the recent-sharecode list of whichever
        // metagame is now loaded.
        sharecodeSaves.Clear();

        // The list is walked from its last entry to its first, so the last recent code is added
        // and starts loading first. After a save version change the list was cleared, so nothing
        // loads.
        for (int i = metagameSaveData.GetRecentSharecodes().Count - 1; i >= 0; --i)
        {
            string recentCode = metagameSaveData.GetRecentSharecodes()[i];
            // Each recent code gets its own run save entry before its load or reset is started.
            sharecodeSaves.Add(new SaveRunTypeData(GetShareRunFilename(recentCode)));
            StartLoadOrReset(RunType.Share, recentCode);
        }

        // The flag is set before the signal is dispatched, so listeners that call
        // StartSavingMetagame are not turned away.
        hasLoadedMetagame = true;
        metagameSaveDataLoadedSignal.Dispatch();
    }

    /// <summary>
    /// <p>Returns true if a rotating backup of the metagame save should be made.</p>
    /// Outside of the editor and Steam a backup is always made. Otherwise a backup is made
    /// when there is none yet or when more than an hour passed since the last one was written.
    /// </summary>
    private bool LoadMetagameAsync_ShouldSaveBackup(string metagameFilePath)
    {
        // file timestamps are only checked in editor or Steam builds, elsewhere always back up
        if (!CoreUtil.IsSteamBuild() && !CoreUtil.IsEditor())
        {
            // Outside editor and Steam builds the timestamp check is skipped, so the archives
            // rotate on every successful load.
            return true;
        }

        // These FileInfo checks read the file system directly and do not go through SaveDataIO.
        FileInfo metagameFile = new FileInfo(metagameFilePath);
        FileInfo backupFile = new FileInfo(metagameFilePath + ".1");

        // Without a main file there is nothing to copy into the archives.
        if (!metagameFile.Exists)
        {
            // no need to save an additional backup copy
            return false;
        }

        // From here on both files exist. The backup is made when the main file's write time is
        // more than one hour after ".1"'s: 14:00 against 12:30 gives 1.5 hours and true, 14:00
        // against 13:30 gives 0.5 and false.
        if (!backupFile.Exists)
        {
            // no backup file yet? save one!
            return true;
        }

        (DateTime metaTime, DateTime backupTime) = (metagameFile.LastWriteTime, backupFile.LastWriteTime);

        // back up if more than an hour passed since the last backup
        return (metaTime - backupTime).TotalHours > 1;
    }

    /// <summary>
    /// Returns true if a max size backup of the metagame save should be made.
    /// <p>Backup happens if the max size backup doesn't exist
    /// or is smaller than the saved metagame.</p>
    /// </summary>
    private bool LoadMetagameAsync_ShouldSaveMaxSizeBackup(string metagameFilePath, string backupMaxSizeFilePath)
    {
        // file sizes are only checked in editor or Steam builds
        if (!CoreUtil.IsSteamBuild() && !CoreUtil.IsEditor())
        {
            // In other builds no ".max" copy is made at all, which differs from the time-based
            // check, where those builds always back up.
            return false;
        }

        FileInfo metagameFile = new FileInfo(metagameFilePath);
        FileInfo maxSizeFile = new FileInfo(backupMaxSizeFilePath);

        if (!metagameFile.Exists)
        {
            // no need to save an additional backup copy
            return false;
        }

        // When the ".max" copy is missing, the next copy creates the first one.
        if (!maxSizeFile.Exists)
        {
            // no .max file yet? save one!
            return true;
        }

        // The copy happens only when the main file is strictly larger: 120 KB against 100 KB
        // copies, and equal sizes do not.
        return metagameFile.Length > maxSizeFile.Length;
    }

    /// <summary>This method sets the metagame state based off of the data that gets read from a file at a specific path.</summary>
    private async Task<bool> LoadMetagameFromPath(string saveFilePath, bool allowErrors)
    {
        // Every failure in this method is logged with this level, so the caller decides through
        // allowErrors how loudly a failed read is reported.
        LogType errorLogType = allowErrors ? LogType.Error : LogType.Assert;

        try
        {
            // A missing file skips the whole block and returns false with nothing logged.
            if (await SaveDataIO.FileExists(saveFilePath))
            {
                string json = await SaveDataIO.ReadAllText(saveFilePath);

                // An empty or whitespace-only file counts as a failed load, not as a fresh save.
                if (string.IsNullOrWhiteSpace(json))
                {
                    Log.LogAType(errorLogType, LogGroups.Save, "LoadMetagameFromPath: Failed to load " + saveFilePath + " because the file is empty");
                    return false;
                }

                // The JSON goes into a new object, so a file that fails the checks below never
                // changes the live metagameSaveData.
                MetagameSaveData tmpSaveData = new MetagameSaveData();
                JsonUtility.FromJsonOverwrite(json, tmpSaveData);

                // A saveVersion of 0 means the JSON did not set that field, so the file is
                // rejected as empty or invalid.
                if (tmpSaveData.saveVersion == 0)
                {
                    Log.LogAType(errorLogType, LogGroups.Save, "LoadMetagameFromPath: Failed to load metagameSave from " + saveFilePath + " - JSON was empty or invalid.");
                    return false;
                }

                // The live metagame is replaced only after the file passed the empty and version
                // checks.
                metagameSaveData = tmpSaveData;

                // When the file comes from another save version, its recent sharecodes are
                // dropped, so no share runs from that version are loaded.
                if (metagameSaveData.saveVersion != SaveVersion)
                {
                    metagameSaveData.GetRecentSharecodes().Clear();

                    // If the stored max ascension level is below 1, it is raised once through
                    // IncreaseMaxAscensionLevel.
                    if (metagameSaveData.GetMaxAscensionLevel(false) < 1)
                    {
                        metagameSaveData.IncreaseMaxAscensionLevel();
                    }
                }

                // The current endless-run state is passed to the run-stat dedupe.
                metagameSaveData.DedupeRunStats(IsEndlessRun);

                metagameSaveData.CleanupUnlockedMasteryCriteria(allGameData);

                // The initial room cosmetic unlocks run first, and the equipped room cosmetics are
                // refreshed after them.
                metagameSaveData.UnlockInitialRoomCosmetics(this);
                RefreshEquippedRoomCosmetics();

                return true;
            }
        }
        catch (Exception ex)
        {
            // The inner try makes sure that a failure while copying the bad file is only logged
            // and never escapes; the original exception is logged after it either way.
            try
            {
                // A copy is made only if the file still exists; an earlier ".corrupted" copy is
                // overwritten.
                if (await SaveDataIO.FileExists(saveFilePath))
                {
                    // If the metagame fails to load make a copy of it so it can be inspected.
                    await SaveDataIO.FileCopy(saveFilePath, saveFilePath + ".corrupted", true);
                    Log.LogAType(errorLogType, LogGroups.Save, "LoadMetagameFromPath: Failed to load " + saveFilePath + " due to file system exception. Creating .corrupted file for devs.");
                    if (allowErrors)
                    {
                        // Feedback with the file attached is sent only when allowErrors is set, so
                        // a failed read that still has a fallback left sends none.
                        SendFeedback("FAILED METAGAME - the attached metagame failed to load.", saveFilePath);
                    }
                }
            }
            catch (Exception copyException)
            {
                LogFileIOError(copyException, saveErrorTextKey, "", allowErrors);
            }

            LogFileIOError(ex, saveErrorTextKey, "", allowErrors);
        }
        // Reached for a missing file and after any exception.
        return false;
    }

    #region Saving

    /// <summary>
    /// Starts asynchronous save of metagame save data.
    /// <p>If a metagame save is not yet loaded performs no operation.</p>
    /// </summary>
    public void StartSavingMetagame()
    {
        // With no metagame object the call returns without a warning; before the first load
        // finishes it returns with a warning.
        if (metagameSaveData == null)
        {
            return;
        }

        if (!hasLoadedMetagame)
        {
            Log.Warning(LogGroups.Save, "StartSavingMetagame: Skipping save because metagame hasn't been loaded yet");
            return;
        }

        // The assert only logs when no player is signed in; the save still goes ahead.
        Log.Assert(AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay(), LogGroups.Save, "StartSavingMetagame: No player is signed in");
        SaveMetagameImpl_();

        // HandleSaved runs as soon as the write task is queued, not after the file has been
        // written.
        metagameSaveData.HandleSaved();
    }

    private void SaveMetagameImpl_()
    {
        // The current version is stamped before serializing, so a later load does not take the
        // version-change path for this file.
        metagameSaveData.saveVersion = SaveManager.SaveVersion;
        // The JSON is taken now, so changes made to metagameSaveData after this call are not part
        // of this write.
        string dataAsJson = JsonUtility.ToJson(metagameSaveData);
        // The write runs as a background loading-screen task tied to the current player's platform
        // ID; its error callback logs the failure with the metagame path.
        LoadingScreen.AddTask(new SaveDataFileTask((SaveDataFileTaskBase loadingTask) =>
        {
            return SaveMetagameAsync(loadingTask, dataAsJson, MetagameSaveFileName);
        }, LoadingScreen.DisplayStyle.Background, "SaveMetagame", AppManager.PlatformServices.GetPlayerUniquePlatformID(), true, 2, (Exception ex) =>
        {
            LogFileIOError(ex, saveErrorTextKey, GetMetagameSavePath(MetagameSaveFileName));
        }, null), true);
    }

    private void AddFlushPendingQueuedWritesTask()
    {
        // Queues a background task that flushes SaveDataIO's pending queued writes.
        LoadingScreen.AddTask(new SaveDataFileTask((SaveDataFileTaskBase loadingTask) =>
        {
            return FlushPendingQueuedWritesAsync();
        }, LoadingScreen.DisplayStyle.Background, "FlushPendingQueuedWrites", AppManager.PlatformServices.GetPlayerUniquePlatformID(), true, 0, (Exception ex) =>
        {
            LogFileIOError(ex, saveErrorTextKey);
        }, null), true);
    }

    /// <summary>
    /// Exceptions from the flush are caught and logged here, so they do not reach the task's own
    /// error callback.
    /// </summary>
    private async Task FlushPendingQueuedWritesAsync()
    {
        try
        {
            await SaveDataIO.FlushWriteCache();
        }
        catch (Exception exception)
        {
            LogFileIOError(exception, saveErrorTextKey);
        }
    }

    /// <returns>Metagame save task</returns>
    public async Task SaveMetagameAsync(SaveDataFileTaskBase loadingTask, string dataAsJson, string fileName)
    {
        // When the task's user check fails, nothing is written.
        if (!loadingTask.IsValidUser())
        {
            return;
        }

        string saveFilePath = GetMetagameSavePath(fileName);

        // If no metagame object exists, nothing is written, even though JSON was passed in.
        if (metagameSaveData != null)
        {
            try
            {
                // A write failure is logged with the path and ends the method; the exception does
                // not reach the caller.
                await SaveDataIO.WriteAllTextWithBackup(saveFilePath, dataAsJson);
            }
            catch (Exception exception)
            {
                LogFileIOError(exception, saveErrorTextKey, saveFilePath);
                return;
            }
        }
    }
    #endregion
    public bool IsRunTimeAccumulating()
    {
        return runTimeAccumulator.IsRunning;
    }

    // <return>Returns Time Span of the last leg of run time accumulation</return>
    private TimeSpan UpdateRunTimeAccumulator(SaveData saveData = null)
    {
        TimeSpan timeSinceLastCall = TimeSpan.Zero;
        if (IsRunTimeAccumulating())
        {
            // The time for this leg is the elapsed time minus recorded sleep: 10 minutes elapsed
            // with 3 minutes of sleep gives 7 minutes.
            timeSinceLastCall = runTimeAccumulator.Elapsed - runTimeSleepTimeToSubstract;
            // Sleep time larger than the elapsed time would give a negative span, so it is clamped
            // to zero.
            if (timeSinceLastCall < TimeSpan.Zero)
            {
                timeSinceLastCall = TimeSpan.Zero;
            }

            // With no save data passed, the leg is still measured and the accumulator restarted,
            // so that time is returned but not added to any save.
            saveData?.UpdateRunTime(timeSinceLastCall);
            // Restarting also clears the sleep time, so each leg is counted only once.
            RestartRunTimeAccumulator();
        }

        return timeSinceLastCall;
    }

    /// <summary>Adds time that shouldn't be counted towards the run length, such as time spent asleep.</summary>
    public void SubtractSleepTime(TimeSpan timeToSubstract)
    {
        // Zero or negative amounts are ignored, so sleep time can only grow until the next restart
        // or reset.
        if (timeToSubstract > TimeSpan.Zero)
        {
            runTimeSleepTimeToSubstract += timeToSubstract;
        }
    }

    public void RestartRunTimeAccumulator()
    {
        // Restart starts counting again from zero; Reset below stops the accumulator, so
        // IsRunTimeAccumulating then returns false.
        runTimeAccumulator.Restart();
        runTimeSleepTimeToSubstract = TimeSpan.Zero;
    }

    public void ResetRunTimeAccumulator()
    {
        runTimeAccumulator.Reset();
        runTimeSleepTimeToSubstract = TimeSpan.Zero;
    }

    public TimeSpan GetRunTime()
    {
        // With no active save the run time is zero.
        return ActiveSaveData?.GetRunTime() ?? new TimeSpan();
    }

    private void LoadGeneratedGrantableRewards()
    {
        // Generated rewards are cleared first, so loading again does not register the same rewards
        // twice.
        allGameData.ClearGeneratedGrantableRewards();

        ActiveSaveData.GetGrantableCardRewards();
        ActiveSaveData.GetGrantableRelicRewards();
        ActiveSaveData.GetGrantableEnhancerRewards();

        // Each stored string is the JSON of one generated reward, turned back into an object of
        // the matching reward type.
        foreach (string data in ActiveSaveData.GetGrantableCardRewards())
        {
            InnerLoadGeneratedGrantableReward<CardRewardData>(data);
        }

        foreach (string data in ActiveSaveData.GetGrantableRelicRewards())
        {
            InnerLoadGeneratedGrantableReward<RelicRewardData>(data);
        }

        foreach (string data in ActiveSaveData.GetGrantableEnhancerRewards())
        {
            InnerLoadGeneratedGrantableReward<EnhancerRewardData>(data);
        }
    }

    private void LoadRegionMutatorRewards()
    {
        // Every distance of the run is checked; a distance whose battle rewards come back null is
        // skipped.
        for (int i = 0; i < GetRunLength(); i++)
        {
            List<GrantableRewardData>? grantableRewardDatas = GetRunData().GetDistanceData(i).GetBattleRewards(this, false, true);
            if (grantableRewardDatas == null)
            {
                continue;
            }

            foreach (GrantableRewardData rewardData in grantableRewardDatas)
            {
                // Only region mutator rewards are linked to relics; every other reward type is
                // skipped.
                RegionMutatorRewardData? regionMutatorReward = rewardData as RegionMutatorRewardData;
                if (regionMutatorReward == null)
                {
                    continue;
                }
                // Find the relic associated with the reward
                foreach (SaveData.PregeneratedRelicReward pregeneratedRelicReward in GetPregeneratedRelicRewards())
                {
                    // A pregenerated relic belongs to this reward when the reward giver IDs match
                    // and it has a relic ID.
                    if (pregeneratedRelicReward.id.rewardGiverID != regionMutatorReward.GetRewardGiverID()
                        || string.IsNullOrEmpty(pregeneratedRelicReward.relicDataID))
                    {
                        continue;
                    }
                    // Relics that are not MutatorData, or that cannot be found, are skipped. The
                    // loop does not stop at a match, so if several match, the last one's data
                    // stays set.
                    MutatorData relicData = allGameData.FindRelicData(pregeneratedRelicReward.relicDataID) as MutatorData;
                    if (relicData == null)
                    {
                        continue;
                    }
                    regionMutatorReward.SetData(relicData);
                }
            }
        }
    }

    private void InnerLoadGeneratedGrantableReward<T>(string reward) where T : GrantableRewardData, IGrantableDataFromFileLoadable
    {
        // The reward is created as a ScriptableObject, filled from JSON, then LoadFromFile
        // resolves its references against allGameData before it is registered.
        T data = ScriptableObject.CreateInstance<T>();
        JsonUtility.FromJsonOverwrite(reward, data);
        data.LoadFromFile(allGameData, this);

        allGameData.AddGeneratedGrantableReward(data);
    }

    public void SaveGeneratedGrantableReward<T>(T data) where T : GrantableRewardData, IGrantableDataFromFileLoadable
    {
        // The reward is stored in the active save for later loads and also registered in
        // allGameData for the current session.
        ActiveSaveData.SaveGeneratedGrantableReward<T>(data);
        allGameData.AddGeneratedGrantableReward(data);
    }

    public MapNodeBucket GetMapNodeBucket(string id)
    {
        return GetRunState().GetMapNodeBucket(id);
    }

    public void AddMapNodeBucket(string id, MapNodeBucket bucket)
    {
        GetRunState().AddMapNodeBucket(id, bucket);
    }

    public TrialData GetTrialData(bool onlyIfEnabled = true)
    {
        // By default trial data is returned only while the trial is enabled.
        return ActiveSaveData.GetTrialData(GetAllGameData(), onlyIfEnabled);
    }

    public bool GetTrialEnabled()
    {
        return ActiveSaveData.GetTrialEnabled();
    }

    public RelicData GetTrialSin()
    {
        // Returns null when the active save has no trial data.
        return ActiveSaveData.GetTrialData(GetAllGameData())?.Sin;
    }

    public GrantableRewardData GetTrialReward(List<GrantableRewardData> previousRewards)
    {
        // Returns null when there is no trial; otherwise the reward is chosen using the previous
        // rewards and the current trial info.
        return ActiveSaveData.GetTrialData(GetAllGameData())?.GetReward(previousRewards, this, ActiveSaveData.CurrentTrialInfo);
    }

    public void SetTrialEnabled(bool enabled)
    {
        ActiveSaveData.SetTrialEnabled(enabled);
    }

    public bool IsTitanTrialEnabled()
    {
        return ActiveSaveData.IsTitanTrialEnabled();
    }

    public void SetTitanTrialEnabled(bool enabled)
    {
        ActiveSaveData.SetTitanTrialEnabled(enabled);
    }

    public TrialInfo GetCurrentActiveTrialInfo()
    {
        return ActiveSaveData.CurrentTrialInfo;
    }

    public TrialData GetRandomTrialDataFromList(TrialDataList trialDataList, AllGameData allGameData)
    {
        return ActiveSaveData.GetRandomTrialDataFromList(trialDataList, allGameData);
    }

    public RelicData GetEndlessScalingSins()
    {
        // Outside endless runs there are no scaling sins, so null is returned.
        if (!IsEndlessRun)
        {
            return null;
        }

        return GetBalanceData().GetEndlessScalingSins();
    }

    public RunAggregateData CreateRunAggregateData()
    {
        // Returns null without an active save; otherwise the aggregate is filled from the active
        // run, the metagame and the balance data.
        if (ActiveSaveData != null)
        {
            RunAggregateData runAggregateData = new RunAggregateData();
            runAggregateData.ResetData(ActiveSaveData, metagameSaveData, allGameData.GetBalanceData());
            return runAggregateData;
        }

        return null;
    }

    /// <summary>
    /// Returns the <see cref="PreferencesManager"/> singleton.
    /// </summary>
    public PreferencesManager GetPreferencesManager()
    {
        return this.preferencesManager;
    }

    public bool GetCameraShakeEnabled()
    {
        return preferencesManager.CameraShakeEnabled;
    }

    /// <summary>
    /// Returns false when battle previews are disabled, either by undo mode or by a mutator.
    /// </summary>
    public bool GetBattlePreviewEnabled()
    {
        // Undo mode turns previews off whatever the mutators are.
        if (IsInUndoMode) return false;

        // Any single mutator with the disable-room-preview effect turns previews off.
        foreach (MutatorState mutator in GetMutators())
        {
            if (mutator.HasEffectOfType<RelicEffectDisableRoomPreview>())
            {
                return false;
            }
        }

        return true;
    }

    public bool IsUndoDisabledByMutator()
    {
        return GetMutatorDisablingUndo() != null;
    }

    public MutatorState? GetMutatorDisablingUndo()
    {
        // The first mutator with the disable-undo effect is returned, so IsUndoDisabledByMutator
        // is true whenever such a mutator exists.
        foreach (MutatorState mutator in GetMutators())
        {
            if (mutator.HasEffectOfType<RelicEffectDisableUndo>())
            {
                return mutator;
            }
        }

        return null;
    }
    public void SetWavesCleared(int turns, int total)
    {
        turnsLasted = turns;
        totalWaves = total;
    }

    /// <summary>
    /// Generates and saves the trial chosen for each of the regions.
    /// </summary>
    private void GenerateTrials()
    {
        // One trial is chosen for each region index of the run.
        for (int region = 0; region < GetRunState().GetRunLength(); region++)
        {
            TrialDataList trialDataList = GetScenarioData(region).GetTrialDataList();
            TrialData trialData = GetRandomTrialDataFromList(trialDataList, GetAllGameData());

            // A region with no trial still gets an entry, with an empty ID and reward index 0.
            if (trialData == null)
            {
                SetupTrial(string.Empty, region, 0);
            }
            else
            {
                // pick a random reward from the trial's reward list
                int index = RandomManager.Range(0, trialData.RewardList.Count, RngId.Trials);
                // The reward index is drawn from the Trials RNG stream over the trial's reward
                // list.
                SetupTrial(trialData.GetID(), region, index);
            }
        }
    }

    public void SetupTrial(string trialId, int distance, int rewardIndex)
    {
        ActiveSaveData.SetupTrial(trialId, distance, rewardIndex);
    }

    /// <summary>
    /// Generates and saves the boss chosen for each scenario.
    /// <br/>
    /// FTUE class runs and class runs within the non-random boss limit will always get the "next" boss for the run.
    /// Otherwise a random boss is chosen instead
    /// </summary>
    private void GenerateBosses()
    {
        // The count of started runs decides whether the bosses follow the fixed order.
        int numStartedRuns = GetTrackedValue(MetagameSaveData.TrackedValue.StartedRuns);
        // When the balance limit is 3, any count of started runs up to 3 still gets the fixed
        // order.
        bool isUnlimitedFTUERun = numStartedRuns <= GetBalanceData().NumRunsNonRandomBoss();
        // Only class runs use the fixed order; other run types always get a random boss.
        bool isFTUEOrTutorialClassRun = GetRunType() == RunType.Class && (IsFtueRun || isUnlimitedFTUERun);

        // can ALWAYS get the next boss in the list for FTUE/tutorial runs or runs with FTUE boss limits
        for (int i = 0; i < GetRunState().GetRunLength(); i++)
        {
            ScenarioData scenarioData = GetScenarioData(i);
            if (isFTUEOrTutorialClassRun)
            {
                // A non-FTUE run uses the started-run count minus one, so the third started run
                // takes index 2; FTUE runs always take index 0, and Max keeps the index from going
                // below 0.
                int index = Mathf.Max(!IsFtueRun ? numStartedRuns - 1 : 0, 0);
                CharacterData boss = scenarioData.GetBossAtIndex(index);
                // The boss may be null, in which case a null ID is stored for this distance.
                ActiveSaveData.AddGeneratedBoss(boss?.GetID(), i);
            }
            else
            {
                CharacterData boss = scenarioData.GenerateRandomBoss();
                ActiveSaveData.AddGeneratedBoss(boss?.GetID(), i);
            }
        }
    }

    public CharacterData GetGeneratedBoss()
    {
        if (ActiveSaveData == null)
        {
            return null;
        }

        // The boss is looked up by the current distance, then matched by ID with a linear search
        // over all character data.
        string bossId = ActiveSaveData.GetGeneratedBossId(GetCurrentDistance());
        if (string.IsNullOrEmpty(bossId))
        {
            return null;
        }

        foreach (CharacterData characterData in allGameData.GetAllCharacterData())
        {
            if (characterData.GetID() == bossId)
            {
                return characterData;
            }
        }

        return null;
    }

    public CharacterData GetCurrentScenarioBossCharacter()
    {
        var scenarioData = GetCurrentScenarioData();
        if (scenarioData == null)
        {
            return null;
        }

        // Order of precedence: the generated boss, then the outer train boss, then the first
        // character of the first true final boss.
        CharacterData character = GetGeneratedBoss();
        if (character != null)
        {
            // bail out if we have a generated boss
            return character;
        }
        
        character = scenarioData.GetOuterTrainBoss(GetSpecialCharacterEnabled(SpecialCharacterType.HarderOuterTrainBossCharacter));
        if (character != null)
        {
            return character;
        }

        SpawnPatternData spawnPattern = scenarioData.GetSpawnPattern();
        List<SpawnPatternData.TrueFinalBoss> bosses = spawnPattern.GetTrueFinalBosses();
        // The count checks make sure an empty boss list or empty character list returns null
        // instead of throwing.
        if (spawnPattern.GetBossType() == SpawnPatternData.BossType.TrueFinalBoss && bosses.Count > 0 && bosses[0].characters.Count > 0)
        {
            return bosses[0].characters[0];
        }
        return null;
    }

    public CardUI.MasteryType GetMastery(CardState card)
    {
        return metagameSaveData.GetMastery(this, card);
    }

    public CardUI.MasteryType GetMastery(CardData card)
    {
        return metagameSaveData.GetMastery(card);
    }

    public bool HasUnlockedMasteryFrameType(MasteryFrameType masteryType)
    {
        return metagameSaveData.HasUnlockedMasteryFrameType(masteryType);
    }

    public void UnlockMasteryFrameType(MasteryFrameType masteryType)
    {
        metagameSaveData.UnlockMasteryFrameType(masteryType);
    }

    public MasteryFrameType GetActiveMasteryFrameType()
    {
        return metagameSaveData.GetActiveMasteryFrameType();
    }

    public void SetActiveMasteryFrameType(MasteryFrameType masteryType)
    {
        metagameSaveData.SetActiveMasteryFrameType(masteryType);
    }

    public float GetClassCardWinPercentage(ClassData classData)
    {
        return GetClassCardWinPercentage(classData.GetID());
    }

    public float GetClassCardWinPercentage(string classId)
    {
        return metagameSaveData.GetClassCardWinPercentage(classId, GetAllGameData().GetAllCardData());
    }

    public MetagameSaveData.CardCollectionData GetClassCardCollectionData(string classId, DLC? dlcFilter = null)
    {
        return metagameSaveData.GetClassCardCollectionData(classId, GetAllGameData().GetAllCardData(), dlcFilter);
    }

    private void CheckPlayedCard(CardState cardState, int roomIndex, CharacterState selfTarget, SpawnPoint dropLocation, bool fromPlayedCard, CharacterState characterThatActivatedAbility, RoomState roomThatActivatedAbility, CombatManager.ApplyPreEffectsVfxAction onPreEffectsFiredVfx, CombatManager.ApplyPreEffectsAction onPreEffectsFired, CombatManager.ApplyEffectsAction onEffectsFired)
    {
        // Only the card is used; the other arguments are ignored.
        CheckPlayedCard(cardState);
    }

    /// <summary>
    /// Updates the tracked values and run stats used for unlocks after a card is played,
    /// then checks for new unlocks.
    /// </summary>
    private void CheckPlayedCard(CardState cardState)
    {
        // Ability activations return early, so they change no tracked values and trigger no unlock
        // check.
        if (cardState.IsAnyAbility())
        {
            return; // abilities cannot lead to unlocks, only real played cards
        }

        // Check for Unlock attempts
        if (cardState.IsSpawnerCard())
        {
            IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.PlayUnits);
            if (cardState.GetSpawnCharacterData() != null)
            {
                // The first subtype that is an imp, demon or dragon decides what is counted and
                // ends the loop, so a unit is counted at most once.
                foreach (SubtypeData subtype in cardState.GetSpawnCharacterData().GetSubtypes())
                {
                    if (subtype.IsImp)
                    {
                        IncrementRunStat(RunStat.StatType.ImpsPlayed);
                        break;
                    }
                    else if (subtype.IsDemon || subtype.IsDragon)
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.PlayDragonOrDemonUnits);
                        break;
                    }
                }
            }
        }
        else if (cardState.GetCardType() == CardType.Equipment)
        {
            // One equipment play increments two tracked values.
            IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.EquipmentUsed);
            IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulEquipmentPlayed);
        }
        else if (cardState.GetCardType() == CardType.Spell)
        {
            IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.PlaySpells);
            IncrementRunStat(RunStat.StatType.SpellsPlayed);

            // Check Unlock when player plays 5 spells in their turn (after crew unlocked)
            if (combatManager.GetCombatPhase() == CombatManager.Phase.MonsterTurn)
            {
                // The counter only grows during the MonsterTurn phase and is reset by every combat
                // phase signal.
                ++numSpellsCastThisTurn;
                // The check is for exactly five, so the fifth spell of a turn counts once and
                // later spells in that turn do not.
                if (numSpellsCastThisTurn == 5)
                {
                    // This value only counts once the crew feature is unlocked.
                    IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.PlayFiveSpellsInTurnAfterCrewUnlocked, 1, true);
                }
            }
        }

        // The starter-card check applies to every non-ability card, whatever its type.
        CardPool starterCardsPool = GetBalanceData().GetStarterCardsPool();
        if (starterCardsPool != null && starterCardsPool.Contains(cardState.GetCardDataID()))
        {
            IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulStarterCardsPlayed);
        }

        // Unlocks are checked after all of the card's tracked values have been updated.
        CheckForNewUnlocks();
    }

    /// <summary>
    /// Updates the tracked values used for unlocks when a character dies, then checks for new unlocks.
    /// </summary>
    private void CheckRemovedCharacter(CharacterState characterState)
    {
        // Characters removed in preview mode change no tracked values.
        if (PreviewMode)
        {
            return;
        }

        // A dead character on the Heroes team increments the kill values and, if it is the true
        // final boss, the defeat value as well.
        if (characterState.IsDead && characterState.GetTeamType() == Team.Type.Heroes)
        {
            IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.KillEnemies);
            IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulEnemyUnitsKilled);
            if (characterState.IsTrueFinalBoss())
            {
                IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.DefeatedTrueFinalBoss);
            }

            CheckForNewUnlocks();
        }

        // A dead character on the Monsters team increments SoulFriendlyUnitsKilled.
        if (characterState.IsDead && characterState.GetTeamType() == Team.Type.Monsters)
        {
            IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulFriendlyUnitsKilled);
            CheckForNewUnlocks();
        }
    }

    private void HandleCombatPhaseSignal(CombatManager.Phase phase)
    {
        // The spell counter is reset on every phase change, not only on MonsterTurn.
        numSpellsCastThisTurn = 0;
        if (phase == CombatManager.Phase.MonsterTurn)
        {
            // The per-turn undo count is reset when MonsterTurn begins, and the signal tells
            // listeners that the count changed.
            ActiveSaveData?.GetReplayData().SetUndosUsedThisTurn(0);
            undoCountSignal.Dispatch();
        }
    }

    private void HandleGameSequenceChanged(SaveData.GameSequence previousGameSequence)
    {
        // Restarts are reset only when the sequence moves into InBattle from another sequence, not
        // on repeated InBattle changes.
        if (previousGameSequence != SaveData.GameSequence.InBattle
            && GetGameSequence() == SaveData.GameSequence.InBattle)
        {
            ActiveSaveData?.GetReplayData().SetRestartsUsedThisBattle(0);
        }
    }

    #region AlwaysIncrementOnTrackedValueChange

    /// <summary>
    /// Increments a tracked value of the metagame save used for unlocks.
    /// Nothing is tracked in preview or undo mode, and when <paramref name="afterCrewUnlocked"/> is set
    /// nothing is tracked until the crew feature is unlocked.
    /// </summary>
    public void IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue trackedValue, int amount = 1, bool afterCrewUnlocked = false)
    {
        // Preview and undo mode never change tracked values.
        if (PreviewMode
            || IsInUndoMode)
        {
            return;
        }

        if (afterCrewUnlocked)
        {
            // With afterCrewUnlocked set, nothing is counted until the crew feature is unlocked.
            if (!metagameSaveData.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
            {
                return;
            }
        }

        // The run type and FTUE flag are passed along with the value and amount.
        metagameSaveData.IncrementTrackedValue(GetRunType(), IsFtueRun, trackedValue, amount);
    }

    public void IncrementTrackedValueDebuffsApplied(int amount, string statusEffectId)
    {
        StatusEffectData statusEffectData = allGameManagers.GetStatusEffectManager().GetStatusEffectDataById(statusEffectId);
        // Only status effects shown in the Negative display category count as debuffs; unknown IDs
        // are ignored.
        if (statusEffectData != null && statusEffectData.GetDisplayCategory() == StatusEffectData.DisplayCategory.Negative)
        {
            IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.DebuffsApplied);
        }
    }

    public void IncrementTrackedValueBuffsApplied(int amount, string statusEffectId)
    {
        StatusEffectData statusEffectData = allGameManagers.GetStatusEffectManager().GetStatusEffectDataById(statusEffectId);
        // Only effects in the Positive display category count, and each one triggers an unlock
        // check right away.
        if (statusEffectData != null && statusEffectData.GetDisplayCategory() == StatusEffectData.DisplayCategory.Positive)
        {
            IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulBuffsApplied);
            CheckForNewUnlocks();
        }
    }

    #endregion
}
