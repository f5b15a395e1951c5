/*
 * Loads, resets and writes the per-run save files for the signed-in user, and rebuilds in-memory
 * run state from a loaded save. Most file work is wrapped in LoadingScreen tasks, which carry the
 * platform user ID, and the async bodies stop early when `IsValidUser()` fails. Loading sets the
 * shared `activeRunType` and `activeSharecode` first, then reads the save through the `Active*`
 * properties. It upgrades and sanitizes the save, replaces `mutableRules`, and runs the
 * `Load*FromFile` helpers that resolve saved IDs against `allGameData`. Writing either serializes
 * the whole `SaveData` or splices replay data into the last JSON written, and the run-time-only
 * path re-reads the file from disk before rewriting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LansaLix;
using LansaLix.Logging;
using static LansaLix.Platform;
using LansaLix.Loading;
using UnityEngine;
using LogType = LansaLix.Logging.LogType;

public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient {
    /// <summary>
    /// Queues the metagame load and a load-or-reset for the Class, Daily, MalickaChallenge and
    /// RegionRun slots, each with an empty sharecode, before queueing the step that marks the user
    /// as loaded.
    /// </summary>
    public void InitUser() {
        UserState = SaveManagerUserState.UserLoading;

        // Cleared before the metagame load is queued, so the flag is false until that load runs
        // again.
        hasLoadedMetagame = false;
        StartLoadingMetagame();
        StartLoadOrReset(RunType.Class, "");
        StartLoadOrReset(RunType.Daily, "");
        StartLoadOrReset(RunType.MalickaChallenge, "");
        StartLoadOrReset(RunType.RegionRun, "");

        // The inner task is only added once the outer one runs, which is after all the load tasks
        // above were added.
        LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.Spinner, () => {
            LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.Spinner, () => {
                UserState = SaveManagerUserState.UserLoaded;
                // Each `LoadAsync` leaves `activeRunType` pointing at the slot it loaded last, so
                // it is reset to None once the user is loaded.
                activeRunType = RunType.None;
                enabledDlcChangedSignal.Dispatch();
            }));
        }));
    }

    /// <summary>
    /// Returns to the no-user state: the metagame data is replaced with freshly initialized data,
    /// the single-player, daily, Malicka and sharecode slots drop their save data, and the active
    /// run selection and rules are reset.
    /// </summary>
    void ClearUser() {
        UserState = SaveManagerUserState.NoUser;

        hasLoadedMetagame = false;
        metagameSaveData = new MetagameSaveData();
        metagameSaveData.Init(this);
        singlePlayerSave.SetSaveData(null);
        dailyChallengeSave.SetSaveData(null);
        malickaChallengeSave.SetSaveData(null);
        foreach (SaveRunTypeData sharecodeSave in sharecodeSaves) {
            sharecodeSave.SetSaveData(null);
        }
        activeRunType = RunType.None;
        activeSharecode = string.Empty;
        mutableRules = new MutableRules();
    }

    /// <summary>
    /// Any exception from creating the directory is logged through `LogFileIOError` and not
    /// rethrown.
    /// </summary>
    async Task CreateGameSaveDirectoryAsync() {
        try {
            await SaveDataIO.DirectoryCreate(SaveDir.GetGameSaveDirectory());
        } catch (Exception ex) {
            LogFileIOError(ex, saveErrorTextKey, SaveDir.GetGameSaveDirectory());
        }
    }

    /// <summary>
    /// Returns null when the file is missing, when its text is empty, when its version differs from
    /// `SaveVersion` and `allowUpgrading` is false, or when reading or parsing throws; exceptions
    /// are logged, not rethrown.
    /// </summary>
    async Task<SaveData> LoadSaveFileAsync(string saveFilePath, bool allowUpgrading = false) {
        try {
            if (await SaveDataIO.FileExists(saveFilePath)) {
                Log.Info(LogGroups.Save, "Loading save game from " + saveFilePath);
                string dataAsJson = await SaveDataIO.ReadAllText(saveFilePath);

                if (string.IsNullOrEmpty(dataAsJson)) {
                    Log.Info(LogGroups.Save, "Cannot load save file for " + saveFilePath + ". It is empty and will be deleted.");
                } else {
                    SaveData saveData = new SaveData();
                    // Fills a fresh `SaveData`, so fields missing from the JSON keep the values
                    // set by its constructor.
                    JsonUtility.FromJsonOverwrite(dataAsJson, saveData);

                    // With `allowUpgrading` true, a save of any version is returned, and the
                    // caller is expected to upgrade it.
                    if (saveData.GetVersion() == SaveVersion || allowUpgrading) {
                        return saveData;
                    } else {
                        Log.Error(LogGroups.Save, $"Cannot load older save file at version {saveData.GetVersion()}.");
                    }
                }
            }
        } catch (Exception ex) {
            LogFileIOError(ex, saveErrorTextKey, saveFilePath);
        }

        return null;
    }

    public void SetActiveRunType(RunType runType) {
        activeRunType = runType;
    }

    public void SetActiveSharecode(string sharecode) {
        activeSharecode = sharecode;
    }

    public void SetDailyChallengeStartDate(DateTime startDate) {
        ActiveSaveData.SetDailyChallengeStartDate(startDate);
    }

    /// <summary>
    /// The assert only logs; the load is queued whether or not a player is signed in.
    /// </summary>
    void StartLoadOrReset(RunType runType, string sharecode) {
        Log.Assert(AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay(), LogGroups.Save, "StartLoadOrReset: No player is signed in");

        LoadingScreen.AddTask(new SaveDataFileTask(
            loadingTask => LoadOrResetAsync(loadingTask, runType, sharecode),
            LoadingScreen.DisplayStyle.Spinner,
            debugName: $"LoadOrReset-{runType}-{sharecode}",
            userId: AppManager.PlatformServices.GetPlayerUniquePlatformID(),
            flushable: false,
            errorHandler: ex => {
                // The error path is rebuilt from the run type and sharecode, because the active
                // selection may have changed by the time the task fails.
                LogFileIOError(ex, saveErrorTextKey, GetGameSavePath(RunTypeUtil.GetFileName(runType, sharecode)));
            }));
    }

    /// <summary>
    /// A failed load normally ends in `ResetSave` for that slot, so each slot has save data after
    /// sign-in; a successful load keeps the file.
    /// </summary>
    async Task LoadOrResetAsync(SaveDataFileTaskBase loadingTask, RunType runType, string sharecode) {
        bool loaded = await LoadAsync(loadingTask, runType, sharecode);
        if (!loaded) {
            // For a Share run with no file on disk, it returns without resetting, so no new share
            // save is created.
            if (runType == RunType.Share) {
                string path = GetGameSavePath(GetShareRunFilename(sharecode));
                if (!await SaveDataIO.FileExists(path)) {
                    // No share replay to load, so no need to do a reset
                    // We don't want to create a new replay for the share from the main menu
                    return;
                }
            }
            ResetSave(runType, sharecode, false, false);
        }

        // In a PAX demo build the slot is reset even after a successful load.
        if (CoreUtil.IsPaxDemoBuild()) {
            ResetSave(runType, sharecode, false, false);
        }
    }

    /// <summary>
    /// Like `StartLoadOrReset` but shown full screen, with no reset on failure, and the bool from
    /// `LoadAsync` goes to `doneCallback`.
    /// </summary>
    public void StartLoad(RunType runType, string sharecode = "", Action<bool> doneCallback = null) {
        Log.Assert(AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay(), LogGroups.Save, "StartLoad: No player is signed in");

        LoadingScreen.AddTask(new SaveDataFileReturnValueTask<bool>(
            loadingTask => LoadAsync(loadingTask, runType, sharecode),
            LoadingScreen.DisplayStyle.FullScreen,
            debugName: $"Load-{runType}-{sharecode}",
            userId: AppManager.PlatformServices.GetPlayerUniquePlatformID(),
            flushable: false,
            errorHandler: ex => {
                LogFileIOError(ex, saveErrorTextKey, GetGameSavePath(RunTypeUtil.GetFileName(runType, sharecode)));
            },
            doneCallback: doneCallback));
    }

    /// <summary>
    /// Returns false when the task's user is not valid, when the run type has no save slot, or when
    /// no usable save remains after loading and upgrading; Share files are deleted in the last two
    /// cases. On success it rebuilds the whole run state from the save and returns true.
    /// </summary>
    async Task<bool> LoadAsync(SaveDataFileTaskBase loadingTask, RunType runType, string sharecode) {

        // Not a valid user, do not load anything.  Keep storage null.
        if (!loadingTask.IsValidUser()) {
            return false;
        }

        // Set before `ActiveSaveRunTypeData`, `ActiveSavePath` and `ActiveSaveData` are read
        // below.
        activeRunType = runType;
        activeSharecode = sharecode;

        SaveData loadedSaveData = null;
        SaveRunTypeData saveRunTypeData = ActiveSaveRunTypeData;
        if (saveRunTypeData == null) {
            if (runType != RunType.Share) {
                Log.Error(LogGroups.Save, $"Cannot load save file of run type {runType}.");
            }
            else {
                Log.Warning(LogGroups.Save, "Cannot find save file for Share run of code " + activeSharecode);
            }
            // `DeleteShareFileAsync` only acts on Share runs, so for other run types this only
            // returns false.
            await DeleteShareFileAsync(runType,sharecode);
            return false;
        }
        else {
            // Load and upgrade SaveData and load MutableData
            loadedSaveData = await LoadSaveFileAsync(ActiveSavePath, true);
            saveRunTypeData.SetSaveData(loadedSaveData);
        }

        if (saveRunTypeData.SaveData != null) {
            // After a successful upgrade, `LastSavedJson` is refreshed to the upgraded JSON,
            // because replay-only saves splice into that text instead of serializing the save
            // again.
            SaveData.UpgradeResult upgradeResult = saveRunTypeData.SaveData.UpgradeToCurrentVersion(GetBalanceData());
            if (upgradeResult == SaveData.UpgradeResult.UpgradedSuccessfully) {
                saveRunTypeData.LastSavedJson.Set(JsonUtility.ToJson(saveRunTypeData.SaveData));
            }
            else if (upgradeResult == SaveData.UpgradeResult.UpgradeFailed) {
                // The save upgrade failed so we're discarding the save data for now.
                saveRunTypeData.SetSaveData(null);
            } // else, they were on the proper version
        }

        if (saveRunTypeData.SaveData != null) {
            // Fix fields should we detect that the save is incomplete or corrupted
            saveRunTypeData.SaveData.Sanitize(allGameData);
        }

        // The rules are replaced before the `Load*FromFile` calls below, which hand `mutableRules`
        // to each restored state's `Setup`.
        mutableRules = new MutableRules();

        if (ActiveSaveData == null) {
            await DeleteShareFileAsync(runType, sharecode);
            return false;
        } else {
            Log.Info(LogGroups.Determinism, string.Format("Load IsChallenge [{0}] RunId [{1}] Version [{2}]", IsChallengeOrShare(), ActiveSaveData.GetID(), ActiveSaveData.GetBuildVersion().number));
            // If the run type doesn't match, go by what the player is doing
            bool hasActiveSave = saveRunTypeData.SaveData != null;
            // A mismatch is tolerated when either the saved or the requested type is Class or
            // Custom. For example, if the Daily slot holds a save marked Share, the save is
            // retyped to Daily, and the error is logged unless the request is EditorSaveGame.
            bool isValidSaveType = saveRunTypeData.SaveData.GetRunTypeEnum() == runType
                || saveRunTypeData.SaveData.GetRunTypeEnum() == RunType.Class || saveRunTypeData.SaveData.GetRunTypeEnum() == RunType.Custom
                || runType == RunType.Class || runType == RunType.Custom;
            if (hasActiveSave && !isValidSaveType) {
                if (runType != RunType.EditorSaveGame) {
                    Log.Error(LogGroups.Engine, $"Expected run type {runType}, was {saveRunTypeData.SaveData.GetRunTypeEnum()}.  Setting run type to {runType}");
                }
                saveRunTypeData.SaveData.SetRunType(runType);
            }

            // A save written mid-transition resumes as DestinationReached, and that change is
            // written back to the file.
            if (GetGameSequence() == SaveData.GameSequence.TransitioningIntoSection) {
                SetGameSequence(SaveData.GameSequence.DestinationReached, writeToFile: true);
            }

            // The random state is restored first, before mutators, relics, covenants, souls and
            // cards are set up from the save.
            RandomManager.Init(ActiveSaveData.GetRandomState(), this);
            LoadMutatorsFromFile();
            LoadPyreFromFile();
            LoadRelicStatesFromFile();
            LoadCovenantsFromFile();
            LoadSoulsFromFile();
            LoadDeckFromFile(ActiveSaveData.GetDeckState());
            // A non-empty cached deck state goes through the same card resolution as the main
            // deck.
            if (!ActiveSaveData.GetCachedDeckState().IsNullOrEmpty()) {
                LoadDeckFromFile(ActiveSaveData.GetCachedDeckState());
            }
            LoadMapNodesFromFile();
            LoadStoryEventsFromFile();
            LoadGeneratedGrantableRewards();
            LoadRegionMutatorRewards();
            LoadEventCachedCardState();
            LoadMerchantGoodsFromFile();
            RegisterRelics();


            // Replay entries are reverted and saved right after loading, before the dev-cheat flag
            // is copied and listeners hear the current sequence.
            GetReplayData().RevertAndSaveBattleReplayEntries();
            WasDevCheatUsed = ActiveSaveData.WasDevCheatUsed();

            gameSequenceChangedSignal?.Dispatch(GetGameSequence());
        }

        return true;
    }

    /// <summary>
    /// For Share runs, deletes the file if it exists and removes the sharecode from the metagame's
    /// recent list even when no file was found; IO exceptions are logged.
    /// </summary>
    private async Task DeleteShareFileAsync(RunType runType, string sharecode) {
        if (runType == RunType.Share) {
            string path = GetGameSavePath(GetShareRunFilename(sharecode));
            try {
                if (await SaveDataIO.FileExists(path)) {
                    await SaveDataIO.FileDelete(path);
                }
                metagameSaveData.RemoveRecentSharecode(sharecode);
            } catch (Exception ex) {
                LogFileIOError(ex, saveErrorTextKey, path);
            }
        }
    }

    /// <summary>
    /// Walks the blessings from the end so that `RemoveAt` does not shift entries still to be
    /// visited. Each ID is looked up as a collectable relic, then an endless mutator, then a
    /// mutator. An ID with no match is dropped from the save, logged as an Exception in production
    /// builds and as an Assert otherwise.
    /// </summary>
    void LoadRelicStatesFromFile() {
        List<RelicState> blessings = ActiveSaveData.GetBlessings();
        for (int i = blessings.Count - 1; i >= 0; i--) {
            RelicState r = blessings[i];
            r.SetAcquireTriggered(true);

            var relicId = r.GetRelicDataID();
            RelicData relicData = allGameData.FindCollectableRelicData(relicId);
            if (relicData == null) {
                relicData = allGameData.FindEndlessMutatorData(relicId);
            }
            if (relicData == null) {
                relicData = allGameData.FindMutatorData(relicId);
            }
            if (relicData == null) {
                Log.LogAType(CoreUtil.IsProductionBuild() ? LogType.Exception : LogType.Assert, LogGroups.Save, "Failed to find relic while loading save file. Relic ID: [DDI] " + relicId);
                blessings.RemoveAt(i);
                continue;
            }

            r.Setup(relicData, mutableRules);
        }
    }

    /// <summary>
    /// Covenant states are built from the saved IDs; IDs with no data are removed from the save's
    /// ID list.
    /// </summary>
    void LoadCovenantsFromFile() {
        List<CovenantState> covenants = ActiveSaveData.GetCovenants();

        List<string> covenantIDs = ActiveSaveData.GetCovenantIDs();
        for (int i = covenantIDs.Count - 1; i >= 0; i--) {
            var covenantID = covenantIDs[i];
            CovenantData covenantData = allGameData.FindCovenantData(covenantID);
            if (covenantData == null) {
                Log.LogAType(CoreUtil.IsProductionBuild() ? LogType.Exception : LogType.Assert, LogGroups.Save, "Failed to find covenant while loading save file. Covenant ID: [DDI] " + covenantID);
                covenantIDs.RemoveAt(i);
                continue;
            }

            covenants.Add(new CovenantState(covenantData, mutableRules));
        }

        // New covenants are by default added to the beginning of the list, so we keep it consistent here.
        covenants.Reverse();
    }

    /// <summary>
    /// Rebuilds mutator states from saved IDs the same way as covenants, dropping unknown IDs, then
    /// announces each one as a Monsters-team relic.
    /// </summary>
    void LoadMutatorsFromFile() {
        List<MutatorState> mutators = ActiveSaveData.GetMutators();

        List<string> mutatorIDs = ActiveSaveData.GetMutatorIDs();
        for (int i = mutatorIDs.Count - 1; i >= 0; i--) {
            var mutatorID = mutatorIDs[i];
            MutatorData mutatorData = allGameData.FindMutatorData(mutatorID);
            if (mutatorData == null) {
                Log.LogAType(CoreUtil.IsProductionBuild() ? LogType.Exception : LogType.Assert, LogGroups.Save, "Failed to find mutator while loading save file. Mutator ID: [DDI] " + mutatorID);
                mutatorIDs.RemoveAt(i);
                continue;
            }

            mutators.Add(new MutatorState(mutatorData, mutableRules));
        }

        // New mutators are by default added to the beginning of the list, so we keep it consistent here.
        mutators.Reverse();

        // Every dispatch receives the full mutator list, viewed as relic states, alongside the
        // single mutator being added.
        var mutatorsAsRelicStates = mutators.Cast<RelicState>().ToList();
        foreach (MutatorState mutator in mutators) {
            RelicManager.RelicAdded.Dispatch(mutatorsAsRelicStates, mutator, Team.Type.Monsters, false);
        }
    }

    void LoadPyreFromFile() {
        // The "random" marker is passed when the run's starting conditions chose a random pyre
        // heart.
        SetActiveSavePyreCharacter(ActiveSaveData.GetPyreCharacterId(), ActiveSaveData.GetStartingConditions().IsRandomPyreHeart ? "random" : "", true);
    }

    void LoadSoulsFromFile() {
        List<SoulState> souls = ActiveSaveData.GetSouls();
        for (int i = souls.Count - 1; i >= 0; i--) {
            SoulState c = souls[i];

            var soulId = c.GetRelicDataID();
            SoulData soulData = allGameData.FindSoulData(soulId);
            if (soulData == null) {
                Log.LogAType(CoreUtil.IsProductionBuild() ? LogType.Exception : LogType.Assert, LogGroups.Save, "Failed to find Soul data while loading save file. Soul ID: [DDI] " + soulId);
                souls.RemoveAt(i);
                continue;
            }
            c.Setup(soulData, mutableRules);
        }
    }

    /// <summary>
    /// Used for both the deck and the cached deck. A card is removed when its data ID is unknown or
    /// when its own `LoadFromFile` returns false; the rest are set up with their saved purified
    /// flag.
    /// </summary>
    void LoadDeckFromFile(List<CardState> deckState) {
        for (int i = deckState.Count - 1; i >= 0; i--) {
            CardState c = deckState[i];

            var cardId = c.GetCardDataID();
            CardData cardData = allGameData.FindCardData(cardId);
            if (cardData == null) {
                Log.LogAType(CoreUtil.IsProductionBuild() ? LogType.Exception : LogType.Assert, LogGroups.Save, "Failed to find card while loading save file. Card ID: [DDI] " + cardId);
                deckState.RemoveAt(i);
                continue;
            }

            if (!c.LoadFromFile(allGameData, this)) {
                deckState.RemoveAt(i);
                continue;
            }

            c.Setup(cardData, this, false, c.IsPurified);
        }
    }

    /// <summary>
    /// Unlike deck cards, a cached event card that cannot be resolved or loaded is left in place
    /// without setup; it is not removed.
    /// </summary>
    void LoadEventCachedCardState() {
        CardState c = ActiveSaveData.GetEventCachedCardState();
        if (c == null) {
            return;
        }

        var cardId = c.GetCardDataID();
        CardData cardData = allGameData.FindCardData(cardId);
        if (cardData == null) {
            return;
        }

        if (!c.LoadFromFile(allGameData, this)) {
            return;
        }

        c.Setup(cardData, this);
    }

    void LoadMapNodesFromFile() {
        RunState runState = GetRunState();
        // With no run state, the map nodes are skipped silently.
        runState?.LoadMapNodesFromFile(allGameData, this);
    }

    void LoadStoryEventsFromFile() {
        ActiveSaveData?.LoadStoryEventsFromFile(allGameData, this);
    }

    void LoadMerchantGoodsFromFile() {
        ActiveSaveData?.LoadMerchantGoodsFromFile(this);
    }

    /// <summary>
    /// A full save serializes `SaveData` and records that JSON as `LastSavedJson`; a replay-only
    /// save inserts the current replay data into `LastSavedJson`. An empty result logs an error and
    /// writes nothing. Exceptions raised while preparing go to `errorHandler`, and the write itself
    /// runs as a flushable background task.
    /// </summary>
    static void StartWriteSaveFile(SaveRunTypeData saveRunTypeData, bool saveReplayOnly, Action<Exception> errorHandler) {
        try {
            Log.Assert(AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay(), LogGroups.Save, "StartWriteSaveFile: No player is signed in");

            SaveData saveData = saveRunTypeData.SaveData;

            string saveFilePath = GetGameSavePath(saveRunTypeData);
            string dataAsJson = string.Empty;
            if (!saveReplayOnly) {
                dataAsJson = JsonUtility.ToJson(saveData);
                saveRunTypeData.LastSavedJson.Set(dataAsJson);
            }
            else {
                dataAsJson = saveData.GetReplayData().InsertIntoSaveDataJson(saveRunTypeData.LastSavedJson);
            }

            if (string.IsNullOrEmpty(dataAsJson)) {
                Log.Error(LogGroups.Engine, $"Failed to save game: {Path.GetFileName(saveFilePath)}, saveReplayOnly {saveReplayOnly}, lastSavedJson {saveRunTypeData.LastSavedJson.IsValid()}");
                return;
            }

            LoadingScreen.AddTask(new SaveDataFileTask(
                loadingTask => WriteSaveFileAsync(loadingTask, saveFilePath, dataAsJson),
                LoadingScreen.DisplayStyle.Background,
                debugName: "WriteSaveFile-" + Path.GetFileName(saveFilePath),
                userId: AppManager.PlatformServices.GetPlayerUniquePlatformID(),
                flushable: true,
                errorHandler: errorHandler));
        } catch (Exception ex) {
            errorHandler?.Invoke(ex);
        }
    }

    /// <summary>
    /// The write is skipped when the task's user is no longer valid.
    /// </summary>
    static async Task WriteSaveFileAsync(SaveDataFileTaskBase loadingTask, string saveFilePath, string dataAsJson) {
        if (!loadingTask.IsValidUser()) {
            return;
        }
        await SaveDataIO.WriteAllTextWithCacheAndBackup(saveFilePath, dataAsJson);
    }

    /// <summary>
    /// Refused in preview mode, and replay-only saves are dropped in undo mode. A full save first
    /// updates run time, score and the dev-cheat flag; with `writeToFile` false, only the in-memory
    /// data changes.
    /// </summary>
    public void Save(bool writeToFile = true, bool saveReplayOnly = false) {
        if (PreviewMode) {
            Log.Error(LogGroups.Engine, "Calling Save from preview mode");
            return;
        }

        if (IsInUndoMode && saveReplayOnly) {
            return;
        }

        if (ActiveSaveData != null) {
            if (!saveReplayOnly) {
                UpdateRunTimeAccumulator(ActiveSaveData);
                ActiveSaveData.SetScore(ActiveSaveData.GetScore(GetBalanceData(), IsEndlessRun));
                ActiveSaveData.SetWasDevCheatUsed(WasDevCheatUsed);
            }

            if (writeToFile) {
                StartWriteSaveFile(ActiveSaveRunTypeData, saveReplayOnly, ex => {
                    LogFileIOError(ex, saveErrorTextKey, GetGameSavePath(ActiveSaveRunTypeData.Filename));
                });
            }
        }
    }

    /// <summary>
    /// The elapsed time is captured now; the queued task then rewrites only the run time in the
    /// file on disk, leaving all other fields as last written.
    /// </summary>
    public void StartSaveRunTimeOnly() {
        Log.Assert(AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay(), LogGroups.Save, "StartSaveRunTimeOnly: No player is signed in");

        TimeSpan runTimeElapsed = UpdateRunTimeAccumulator();

        LoadingScreen.AddTask(new SaveDataFileTask(
            loadingTask => SaveRunTimeOnlyAsync(loadingTask, ActiveSavePath, runTimeElapsed),
            LoadingScreen.DisplayStyle.Background,
            "SaveRunTimeOnly",
            AppManager.PlatformServices.GetPlayerUniquePlatformID(),
            true,
            0,
            ex => {
                LogFileIOError(ex, saveErrorTextKey, ActiveSavePath);
            }));
    }

    /// <summary>
    /// Loads without upgrading, so a file at another version yields null and nothing is written.
    /// </summary>
    async Task SaveRunTimeOnlyAsync(SaveDataFileTaskBase loadingTask, string saveFilePath, TimeSpan runTimeElapsed) {
        if (!loadingTask.IsValidUser()) {
            return;
        }

        SaveData saveData = await LoadSaveFileAsync(saveFilePath);
        if (saveData != null) {
            Log.Info(LogGroups.Save, "Saving run time only");
            saveData.UpdateRunTime(runTimeElapsed);

            try {
                string dataAsJson = JsonUtility.ToJson(saveData);
                await WriteSaveFileAsync(loadingTask, saveFilePath, dataAsJson);
            } catch (Exception ex) {
                LogFileIOError(ex, saveErrorTextKey, saveFilePath);
            }
        }
    }

    /// <summary>
    /// Saved time plus the current session's accumulator, when it is running, minus the sleep time
    /// to subtract; for example 10 min saved, 3 min accumulated and 1 min asleep give 12 min. With
    /// no active save, the saved part is zero.
    /// </summary>
    public TimeSpan GetLatestRunTime() {
        SaveData saveData = ActiveSaveData;

        TimeSpan savedTime = saveData?.GetRunTime() ?? TimeSpan.Zero;
        TimeSpan currentSessionTime = (IsRunTimeAccumulating()) ? runTimeAccumulator.Elapsed : TimeSpan.Zero;
        return savedTime + currentSessionTime - runTimeSleepTimeToSubstract;
    }

    /// <summary>
    /// Defaults to `MetagameSaveFileName`; an IO error is logged against the metagame path for the
    /// same file name.
    /// </summary>
    public void StartLoadingMetagame(string fileName = MetagameSaveFileName) {
        Log.Assert(AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay(), LogGroups.Save, "StartLoadingMetagame: No player is signed in");

        LoadingScreen.AddTask(new SaveDataFileTask(
            loadingTask => LoadMetagameAsync(loadingTask, fileName),
            LoadingScreen.DisplayStyle.Spinner,
            debugName: "LoadMetagame",
            userId: AppManager.PlatformServices.GetPlayerUniquePlatformID(),
            flushable: false,
            errorHandler: ex => {
                LogFileIOError(ex, saveErrorTextKey, GetMetagameSavePath(fileName));
            }));
    }
}
