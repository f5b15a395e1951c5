/*
 * Tracks and persists game state: it picks the save slot for the active run type and share code,
 * builds the paths for game and metagame save files, and queues the file work for share-code saves
 * and for quitting or signing out as loading-screen tasks. It also answers gameplay questions
 * (spawn points, hand size, rarity odds, class XP and level) by combining balance data with
 * mutable rules, relics and the metagame save. The activeRunType and activeSharecode fields pick
 * the save that every Active* accessor reads, and PreviewMode overrides that choice. Metagame data
 * is written from Update whenever it is dirty, once it has loaded and while no undo is in
 * progress. Start subscribes to player ID changes, runs Initialize, then handles the current
 * player directly before registering as a provider.
 */
using UnityEngine;
using LansaLix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using XInputDotNetPure;
using LansaLix.Loading;
using Ink.Runtime;
using Ink;
using Object = System.Object;
using Signal = LansaLix.Signal;
using System.Collections.Concurrent;
using System.Diagnostics;
using LansaLix.Logging;
using UnityEngine.Assertions;


public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient
{
    public const int SaveVersion = 68;
    public const string MetagameSaveFileName = "metagameSave";
    private const int MetagameArchiveCount = 10;

    /// <summary>
    /// Returned by GetActiveSaveDataImpl in place of any run-type save for as long as PreviewMode
    /// is true.
    /// </summary>
    private SaveData previewSaveData;
    private SaveData potentialEndlessSaveData = null;
    private MutableRules potentialEndlessMutableRules = null;

    public Signal saveGameResetSignal;

    // unlike the above signal which is called when a save is completely reset, this one is called when the save is modified.
    public Signal saveGameChangedSignal;

    public Signal<SaveData.GameSequence> gameSequenceChangedSignal;
    public Signal gameSpeedChangedSignal;
    public Signal manualRichPresenceUpdateSignal;
    public Signal<ClassData> unlockClassSignal;
    public Signal<SpChallengeData> unlockChallengeSignal;
    public Signal<SpChallengeData> lockChallengeSignal;
    public Signal<CharacterData> unlockPyreHeartSignal;
    public Signal unlockSoulSignal;
    public const string FileIOErrorLocKey = "SaveManager_SaveErrorText";
    public const int NumFileIORetries = 2;

    [SerializeField] private AllGameData allGameData = default;
    [SerializeField] private TrainData defaultTrain = default;
    [SerializeField] private RoomData defaultRoom = default;
    [SerializeField] [AssertNotNull] private BossRoomVfxData bossRoomVfxData = default;
    [Tooltip("When not 0, use this seed for randomization")]
    [SerializeField] private int forceSeed = 0;

    // Manager references
    private AllGameManagers allGameManagers;
    private ScenarioData testScenario = default;
    private MutableRules mutableRules = default;
    private MetagameSaveData metagameSaveData = default;
    private PreferencesManager preferencesManager;
    private CheatScreen cheatScreen;
    private StoryManager storyManager;
    private RelicManager relicManager;
    private CardManager cardManager;
    private CombatManager combatManager;
    private ScreenManager screenManager;
    private GameStateManager gameStateManager;
    private RoomManager roomManager;
    private FileCacheManager fileCacheManager;
    private CardStatistics cardStatistics;
    private RunHistoryManager runHistoryManager;
    private IPlatformServices platformServices;
    private PlayerManager playerManager = default;

    //some internal state around saving and loading
    private RunAggregateData runAggregateDataSaveInProgress = default;
    private bool activeTimingLudacrisMode = default;
    private float battleStartTimeSeconds = default;
    private bool hasLoadedMetagame = default;
    private int numSpellsCastThisTurn = default;
    private CoroutineController restartBattleCoroutine;

    public SaveManager.CheatFlags Cheats = new CheatFlags();
    private bool _previewMode = false;

    private LansaLix.Logging.LogLevel _logLevel = LansaLix.Logging.LogLevel.All; // SaveManager

    // From Daily Challenge
    private int turnsLasted = 0;
    private int totalWaves = 0;

    public SaveManagerUserState UserState { get; private set; }

    private static bool isApplicationExitAllowedAfterReplay = false;

    private const string GrosMichelRelicID = "75abded0-b922-4413-84ca-f0095642c600";

    /// <summary>
    /// Create and delete both build their paths through this, so both act on the same file for a
    /// given share code.
    /// </summary>
    private static string GetShareRunFilename(string sharecode)
    {
        return RunTypeUtil.GetFileName(RunType.Share, sharecode);
    }

    /// <summary>
    /// Has three outcomes. If the platform suppresses file IO errors, it only logs a warning and
    /// dispatches nothing. With allowErrors set, it logs an error and dispatches a player-facing
    /// description on FileIOErrorSignal. Otherwise it logs a warning only.
    /// </summary>
    static public void LogFileIOError(Exception ex, string saveErrorTextKey, string filePath = "", bool allowErrors = true)
    {
        if (AppManager.PlatformServices.IsSuppressingFileIOErrors())
        {
            Log.Warning(LogGroups.Save, $"Suppressed file IO Error: {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}");
            return;
        }
        if (allowErrors)
        {
            Log.Error(LogGroups.Save, $"{ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}");
            // The description is the localized text, a blank line, then the exception message in
            // quotes. A blank line and the path are appended only when filePath is non-empty.
            var description = saveErrorTextKey.Localize() + Environment.NewLine + Environment.NewLine + "\"" + ex.Message + "\"";
            if (!string.IsNullOrEmpty(filePath))
            {
                description = description + Environment.NewLine + Environment.NewLine + filePath;
            }
            CoreSignals.FileIOErrorSignal.Dispatch(description);
        }
        else
        {
            Log.Warning(LogGroups.Save, $"File IO Error: {ex.GetType().FullName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps a run type to its save slot, and Class and Custom share the single-player slot. Share
    /// runs need a share code and return null without one. Unlisted run types also return null, so
    /// callers must handle a missing slot.
    /// </summary>
    private SaveRunTypeData GetSaveRunTypeDataImpl(RunType runType, string sharecode = "")
    {
        switch (runType)
        {
            case RunType.Class:
            case RunType.Custom:
                return singlePlayerSave;
            case RunType.Daily:
                return dailyChallengeSave;
            case RunType.MalickaChallenge:
                return malickaChallengeSave;
            case RunType.RegionRun:
                return regionRunSave;
            case RunType.Share:
                if (string.IsNullOrEmpty(sharecode))
                {
                    return null;
                }
                else
                {
                    foreach (var save in sharecodeSaves)
                    {
                        // This is a substring match, so the first save in list order whose
                        // filename contains the code is returned.
                        if (save.Filename.Contains(sharecode))
                        {
                            return save;
                        }
                    }
                    return null;
                }
            case RunType.EditorSaveGame:
                return editorLaunchSave;
            default:
                return null;
        }
    }

    /// <summary>
    /// In preview mode the run type and share code are ignored. Otherwise the null-conditional
    /// yields null when no slot exists for the run type.
    /// </summary>
    private SaveData GetActiveSaveDataImpl(RunType runType, string sharecode = "")
    {
        if (PreviewMode)
        {
            return previewSaveData;
        }
        else
        {
            return GetSaveRunTypeDataImpl(runType, sharecode)?.SaveData;
        }
    }

    /// <summary>
    /// Reads the activeRunType and activeSharecode fields on every access, so changing either field
    /// switches the slot that later reads and writes use.
    /// </summary>
    private SaveRunTypeData ActiveSaveRunTypeData
    {
        get
        {
            return GetSaveRunTypeDataImpl(activeRunType, this.activeSharecode);
        }
    }

    private SaveData ActiveSaveData
    {
        get
        {
            return GetActiveSaveDataImpl(activeRunType, this.activeSharecode);
        }
    }

    /// <summary>
    /// This is null when there is no active slot or its filename is empty, because
    /// GetGameSavePath(SaveRunTypeData) returns null in both cases.
    /// </summary>
    public string ActiveSavePath
    {
        get
        {
            return GetGameSavePath(ActiveSaveRunTypeData);
        }
    }

    public List<CardData> StartOfRunShowcaseCards => startOfRunShowcaseCards;
    public List<StartOfRunReward> StartOfRunRewards => startOfRunRewards;

    public bool NeedToShowOffMutators { get; set; } = default;
    public bool NeedToShowRunOpeningInfo {get; set;} = default;
    public bool NeedToAttachAllSoulsOnRunStart {get; set;} = default;
    public bool NeedToShowRunOpeningDrafts { get; set; } = default;

    /// <summary>
    /// Indicates the player has drafted a spell this run, allowing it to appear in other cards without restrictions.
    /// </summary>
    public bool SpellDraftedThisRun { get; set; } = default;

    /// <summary>
    /// Indicates the player has drafted a unit/magus  this run, allowing it to appear in other cards without restrictions.
    /// </summary>
    public bool UnitDraftedThisRun { get; set; } = default;

    public RelicManager RelicManager => relicManager;
    public StoryManager StoryManager => storyManager;
    public RunHistoryManager RunHistoryManager => runHistoryManager;

    public static bool WasDevCheatUsed { get; set; } = default;
    public UndoMode UndoMode { get; private set; } = default;
    /// <summary>
    /// Any mode other than None counts as undo. Update suspends automatic metagame saving while
    /// this is true.
    /// </summary>
    public bool IsInUndoMode => UndoMode != UndoMode.None;

    public bool IsInRestartBattleMode { get; private set; } = default;

    public RoomManager GetRoomManager()
    {
        return roomManager;
    }

    /// <summary>
    /// Steps run in this order: cache in-flight aggregate data, queue the analytics flush, save the
    /// game, then queue the flush of pending writes. That way the write flush is added after
    /// everything the earlier steps may queue.
    /// </summary>
    private void HandleApplicationQuit()
    {
        // If we're in the middle of writing the run aggregate data when we end up quitting the application
        // We need to cache that save file and queue a new write so that it will be written out at the end
        if (runAggregateDataSaveInProgress != null)
        {
            fileCacheManager.AddSaveDataToCache(runAggregateDataSaveInProgress);
        }

        // Push this loading task UP the list so that it is executed even though we are quitting
        LoadingScreen.AddTask(new FlushAnalyticsTask(FlushAnalytics, LoadingScreen.DisplayStyle.Background), true);
        SaveGameBeforeSigningOut();
        AddFlushPendingQueuedWritesTask();
    }

    /// <summary>
    /// Shutdown runs only after the awaited flush has finished, so events still queued are sent
    /// before analytics stops.
    /// </summary>
    private async Task FlushAnalytics(LoadingTask loadingTask)
    {
        await LansaLix.Analytics.Analytics.Flush();
        // After we've flushed all of our analytics... we no longer need to have Analytics started up
        LansaLix.Analytics.Analytics.Shutdown();
    }

    /// <summary>
    /// Outside battle it does a full Save. In battle only the run time is saved, and only while run
    /// time is accumulating. Otherwise nothing is written.
    /// </summary>
    public void SaveGameBeforeSigningOut()
    {
        // If we're in the middle of writing when we sign out, we need to preserve the pending data that
        // we were trying to write and write that to disk when we're done
        if (GetGameSequence() != SaveData.GameSequence.InBattle)
        {
            Save();
        }
        else
        {
            if (IsRunTimeAccumulating())
            {
                StartSaveRunTimeOnly();
            }
        }
    }

    /// <summary>
    /// HandleUserIdChanged is called directly after Initialize so the player already signed in is
    /// handled once, even if no PlayerIDChanged event ever fires.
    /// </summary>
    void Start()
    {
        AppManager.PlatformServices.PlayerIDChanged += HandleUserIdChanged;
        Initialize();
        HandleUserIdChanged();
        DepInjector.AddProvider(this);
        CoreSignals.QuittingApplicationSignal.AddListener(HandleApplicationQuit);
        metagameSaveDataLoadedSignal.AddListener(RefreshTrackedValueTargets);
    }

    /// <summary>
    /// Undoes the player-ID and quit subscriptions made in Start and removes this provider.
    /// cheatScreen is null-checked because it may never have been set.
    /// </summary>
    void OnDestroy()
    {
        AppManager.PlatformServices.PlayerIDChanged -= HandleUserIdChanged;
        CoreSignals.QuittingApplicationSignal.RemoveListener(HandleApplicationQuit);

        DepInjector.Remove<SaveManager>(this);
        cheatScreen?.RemoveCheats("SaveManager");
    }

    /// <summary>
    /// Checked every frame, so a dirty metagame save starts saving on the first frame after loading
    /// or after undo mode ends.
    /// </summary>
    void Update()
    {
        // Check long time dirty game save data
        if (metagameSaveData != null && metagameSaveData.Dirty && hasLoadedMetagame && !IsInUndoMode)
        {
            StartSavingMetagame();
        }
    }

    public void CloseAllDebugWindows()
    {
        CheatManager.CloseAllWindows();
    }

    public void StartCreatingAndDeletingShareSaveFiles(string sharecodeCreate, List<string> sharecodesDelete)
    {
        // The check passes when a player is signed in or when the platform needs no player ID to
        // play.
        Log.Assert(AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay(), LogGroups.Save, "StartCreatingAndDeletingShareSaveFiles: No player is signed in");
        // The task carries the current player's platform ID, so the async work can verify the user
        // before touching files. Errors raised by the task are routed to LogFileIOError.
        LoadingScreen.AddTask(new SaveDataFileTask(
            async (loadingTask) => await CreateAndDeleteShareSaveFilesAsync(loadingTask, sharecodeCreate, sharecodesDelete),
            LoadingScreen.DisplayStyle.Spinner,
            "CreateAndDeleteShareSaveFiles",
            AppManager.PlatformServices.GetPlayerUniquePlatformID(),
            errorHandler: (ex => { LogFileIOError(ex, saveErrorTextKey); })
        ), true);
    }

    /// <summary>
    /// Returns without touching any file if the task's user is no longer valid. It then creates the
    /// new share file first and deletes the listed ones one at a time, in list order.
    /// </summary>
    private async Task CreateAndDeleteShareSaveFilesAsync(SaveDataFileTaskBase loadingTask, string sharecodeCreate, List<string> sharecodesDelete)
    {
        if (!loadingTask.IsValidUser())
        {
            return;
        }
        await CreateShareSaveFileAsync(sharecodeCreate);
        foreach (var sharecodeDelete in sharecodesDelete)
        {
            await DeleteShareSaveFileAsync(sharecodeDelete);
        }
    }

    /// <summary>
    /// Creates an empty file only when none exists, so an existing share save is never overwritten.
    /// Exceptions are logged and swallowed, so the caller goes on to the deletions.
    /// </summary>
    private async Task CreateShareSaveFileAsync(string sharecode)
    {
        var savePath = GetGameSavePath(GetShareRunFilename(sharecode));
        try
        {
            if (!await LansaLix.Platform.SaveDataIO.FileExists(savePath))
            {
                await LansaLix.Platform.SaveDataIO.FileCreateEmpty(savePath);
            }
        }
        catch (Exception ex)
        {
            LogFileIOError(ex, saveErrorTextKey, savePath);
        }
    }

    /// <summary>
    /// The main file and its ".backup" copy are deleted in separate try blocks, so a failure on the
    /// first still attempts the second. For a filename F the paths are &lt;game save dir&gt;/F.json
    /// and &lt;game save dir&gt;/F.json.backup.
    /// </summary>
    private async Task DeleteShareSaveFileAsync(string sharecode)
    {
        var savePath = GetGameSavePath(GetShareRunFilename(sharecode));
        try
        {
            await LansaLix.Platform.SaveDataIO.FileDelete(savePath);
        }
        catch (Exception ex)
        {
            LogFileIOError(ex, saveErrorTextKey, savePath);
        }

        var savePathBackup = savePath + ".backup";
        try
        {
            await LansaLix.Platform.SaveDataIO.FileDelete(savePathBackup);
        }
        catch (Exception ex)
        {
            LogFileIOError(ex, saveErrorTextKey, savePathBackup);
        }
    }

    public static string GetMetagameSavePath(string filename)
    {
        return GetMetagameSavePath(LansaLix.Platform.SaveDir, filename);
    }

    /// <summary>
    /// Returns null when the platform has no demo save directory to migrate from. Callers must
    /// check for that before reading.
    /// </summary>
    private static string GetMetagameSavePathInDemo(string filename)
    {
        var saveDir = LansaLix.Platform.SaveDir.GetMigrateDemoSaveDir();
        if (saveDir == null)
        {
            return null;
        }

        return GetMetagameSavePath(saveDir, filename);
    }

    private static string GetMetagameSavePath(ISaveDir saveDir, string filename)
    {
        return Path.Combine(saveDir.GetMetagameSaveDirectory(), filename + ".json");
    }

    /// <summary>
    /// Uses a ".txt" extension instead of ".json" and returns null when the platform has no temp
    /// directory. For example, "metagameSave" becomes &lt;temp&gt;/metagameSave.txt.
    /// </summary>
    private static string GetMetagameSavePathInTemp(string filename)
    {
        var tempDir = LansaLix.Platform.SaveDir.GetTempDirectory();
        if (tempDir == null)
        {
            return null;
        }
        return Path.Combine(tempDir, filename + ".txt");
    }

    public static string GetGameSavePath(string filename)
    {
        return Path.Combine(LansaLix.Platform.SaveDir.GetGameSaveDirectory(), filename + ".json");
    }

    /// <summary>
    /// Returns null for a null slot or an empty filename rather than building a path from an empty
    /// name.
    /// </summary>
    private static string GetGameSavePath(SaveRunTypeData saveRunTypeData)
    {
        var filename = saveRunTypeData?.Filename;
        return !string.IsNullOrEmpty(filename) ? GetGameSavePath(filename) : null;
    }

    // Only use this for fetching game constants and general data that aren't specific to one save.
    public AllGameData GetAllGameData()
    {
        return allGameData;
    }

    public BalanceData GetBalanceData()
    {
        return allGameData.GetBalanceData();
    }

    public MetagameSaveData GetMetagameSave()
    {
        return metagameSaveData;
    }

    /// <summary>
    /// Only the monster team consults relics, and a relic value replaces the balance value rather
    /// than adding to it. All other teams always use the balance data.
    /// </summary>
    public int GetNumSpawnPointsPerFloor(Team.Type team)
    { 
        if (team == Team.Type.Monsters && GetMonstersNumSpawnPointsOverrideFromRelics() is int capacityModifier)
        {
            return capacityModifier;
        }
        else
        {
            return GetBalanceData().GetNumSpawnPointsPerFloor();
        }
    }

    // Get change of capacity if present
    public int? GetMonstersNumSpawnPointsOverrideFromRelics()
    {
        foreach (var relicState in GetAllRelics())
        {
            foreach (var relicEffect in relicState.GetEffects())
            {
                if (relicEffect is IRoomMonsterCapacityModifierRelicEffect beastFlowRelicEffect)
                {
                    return beastFlowRelicEffect.CapacityModifier;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The balance value is passed to GetRule as the base for the AdditionalCharactersPerFloor
    /// rule.
    /// </summary>
    public int GetCharacterCapacityPerFloor()
    {
        var numCharacters = GetBalanceData().GetCharacterCapacityPerFloor();
        return mutableRules.GetRule(MutableRules.Condition.AdditionalCharactersPerFloor, numCharacters);
    }

    public int GetStartOfTurnCards()
    {
        var numCards = GetBalanceData().GetStartOfTurnCards();
        var maxHandSize = GetBalanceData().GetMaxHandSize();
        // Bounds of 1 and the balance maximum hand size are passed with the base start-of-turn
        // card count.
        return mutableRules.GetRule(MutableRules.Condition.ChangeStartingHandSize, numCards, min: 1, max: maxHandSize);
    }

    public int GetNumberTreasureUnitSpawns(int count)
    {
        return mutableRules.GetRule(MutableRules.Condition.TreasureUnitMultiplier, count);
    }

    public int GetNumCopiesOfAddedCards()
    {
        // The base is 1, with bounds from 1 to int.MaxValue. The two getters below use the same
        // pattern for their own rules.
        return mutableRules.GetRule(MutableRules.Condition.AdditionalCardsWhenAddedToDeck, 1, 1, int.MaxValue);
    }

    public int GetNumCorruptionAddedPerTraitCorrupt()
    {
        return mutableRules.GetRule(MutableRules.Condition.CorruptionAddedOnTraitCorrupt, 1, 1, int.MaxValue);
    }

    public int GetNumCardsToApplyRandomDraftEnhancerTo()
    {
        return mutableRules.GetRule(MutableRules.Condition.NumCardsToApplyRandomDraftEnhancerTo, 1, 1, int.MaxValue);
    }

    /// <summary>
    /// Scans the whole deck on every call, so the cost grows with deck size.
    /// </summary>
    public int GetNumCardsOfRarityInDeck(CollectableRarity rarity)
    {
        var num = 0;
        foreach (var cardState in GetDeckState())
        {
            if (cardState.GetRarity() == rarity)
            {
                num++;
            }
        }
        return num;
    }

    /// <summary>
    /// Rents a pooled list and returns its pooled wrapper, so the caller owns it and should dispose
    /// it, as GetRarityTicketValues does with its own pooled list.
    /// </summary>
    public UsingGenericPoolObject<List<RarityTicket>> GetTempRarityTicketValues(RarityTicketType rarityTicketListType)
    {
        var rarityTicketValuesObj = GenericPools.GetList<RarityTicket>(out var rarityTicketValues);
        GetRarityTicketValues(rarityTicketListType, rarityTicketValues);
        return rarityTicketValuesObj;
    }

    /// <summary>
    /// Base tickets are converted to float form so relic draft-rarity modifiers can act on them,
    /// then converted back. The output list is cleared first, so anything already in it is
    /// discarded.
    /// </summary>
    public void GetRarityTicketValues(RarityTicketType rarityTicketListType, List<RarityTicket> rarityTicketValues)
    {
        using var uRarityTicketValuesFloat = GenericPools.GetList<RarityTicketFloat>(out var rarityTicketValuesFloat);
        var balanceData = GetBalanceData();
        foreach (RarityTicket rarityTicketValue in balanceData.GetRarityTicketValues(rarityTicketListType))
        {
            rarityTicketValuesFloat.Add(RarityTicketFloat.Create(rarityTicketValue));
        }
        relicManager.ApplyDraftRarityModifiers(rarityTicketListType, rarityTicketValuesFloat);
        rarityTicketValues.Clear();
        foreach (RarityTicketFloat rarityFloat in rarityTicketValuesFloat)
        {
            rarityTicketValues.Add(rarityFloat.CreateRarityTicket());
        }
    }

    /// <summary>
    /// Multiplayer runs always report the scenario as seen, so they never start it.
    /// </summary>
    public bool GetHasSeenFtueScenario()
    {
        // We never want a multiplayer run to kick us into the ftue scenario- this is not the same concept as 'feature unlocked' (start menu button visible)... but it does matter.
        if (IsMultiplayerRun())
        {
            return true;
        }
        else
        {
            return metagameSaveData.GetHasSeenFtueScenario();
        }
    }

    /// <summary>
    /// C# binds &gt; before | and | before &amp;&amp;, so the test reads Class &amp;&amp;
    /// ((distance &gt; 0) | force). With force true in a Class run at distance 0, the flag is set.
    /// At distance -1, the inner check still blocks it.
    /// </summary>
    public void SetFtueScenarioSeenIfAdvanced(bool force =false)
    {
        if (!metagameSaveData.GetHasSeenFtueScenario())
        {
            if (GetRunType() == RunType.Class && GetCurrentDistance() > 0 | force)
            {
                if (GetCurrentDistance() != -1)
                {
                    metagameSaveData.SetHasSeenFtueScenario();
                }
            }
        }
    }


    /// <summary>
    /// A null or empty class ID returns 0 without querying the metagame save. The level getter
    /// below does the same.
    /// </summary>
    public int GetClassXP(string classID)
    {
        if (string.IsNullOrEmpty(classID))
        {
            return 0;
        }
        return metagameSaveData.GetXP(classID);
    }

    public int GetClassLevelInMetagame(string classID)
    {
        if (string.IsNullOrEmpty(classID))
        {
            return 0;
        }
        return metagameSaveData.GetLevel(classID);
    }

    public int GetMainClassXP()
    {
        return GetClassXP(ActiveSaveData?.GetMainClassID());
    }

    public int GetMainClassLevelInMetagame()
    {
        return GetClassLevelInMetagame(ActiveSaveData?.GetMainClassID());
    }

    /// <summary>
    /// Returns 0 when there is no active save or the class is not unlocked in it. A stored starting
    /// level of 0 means the balance maximum, so 0 maps to max while 3 stays 3.
    /// </summary>
    public int GetClassLevelInRun(string classId)
    {
        var balanceData = GetBalanceData();
        if (ActiveSaveData == null)
        {
            return 0;
        }
        if (!ActiveSaveData.IsClassUnlocked(classId))
        {
            return 0;
        }
        var currentClassLevel = ActiveSaveData.GetStartingConditionsClassLevel(classId);
        return (currentClassLevel == 0) ? balanceData.GetMaximumClassLevel() : currentClassLevel;
    }

    public int GetMainClassLevelInRun()
    {
        return GetClassLevelInRun(ActiveSaveData?.GetMainClassID());
    }

    public int GetSubClassLevelInMetagame()
    {
        return GetClassLevelInMetagame(ActiveSaveData?.GetSubClassID());
    }

    public int GetSubClassXP()
    {
        return GetClassXP(ActiveSaveData?.GetSubClassID());
    }

    public int GetSubClassLevelInRun()
    {
        return GetClassLevelInRun(ActiveSaveData?.GetSubClassID());
    }

    /// <summary>
    /// A null or empty class ID, or a class that is not unlocked in the metagame, adds nothing and
    /// dispatches no signal.
    /// </summary>
    public void AddXPToClass(string classId, int addXP, bool isMainClan)
    {
        if (string.IsNullOrEmpty(classId))
        {
            Log.Warning(LogGroups.Gameplay, $"Can't AddXPToClass when no class has been chosen!");
            return;
        }

        var classData = allGameData.FindClassData(classId);
        if(!IsClassUnlockedInMetagame(classData))
        {
            return;
        }

        // XP is scaled by the clan factor and rounded, so 100 XP at 0.5 becomes 50.
        // Mathf.RoundToInt sends .5 to the even integer, so 25 at 0.5 gives 12.
        addXP = Mathf.RoundToInt(addXP * GetBalanceData().GetClanXpFactor(isMainClan));
        var currentXP = GetClassXP(classId) + addXP;
        var currentLevel = GetClassLevelInMetagame(classId);
        var previousLevel = currentLevel;
        // ApplyClassXP may change both the level and the XP through ref. Comparing against
        // previousLevel detects a level-up.
        GetBalanceData().ApplyClassXP(ref currentLevel, ref currentXP);
        if(previousLevel != currentLevel)
        {
            // The analytics ID comes from the current main or sub class chosen by isMainClan, not
            // from classId.
            AnalyticsTrackClassLevelUp(isMainClan ? GetMainClass()?.GetID() : GetSubClass().GetID(), currentLevel);
            
            ChecklistChangeData checklistChangeData = new ChecklistChangeData()
            {
                feature = ChecklistFeature.ClassLevel,
                mainClassId = classId,
                oldValue = previousLevel,
                newValue = currentLevel
            };
            metagameSaveData.AddChecklistChange(checklistChangeData);
        }
        
        // Level and XP are stored whether or not the level changed.
        metagameSaveData.SetLevelAndXP(classId, currentLevel, currentXP);

        xpChangeSignal?.Dispatch();
    }


    public bool GetStoryChoiceSeen(Choice choice)
    {
        return metagameSaveData.GetStoryChoiceSeen(choice);
    }

    public void SetStoryChoiceSeen(Choice choice)
    {
        metagameSaveData.SetStoryChoiceSeen(choice);
    }

    public int GetStartingGoldForClass(ClassData classData)
    {
        return GetBalanceData().GetStartingGold();
    }

    /// <summary>
    /// The copy count is the mutator value (or 1 when the mutator is off) plus extraCopies, so a
    /// mutator of 2 with 1 extra adds 3 cards. Each copy is created independently, given its graft
    /// setup and announced on its own. The last copy is returned, or null when the count is 0 or
    /// less.
    /// </summary>
    private CardState AddCardStateFromData(CardData cardData, CardStateModifiers startingModifiers, bool applyExistingRelicModifiers, int extraCopies, bool applyExtraCopiesMutator, bool notifyDeckCounts, bool setupStartingUpgrades, bool setPurified)
    {
        var cardStates = GetDeckState();
        var numCopies = applyExtraCopiesMutator ? GetNumCopiesOfAddedCards() : 1;
        numCopies += extraCopies;
        // Pooled list that collects the upgrades the starting modifiers say to skip. It is passed
        // to every copy and released when the method exits.
        using var _cardUsingGenericPoolObject = GenericPools.GetList(out List<string> ignoredUpgrades);
        startingModifiers?.TryGetIgnoredUpgrades(ignoredUpgrades);
        CardState cardState = null;
        for (int i = 0; i < numCopies; ++i)
        {
            cardState = CardStateHelper.CreateCardStateFromData(cardData, startingModifiers, applyExistingRelicModifiers, setupStartingUpgrades, setPurified, relicManager, this, allGameData, ignoredUpgrades);
            cardStates.Add(cardState);
            SetupRealCardForGraftIfNecessary(cardState);
            if (notifyDeckCounts)
                deckNotifications.ForEach(rn => rn.DeckChangedNotification(cardStates, GetVisibleDeckCount()));
        }
        return cardState;
    }

    /// <summary>
    /// Returns null unless the card is a spawner with spawn character data. A graft already stored
    /// on the card is rebuilt from its card data before the character's default grafted equipment
    /// is considered.
    /// </summary>
    public CardState SetupRealCardForGraftIfNecessary(CardState spawnerCard)
    {
        if (spawnerCard == null)
        {
            return null;
        }
        if (!spawnerCard.IsSpawnerCard())
        {
            return null;
        }

        if (spawnerCard.GetSpawnCharacterData() == null)
        {
            return null;
        }

        var previousCard = spawnerCard.GetCardStateModifiers().GraftedEquipmentCardState;
        var cardData = previousCard == null ? null : allGameData.FindCardData(previousCard.GetCardDataID());
        if(previousCard != null && cardData != null)
        {
            // The first branch rebuilds a fresh state and copies the temporary upgrades, then the
            // permanent ones, from the previous graft. Relic modifiers are not applied here.
            var graftedEquipmentCardState = new CardState(cardData, this, true);
            graftedEquipmentCardState.CopyTemporaryUpgrades(previousCard.GetTemporaryCardStateModifiers(), allGameData, this);
            graftedEquipmentCardState.CopyPermanentUpgrades(previousCard.GetCardStateModifiers(), allGameData, this);
            int index = AddGraftedCardState(graftedEquipmentCardState);
            spawnerCard.GetCardStateModifiers().GraftEquipment(index, this);
            MarkCardDiscovered(cardData);
            return graftedEquipmentCardState;
        }
        else if (!spawnerCard.IsPurified && spawnerCard.GetSpawnCharacterData().GetGraftedEquipment() != null) 
        {
            var graftedEquipmentCardState = new CardState();
            var graftedEquipmentCardData = spawnerCard.GetSpawnCharacterData().GetGraftedEquipment();
            graftedEquipmentCardState.Setup(graftedEquipmentCardData, this);
            relicManager.ApplyCardStateModifiers(graftedEquipmentCardState);
            int index = AddGraftedCardState(graftedEquipmentCardState);
            spawnerCard.GetCardStateModifiers().GraftEquipment(index, this);
            MarkCardDiscovered(graftedEquipmentCardData);
            return graftedEquipmentCardState;
        }
        return null;
    }

    /// <summary>
    /// Removes every pending entry equal to cardData. Deck listeners are notified even if nothing
    /// was removed.
    /// </summary>
    public void RemoveStartingCardFromPending(CardData cardData)
    {
        startOfRunShowcaseCards.RemoveAll(data => cardData == data);
        deckNotifications.ForEach(rn => rn.DeckChangedNotification(GetDeckState(), GetVisibleDeckCount()));
    }

    /// <summary>
    /// Adds the health amount of every max-health effect on every relic, so two relics giving 5
    /// each yield 10.
    /// </summary>
    private int GetAdditionalMaxHpFromRelics()
    {
        int relicHealth = 0;
        foreach (var relicState in GetAllRelics())
        {
            foreach (IRelicEffect effect in relicState.GetEffects())
            {
                if (effect is IModifyTowerMaxHealthRelicEffect relicEffect)
                {
                    relicHealth += relicEffect.GetHealthAmount(); 
                }
            }
        }
        return relicHealth;
    }

    /// <summary>
    /// Waits one frame, then until the metagame has loaded, so the runscript never runs if loading
    /// never completes.
    /// </summary>
    private IEnumerator TryAutoRunscriptAfterInitializationDelay()
    {
        yield return null;
        yield return new WaitUntil(() => hasLoadedMetagame);
        CheatManager.TryAutoRunscriptWhenLoaded();
    }
}
