/*
 * Defines SaveManager's save slots for each run type, its change signals, its scratch card lists
 * and the coroutine that resumes or undoes a run. ContinueRunCoroutine hands the run straight to
 * the game state manager when there is no save or the save is outside battle. Otherwise it
 * rebuilds the battle by replaying recorded entries behind a loading screen, at a high time scale
 * with vsync off and physics stepped by script. It waits for replay verification and for combat
 * and card animations to settle, writes the undo and restart counters back, restores every setting
 * it changed, then runs the caller's callback. The file also logs cheat flags and preloads a fully
 * unlocked metagame for one demo build.
 */
#undef SHOW_DEBUG
#define LANSALIX_LOGGING_ENABLED

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Logger = LansaLix.Logging.Log;
using LansaLix;

public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient
{
    /// <summary>
    /// Debug toggles that DumpCheatState reads through the Cheats member.
    /// </summary>
    public struct CheatFlags
    {
        public bool UnlimitedEmber;
        public bool MonsterGodMode;
        public bool HeroGodMode;
        public bool PyreGodMode;
        public bool ForceTFBUnlocked;
    }

    /// <summary>
    /// Builds a comma-separated list of the enabled cheats and logs it only when at least one is
    /// on. For example, with UnlimitedEmber and PyreGodMode set, the builder holds "GodEmber,
    /// GodPyre, " and the trim leaves "GodEmber, GodPyre".
    /// </summary>
    public void DumpCheatState()
    {
        StringBuilder cheatListBuilder = new StringBuilder();
        if (Cheats.UnlimitedEmber)
            cheatListBuilder.Append("GodEmber, ");
        if (Cheats.MonsterGodMode)
            cheatListBuilder.Append("GodMonsters, ");
        if (Cheats.HeroGodMode)
            cheatListBuilder.Append("GodEnemies, ");
        if (Cheats.PyreGodMode)
            cheatListBuilder.Append("GodPyre, ");
        // Drops the trailing ", " left by the last appended name.
        if (cheatListBuilder.Length >= 2)
            cheatListBuilder.Length -= 2;
        // With no flags set, the builder is empty and nothing is logged.
        if (cheatListBuilder.Length > 0)
            Log.Info(LogGroups.Engine, $"Cheats on: {cheatListBuilder}");
    }
    
    /// <summary>
    /// PAX Demo build hack to preload metagame
    /// </summary>
    private void SetMetagameForPaxDemo()
    {
        // In any other build this method leaves metagameSaveData untouched.
        if (CoreUtil.IsPaxDemoBuild())
        {
            // Replaces any loaded metagame data with a fresh instance, which is initialised before
            // the unlock calls are made on it.
            metagameSaveData = new MetagameSaveData();
            metagameSaveData.Init(this);
            metagameSaveData.SetHasSeenFtueScenario();

            // unlock everything
            foreach (var classData in GetBalanceData().GetClassDatas())
            {
                // Crew classes are skipped, so they are neither unlocked nor levelled.
                if (classData.IsCrew())
                    continue;
                
                metagameSaveData.UnlockClass(classData);
                // Each non-crew class goes to the balance data's maximum level with its XP reset
                // to 0.
                metagameSaveData.SetLevelAndXP(classData.GetID(), GetBalanceData().GetMaximumClassLevel(), 0);
            }
            metagameSaveData.SetCurrentAscensionLevel(1);
            // Unlocks five pyre hearts by fixed ID strings.
            metagameSaveData.UnlockPyreHeart("707491d7-0dde-4670-b129-d0356c641829");
            metagameSaveData.UnlockPyreHeart("e713df73-c8e7-4866-87d5-6249a1f7fc26");
            metagameSaveData.UnlockPyreHeart("8ae001f4-bab2-4c48-b2fb-f0f656e2bae3");
            metagameSaveData.UnlockPyreHeart("59c7dc06-d355-47c6-b1f9-5a54341d54ee");
            metagameSaveData.UnlockPyreHeart("69d7a5ad-8d6e-4fa6-897f-e152931a009a");
            metagameSaveData.UnlockFeature(MetagameSaveData.UnlockedFeature.SpChallenges);
        }
    }
    
    /// <summary>
    /// Pairs one save file name with the SaveData loaded for that run type and a JSON snapshot of
    /// it, so later saves can be compared with the last loaded or saved state.
    /// </summary>
    private sealed class SaveRunTypeData
    {
        // loaded data for each run type
        private SaveData saveData;
        public SaveData SaveData { get { return saveData; } }
        private string filename;
        public string Filename { get { return filename; } }

        public SaveRunTypeData(string filename)
        {
            this.filename = filename;
        }

        // json version of last loaded/saved savedata for comparison
        private SaveDataJson lastSavedJson = new SaveDataJson();
        public SaveDataJson LastSavedJson { get { return lastSavedJson; } }

        /// <summary>
        /// Updates the data and its snapshot together. Assigning saveData any other way would leave
        /// LastSavedJson describing older data.
        /// </summary>
        public void SetSaveData(SaveData saveDataNew)
        {
            saveData = saveDataNew;
            lastSavedJson.Set(saveDataNew);
        }
    }

    /// <summary>
    /// One slot per fixed run type, each with its file name resolved once when the manager is
    /// constructed.
    /// </summary>
    private readonly SaveRunTypeData singlePlayerSave = new SaveRunTypeData(RunTypeUtil.GetFileName(RunType.Class));
    private readonly SaveRunTypeData dailyChallengeSave = new SaveRunTypeData(RunTypeUtil.GetFileName(RunType.Daily));
    private readonly SaveRunTypeData malickaChallengeSave = new SaveRunTypeData(RunTypeUtil.GetFileName(RunType.MalickaChallenge));
    private readonly SaveRunTypeData regionRunSave = new SaveRunTypeData(RunTypeUtil.GetFileName(RunType.RegionRun));
    /// <summary>
    /// Share-code runs can have several slots. The 5 is only an initial capacity, and the list can
    /// grow past it.
    /// </summary>
    private readonly List<SaveRunTypeData> sharecodeSaves = new List<SaveRunTypeData>(5);
    private readonly SaveRunTypeData editorLaunchSave = new SaveRunTypeData(RunTypeUtil.GetFileName(RunType.EditorSaveGame));

    /// <summary>
    /// Stays None, with an empty share code, until set. Together these two fields pick out which
    /// slot is active.
    /// </summary>
    private RunType activeRunType = RunType.None;
    private string activeSharecode = string.Empty;
    
    /// <summary>
    /// Signals exposed as get-only properties cannot be replaced by other code. The public field
    /// signals can be reassigned.
    /// </summary>
    public LansaLix.Signal<GoldChangedSignalData> goldChangedSignal { get; } = new LansaLix.Signal<GoldChangedSignalData>();
    public Signal xpChangeSignal = new Signal();
    public LansaLix.Signal<PyreHPChangedSignalData> pyreHPChangedSignal { get; } = new LansaLix.Signal<PyreHPChangedSignalData>();
    public LansaLix.Signal pyreActivatedSignal { get; } = new LansaLix.Signal();
    public Signal enabledDlcChangedSignal = new Signal();
    public Signal metagameSaveDataLoadedSignal = new Signal();
    public LansaLix.Signal<DragonsHoardChangedSignalData> dragonsHoardChangedSignal { get; } = new LansaLix.Signal<DragonsHoardChangedSignalData>();
    public LansaLix.Signal<int> dragonsHoardAmountChangedSignal = new LansaLix.Signal<int>();
    public Signal undoCountSignal = new Signal();
    public Signal undoFinishedSignal = new Signal();
    public Signal<int, int> forgePointsChangedSignal = new Signal<int, int>();
    public Signal<int, int> pyreAttackChangedSignal { get; } = new LansaLix.Signal<int, int>();

    [SerializeField] private List<CharacterData> trainStewards = new();
    [Space]
    [SerializeField, LocalizedTextKey] private string saveErrorTextKey = string.Empty;

    public Signal<string> cardRemovedSignal = new Signal<string>();
    public Signal<CardState> cardAddedSignal { get; } = new Signal<CardState>();

    /// <summary>
    /// Instant is 100 rather than 4. GetLocKey uses the member name, not the number, so Instant
    /// still maps to "GameSpeed_Instant".
    /// </summary>
    public enum GameSpeed
    {
        Normal = 0,
        Fast = 1,
        Ultra = 2,
        SuperUltra = 3,
        Instant = 100
    }

    /// <summary>
    /// These lists are readonly, so the same instances are kept for the manager's lifetime and only
    /// their contents change.
    /// </summary>
    private readonly List<CardState> tempMergedCardStates = new List<CardState>();
    private readonly List<CardState> tempGraftedCardStates = new List<CardState>();
    private readonly List<CardState> tempBoxedCardStates = new List<CardState>();
    private readonly List<CardState> pendingAddedCards = new List<CardState>();

    private List<CardData> startOfRunShowcaseCards = new List<CardData>(5);

    /// <summary>
    /// Pairs a start-of-run reward with the relic effect it came from.
    /// </summary>
    public struct StartOfRunReward
    {
        public GrantableRewardData rewardData;
        public IRelicEffect relicEffectSource;

        public StartOfRunReward(GrantableRewardData setRewardData, IRelicEffect setRelicEffectSource)
        {
            this.rewardData = setRewardData;
            this.relicEffectSource = setRelicEffectSource;
        }
    }

    private List<StartOfRunReward> startOfRunRewards = new List<StartOfRunReward>(5);

    private readonly Stopwatch runTimeAccumulator = new Stopwatch();
    private TimeSpan runTimeSleepTimeToSubstract = TimeSpan.Zero;

    private readonly List<IDeckNotifications> deckNotifications = new List<IDeckNotifications>();
    private readonly Dictionary<MetagameSaveData.TrackedValue, int> trackedValueTargets = new Dictionary<MetagameSaveData.TrackedValue, int>();

    private List<SoulHelper.SoulAssignment> previousSoulAssignments = new List<SoulHelper.SoulAssignment>();

    public enum VictoryType
    {
        None,
        Standard,
        TrueFinalBoss,
    }

    /// <summary>
    /// The builder is static, so every SaveManager instance and caller shares it. Its capacity of
    /// 64 grows as needed.
    /// </summary>
    public static class DeterminsimLog
    {
        public static StringBuilder stringBuilder = new StringBuilder(64);
    }
    
    #region ContinueRun
    /// <summary>
    /// Signal payload carrying the gold before and after a change. IsTotalReset marks a reset
    /// rather than an ordinary change.
    /// </summary>
    public struct GoldChangedSignalData
    {
        public int prevGold;
        public int newGold;
        public bool IsTotalReset;
    }

    public struct PyreHPChangedSignalData
    {
        public int newHP;
        public int totalHP;
        public int prevHP;
    }

    public struct DragonsHoardChangedSignalData
    {
        public int newAmount;
        public int cap;
        public int prevAmount;
    }
    
    public enum VictorySectionState
    {
        NotReached,
        TrueFinalBoss,
        Victory,
        RegionRunBoss,
    }

    private Dictionary<RandomMapDataContainer, List<MapNodeData>> toProcessRandomNodes = new Dictionary<RandomMapDataContainer, List<MapNodeData>>();

    /// <summary>
    /// Cuts desc at the first "last recorded" and searches only the part before it for
    /// "CheatCommand". "CheatCommand mismatch, last recorded X" returns true, while "Move mismatch,
    /// last recorded CheatCommand" returns false. A null desc throws.
    /// </summary>
    internal static bool IsCheatCommandMismatch(string desc)
    {
        int num = desc.IndexOf("last recorded");
        if (num >= 0)
        {
            desc = desc.Substring(0, num);
        }
        return desc.Contains("CheatCommand");
    }

    /// <summary>
    /// Resumes a saved run, or undoes within one. Undo and any in-battle continue rebuild the
    /// battle by replaying recorded entries. onRunLoaded is invoked once the run is ready: it is
    /// passed on directly on the quick paths, and invoked at the very end after a replay.
    /// </summary>
    private IEnumerator ContinueRunCoroutine(RunType runType, string sharecode, bool undo, bool visible, Action onRunLoaded)
    {
        GameStateManager gameStateManager = allGameManagers.GetGameStateManager();
        ReplayManager replayManager = allGameManagers.GetReplayManager();
        InputManager inputManager = allGameManagers.GetInputManager();
        SoundManager soundManager = allGameManagers.GetSoundManager();
        TimeScaleManager timeScaleManager = allGameManagers.GetTimeScaleManager();
        SaveManager saveManager = allGameManagers.GetSaveManager();

        if (!undo)
        {
            soundManager.StopMusic(saveManager.GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
            // With no saved run, the game state manager starts it, gets the callback directly, and
            // the coroutine ends.
            if (!HasRun(runType, sharecode, false))
            {
                Log.Info(LogGroups.Engine, "ContinueRun begin (new run)");
                gameStateManager.ContinueRun(runType, sharecode, onRunLoaded);
                Log.Info(LogGroups.Engine, "ContinueRun end (new run)");
                yield break;
            }
            SetActiveRunType(runType);
            SetActiveSharecode(sharecode);
            // Only a save taken in battle needs a replay. Any other sequence resumes directly.
            if (ActiveSaveData.GetGameSequence() != SaveData.GameSequence.InBattle)
            {
                Log.Info(LogGroups.Engine, "ContinueRun begin (no replay needed)");
                gameStateManager.ContinueRun(runType, sharecode, onRunLoaded);
                Log.Info(LogGroups.Engine, "ContinueRun end (no replay needed)");
                yield break;
            }
        }

        // The mode is set on the manager and in the log, so both see the replay as an undo or a
        // continue until it is cleared at the end.
        UndoMode undoMode = undo ? global::UndoMode.Undo : global::UndoMode.ContinueRun;
        Log.Info(LogGroups.Engine, $"{undoMode} begin (with replay)");
        UndoMode = undoMode;
        Log.SetGameUndoMode(UndoMode);

        // Copies the entries into a new list, so appending the in-battle entries does not change
        // the replay data. A continue replays everything recorded. An undo leaves out the
        // in-battle entries and trims entries from the end instead.
        List<string> replayEntries = new List<string>(GetReplayData().GetReplayEntries());
        if (!undo)
        {
            replayEntries.AddRange(GetReplayData().GetDuringBattleEntries());
        }
        // These counts are captured before the run is torn down and reloaded, and the counters are
        // written back after playback.
        int numEntriesToSkip = GetReplayData().GetNumEntriesUpUntilBattle();
        int numEntriesToTrim = undo ? GetReplayData().GetNumUndoEntriesToRemoveFromEnd() : 0;
        int numUndosUsedThisTurn = GetReplayData().GetNumUndosUsedThisTurn();
        int numRestartsUsedThisBattle = GetReplayData().GetNumRestartsUsedThisBattle();

        // An undo first leaves the current game, returns to the main menu and resets card
        // statistics. It waits until the menu is active and then three more frames before
        // reloading.
        if (undo)
        {
            gameStateManager.LeaveGame();
            screenManager.ReturnToMainMenu();
            allGameManagers.GetCardStatistics().ResetAllStats();
            yield return new WaitUntil(() => screenManager.GetScreenActive(ScreenName.MainMenu));
            yield return null;
            yield return null;
            yield return null;
        }

        // The loading task stays up while this flag is true. Clearing it near the end is what
        // dismisses the loading screen.
        bool loadingScreenUp = true;
        LoadingScreen.DisplayStyle displayStyle = visible ? LoadingScreen.DisplayStyle.Default : LoadingScreen.DisplayStyle.Hidden;
        LoadingScreen.AddTask(new LoadWaitPredicateTask(() => !loadingScreenUp, displayStyle, null), false);
        // The replay runs at time scale 100 with vsync off, an unlimited target frame rate and
        // physics stepped by script. The previous input mode, vsync count and frame rate are saved
        // here so they can be restored afterwards.
        timeScaleManager.SetTimeScale(TimeScaleType.ContinueUndo, 100f);
        InputDeviceType previousInputDeviceMode = inputManager.currentInputDeviceMode;
        inputManager.IsInputDeviceModeLocked = true;
        soundManager.SetSfxPaused(true);
        int previousVSyncCount = QualitySettings.vSyncCount;
        int previousTargetFrameRate = Application.targetFrameRate;
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;
        Physics.simulationMode = SimulationMode.Script;
        // A null callback is passed here because onRunLoaded must wait until the replay has
        // finished.
        gameStateManager.ContinueRun(runType, sharecode, null);
        yield return new WaitUntil(() => allGameManagers.GetGameCamera() != null);

        // The camera is paused for a hidden reload and unpaused during cleanup.
        allGameManagers.GetGameCamera().PauseGameCamera(!visible);
        yield return new WaitUntil(() => !LoadingScreen.HasTask<LoadScenarioAssets>(true));

        // Set only from the verification callback, which ends the wait below.
        bool replayDone = false;
        replayManager.StartPlayback(replayEntries, new ReplayManager.ReplayStartParams
        {
            verificationMode = undo ? ReplayManager.VerificationMode.Undo : ReplayManager.VerificationMode.ContinueRun,
            numEntriesToSkip = numEntriesToSkip,
            numEntriesToTrim = numEntriesToTrim,
            verificationCallback = (success, desc) =>
            {
                replayDone = true;
                if (!success)
                {
                    string activeSaveInitialBuildNumber = GetActiveSaveInitialBuildNumber();
                    // A failure is logged unless it is a cheat-command mismatch or, on a continue
                    // in a development build, the save's initial build number is set and differs
                    // from the current build.
                    bool isOlderBuildSave = CoreUtil.IsDevelopmentBuild() && !undo && !string.IsNullOrEmpty(activeSaveInitialBuildNumber) && activeSaveInitialBuildNumber != AppManager.BuildNumber;
                    if (!isOlderBuildSave && !IsCheatCommandMismatch(desc))
                    {
                        Log.Error(LogGroups.Engine, $"{undoMode} failed: [DDI] {desc}");
                    }
                }
            }
        });
        yield return new WaitUntil(() => replayDone);

        // Returns false only while a combat manager exists and the phase is something other than
        // EndOfCombat, PreCombat or MonsterTurn. With no combat manager, it counts as done.
        Func<bool> areBattleActionsDone = () =>
        {
            if (combatManager != null && (combatManager.GetCombatPhase() != CombatManager.Phase.EndOfCombat || !screenManager.GetScreenActive(ScreenName.Reward)) && combatManager.GetCombatPhase() != CombatManager.Phase.PreCombat && combatManager.GetCombatPhase() != CombatManager.Phase.MonsterTurn)
            {
                return combatManager.GetCombatPhase() == CombatManager.Phase.EndOfCombat;
            }
            return true;
        };
        // True while any hand card or temporary card is animating.
        Func<bool> areCardsAnimating = () =>
        {
            HandUI handUI = allGameManagers.GetHandUI();
            return (handUI != null && handUI.AreAnyCardsAnimating()) || CardAnimator.AreAnyTempCardsAnimating();
        };

        // Waits up to 5 seconds of unscaled time, so the 100x time scale does not shorten it, and
        // dismisses dialogs every frame.
        float startTime = Time.unscaledTime;
        while ((!areBattleActionsDone() || areCardsAnimating()) && Time.unscaledTime - startTime <= 5f)
        {
            replayManager.DismissDialogsAtEndOfContinueRun();
            yield return null;
        }
        // A timeout is only logged. The coroutine still finishes the cleanup.
        if (Time.unscaledTime - startTime > 5f)
        {
            Log.Error(LogGroups.Engine, $"{undoMode} timed out. Test for battle actions done needs to be fixed. [DDI] combatPhase {GameObjectUtil.OrNull<CombatManager>(combatManager)?.GetCombatPhase()}, cardsAnimating {areCardsAnimating()}");
        }

        // Writes the captured undo count back, adding one for an undo. For example, 2 undos this
        // turn become 3.
        ActiveSaveData.GetReplayData().SetUndosUsedThisTurn(undo ? (numUndosUsedThisTurn + 1) : numUndosUsedThisTurn);
        undoCountSignal.Dispatch();
        // An undo also counts towards the per-run total and saves at once.
        if (undo)
        {
            ActiveSaveData.GetReplayData().IncrementUndosUsedThisRun();
            Save(true, true);
        }
        ActiveSaveData.GetReplayData().SetRestartsUsedThisBattle(numRestartsUsedThisBattle);
        timeScaleManager.ClearTimeScale(TimeScaleType.ContinueUndo);
        // One frame passes after the time scale is cleared before the hand cards are refreshed.
        yield return null;

        cardManager?.RefreshHandCards(false, true);
        allGameManagers.GetHandUI()?.GetFocusedCardUI()?.ResetJuice();
        undoFinishedSignal.Dispatch();
        // Cleanup undoes everything set before the replay: the loading screen, undo mode, input
        // lock, paused SFX, vsync, frame rate, physics stepping and camera pause.
        loadingScreenUp = false;
        UndoMode = global::UndoMode.None;
        inputManager.ForceInputDeviceMode(previousInputDeviceMode);
        inputManager.IsInputDeviceModeLocked = false;
        soundManager.SetSfxPaused(false);
        QualitySettings.vSyncCount = previousVSyncCount;
        Application.targetFrameRate = previousTargetFrameRate;
        Physics.simulationMode = SimulationMode.FixedUpdate;
        GameObjectUtil.OrNull<CameraControls>(allGameManagers.GetGameCamera())?.PauseGameCamera(false);
        Log.SetGameUndoMode(global::UndoMode.None);
        Log.Info(LogGroups.Engine, $"{undoMode} end (with replay)");
        // The callback runs last, after every setting has been restored.
        onRunLoaded?.Invoke();
    }
    #endregion

    public enum SaveManagerUserState
    {
        /// <summary> Default state </summary>
        None,
        NoUser,
        UserLoading,
        UserLoaded,
    }
}

public static class GameSpeedHelpers
{
    /// <summary>
    ///     Determines the localization key for a given GameSpeed value
    /// </summary>
    /// <param name="gameSpeed">TimeScale of the game.</param>
    public static string GetLocKey(this SaveManager.GameSpeed gameSpeed)
    {
        return $"GameSpeed_{gameSpeed}";
    }
}
