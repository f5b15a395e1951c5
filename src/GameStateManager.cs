/*
 * Drives the life of a run: starting, confirming, continuing, progressing, ending and restarting
 * it by changing SaveManager state and queuing LoadingScreen tasks whose completion callbacks pick
 * the next screen. The collaborator managers arrive from the dependency injector through
 * NewProviderAvailable, and signal listeners are attached there and detached in OnDestroy. Most
 * new runs pass through ConfirmEraseRun, then reset the save and reach StartGame, which queues a
 * load task that resumes at the screen matching the saved game sequence. EndGame records results
 * and routes to credits, the game over screen, an endless loop or back to a hub. Update polls each
 * frame for a pending replay file path or run id from the app and for input inactivity.
 */
using LansaLix;
using LansaLix.Loading;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DepInjection;
using Logging = LansaLix.Logging;
using LansaLix.Networking;
using Audio = LansaLix.Audio;
using Analytics = LansaLix.Analytics;

/// <summary>
/// Registers itself with the injector as a provider in Start and also receives every other provider
/// as a client, so its manager fields stay null until the matching provider has been announced.
/// </summary>
public class GameStateManager : MonoBehaviour, IProvider, IClient
{
    /// <summary>
    /// Localization keys for dialog texts, set in the inspector. For each pair with a WinStreak
    /// variant, LocalizeConfirmationMessageWithWinstreak uses the variant only when the active run
    /// type has a win streak longer than zero.
    /// </summary>
    [SerializeField, LocalizedTextKey]
    string confirmAbandonRunKey;
    [SerializeField, LocalizedTextKey]
    string confirmAbandonRunWinStreakKey;
    [SerializeField, LocalizedTextKey]
    string confirmAbandonQuickRestartKey;
    [SerializeField, LocalizedTextKey]
    string confirmAbandonQuickRestartWinStreakKey;
    [SerializeField, LocalizedTextKey]
    string confirmAbandonDailyRunKey;
    [SerializeField, LocalizedTextKey]
    string confirmAbandonSharecodeRunKey;
    [SerializeField, LocalizedTextKey]
    string confirmContinueDailyRunKey;
    [SerializeField, LocalizedTextKey]
    string confirmContinueSharecodeRunKey;
    [SerializeField, LocalizedTextKey]
    string confirmFollowDeepLinkChallengeKey;
    [SerializeField, LocalizedTextKey]
    string confirmFollowDeepLinkDailyKey;
    [SerializeField, LocalizedTextKey]
    string confirmFollowDeepLinkRunResultKey;
    [SerializeField, LocalizedTextKey]
    string leaveBattleForDeepLinkWarningKey;

    [Space]
    [SerializeField]
    ClassData ftueMainClass;
    [SerializeField]
    ClassData ftueSubClass;
    /// <summary>
    /// Filled by NewProviderAvailable; OnDestroy uses null-conditional access on the save and
    /// screen managers because either may never have been provided.
    /// </summary>
    private SaveManager saveManager;
    private CardStatistics cardStatistics;
    private ScreenManager screenManager;
    private SoundManager soundManager;
    private PlayerManager playerManager;
    private ReplayManager replayManager;


    /// <summary>
    /// Captured through each dialog's dialogInstantiated hook, because these dialogs set
    /// closeAutomatically to false and their button callbacks must close them explicitly.
    /// </summary>
    private Dialog confirmAbandonRunDialog;
    private Dialog confirmContinueRunDialog;

    /// <summary>
    /// Latched true by HandleScreenChanged the first time the main menu is active, and never reset;
    /// until then replay files and run ids from the app are left pending.
    /// </summary>
    private bool _hasMainMenuEverBeenShown = false;
    /// <summary>
    /// Static, so any code can read whether a FTUE scope is open; it is written only by the
    /// FtueSequenceActive struct.
    /// </summary>
    public static bool IsFtueSequenceActive;
    /// <summary>
    /// Starts true so the first StartGame of a run type that allows player stats refreshes friend
    /// stats; later starts refresh again only while the stats manager reports a retrieval error.
    /// </summary>
    bool shouldDownloadPlayerStats = true;

    /// <summary>
    /// Dispatched from the start-game load task with the save's run type, after class assets have
    /// finished loading.
    /// </summary>
    public Signal<RunType> runStartedSignal = new Signal<RunType>();
    public Signal submitChallengeSignal = new Signal();
    public enum EndGameReason
    {
        Victory,
        Defeat
    }

    /// <summary>
    /// Every provider that implements IActivityState, each added at most once; the InnerTrigger
    /// methods notify all of them about Class runs.
    /// </summary>
    List<IActivityState> activityStates = new List<IActivityState>();

    /// <summary>
    /// Scope guard for the static FTUE flag: SetActive sets it and returns the struct so it can be
    /// used in a using statement, and Dispose clears it. The flag is a plain bool, not a count, so
    /// nested scopes end at the first Dispose.
    /// </summary>
    public struct FtueSequenceActive : IDisposable
    {
        public FtueSequenceActive SetActive()
        {
            GameStateManager.IsFtueSequenceActive = true;
            return this;
        }

        public void Dispose()
        {
            GameStateManager.IsFtueSequenceActive = false;
        }
    }

    /// <summary>
    /// The ReturnToStartScreen lambda reads screenManager when it is called, not when it is
    /// assigned, so it works once the screen manager has been injected later.
    /// </summary>
    void Start()
    {
        DepInjector.AddProvider(this);
        LansaLix.AppManager.PlatformServices.PlayerSigningOut += HandlePlayerSigningOut;
        LansaLix.AppManager.PlatformServices.ReturnToStartScreen = () => screenManager.ReturnToStartScreen();
    }

    /// <summary>
    /// Undoes each registration made in Start and each listener added in NewProviderAvailable, and
    /// clears the platform delegate so it no longer points at this destroyed object.
    /// </summary>
    void OnDestroy()
    {
        DepInjector.Remove<GameStateManager>(this);
        saveManager?.pyreHPChangedSignal.RemoveListener(HandleTowerHPChanged);
        screenManager?.screenChangedSignal.RemoveListener(HandleScreenChanged);
        LansaLix.AppManager.PlatformServices.PlayerSigningOut -= HandlePlayerSigningOut;
        LansaLix.AppManager.PlatformServices.ReturnToStartScreen = null;
    }

    /// <summary>
    /// The first two checks consume their AppManager value once handled, so each pending replay
    /// path or run id is acted on at most once.
    /// </summary>
    void Update()
    {
        CheckForReplayFilePathToStart();
        CheckForRunIdForRunSummary();
        CheckForPaxDemoInactivity();
    }

    /// <summary>
    /// Without autoConfirm the old run goes through ConfirmEraseRun and, once confirmed or when no
    /// old run exists, ResetOldRunAndStartNextRun records its defeat and wipes it. With autoConfirm
    /// both the dialog and that tracking and reset are skipped; a region run with an existing save
    /// still checks for newly unlocked souls first.
    /// </summary>
    public void StartNewRun(RunType runType, string sharecode = "", Action onRunLoaded = null, bool autoConfirm = false)
    {
        if (autoConfirm == false)
        {
            // Confirm the player is ok erasing someone else's existing run.
            ConfirmEraseRun(runType, sharecode, () =>
            {
                ResetOldRunAndStartNextRun(runType, sharecode);
            });
        }
        // Otherwise just start next run and check for soul savior unlocks
        else if (runType == RunType.RegionRun && saveManager.HasRun(RunType.RegionRun, ""))
        {
            saveManager.CheckForNewlyUnlockedSouls(false);
            InnerStartNextRun(runType, sharecode);
        }
        else
        {
            InnerStartNextRun(runType, sharecode);
        }
    }

    /// <summary>
    /// Only Share and Daily run types show a dialog; for any other run type this only sets the
    /// active run type. Button 1 continues the saved run through its replay, while button 2 and the
    /// close control both close the dialog and open the matching challenge listing instead.
    /// </summary>
    public void ContinueExistingRun(RunType runType, string sharecode = "", Action onRunLoaded = null)
    {
        saveManager.SetActiveRunType(runType);
        if (runType == RunType.Share)
        {
            // Pop up a dialog asking if you're sure you want to continue Custom Challenge.
            var continueRunDialogData = new Dialog.Data()
            {
                content = confirmContinueSharecodeRunKey.Localize(),
                button1Text = "ScreenChallengeDetails_ContinueRun".Localize(),
                button2Text = "ScreenStartRunDialog_ViewChallenges".Localize(),
                button2ControlMapping = InputManager.Controls.Close,
                hideButtonHints = true,
                closeAutomatically = false,
                dialogInstantiated = (d) => confirmContinueRunDialog = d,
                callback1 = () =>
                {
                    // On platforms supporting MuteMusicOnTransitions the Mute snapshot is applied
                    // before the saved run is loaded.
                    if(LansaLix.AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
                    {
                        soundManager.TransitionToSnapshot("Mute", float.MinValue);
                    }

                    saveManager.ContinueRunWithReplay(runType, sharecode, onRunLoaded, false);
                },
                callback2 = () =>
                {
                    confirmContinueRunDialog.Close(false);
                    // The recently seen sharecodes are passed so the challenge listing request can
                    // take them into account.
                    var seenSharecodes = saveManager.GetRecentSharecodes();
                    ShowCommunityChallengeDetails(seenSharecodes);
                },
                callbackClose = (Dialog d) => {
                    //Treat ESC as the same as viewing challenges, to match how ESC is handled on the New Run Confirmation box    
                    confirmContinueRunDialog.Close(false);
                    var seenSharecodes = saveManager.GetRecentSharecodes();
                    ShowCommunityChallengeDetails(seenSharecodes);
                }
            };

            screenManager.ShowDialog(continueRunDialogData);
        }
        else if (runType == RunType.Daily)
        {
            // Same flow as the Share dialog, but the second button and the close control lead to
            // the daily challenge details, which are fetched from the network.
            var continueRunDialogData = new Dialog.Data()
            {
                content = confirmContinueDailyRunKey.Localize(),
                button1Text = "ScreenChallengeDetails_ContinueRun".Localize(),
                button2Text = "ScreenRunSummary_ViewChallenge".Localize(),
                button2ControlMapping = InputManager.Controls.Close,
                hideButtonHints = true,
                closeAutomatically = false,
                dialogInstantiated = (d) => confirmContinueRunDialog = d,
                callback1 = () =>
                {
                    if (LansaLix.AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
                    {
                        soundManager.TransitionToSnapshot("Mute", float.MinValue);
                    }

                    saveManager.ContinueRunWithReplay(runType, sharecode, onRunLoaded, false);
                },
                callback2 = () =>
                {
                    confirmContinueRunDialog.Close(false);
                    ShowDailyChallengeDetails();
                },
                callbackClose = (Dialog d) => {
                    //Treat ESC as the same as viewing challenges, to match how ESC is handled on the New Run Confirmation box
                    confirmContinueRunDialog.Close(false);
                    ShowDailyChallengeDetails();
                }
            };

            screenManager.ShowDialog(continueRunDialogData);
        }
    }

    /// <summary>
    /// The order matters: the FTUE flag is updated first so InnerStartNextRun does not send the
    /// player back to the FTUE, and the old run's defeat is tracked from its replay data before
    /// ResetSave wipes that data.
    /// </summary>
    void ResetOldRunAndStartNextRun(RunType runType, string sharecode)
    {
        saveManager.SetFtueScenarioSeenIfAdvanced();
        
        if(runType == RunType.RegionRun)
        {
            saveManager.CheckForNewlyUnlockedSouls(false);
        }

        // Random-random-random needs both the maximum ascension level and the flag in the starting
        // conditions; flawless needs zero undos and zero restarts, so a run with one undo and no
        // restarts is not flawless.
        var isRandomRandomRandom = saveManager.GetAscensionLevel() == MetagameSaveData.MAX_ASCENSION_LEVEL && saveManager.GetStartingConditions().IsRandomRandomRandom;
        var isFlawlessRun = saveManager.GetReplayData().GetNumUndosUsedThisRun() == 0 && saveManager.GetReplayData().GetNumRestartsUsedThisRun() == 0;
        saveManager.TrackClassDefeat(false, isRandomRandomRandom, isFlawlessRun);
        saveManager.ResetSave();

        InnerStartNextRun(runType, sharecode);
    }

    /// <summary>
    /// Music stops using the balance data's cross-fade time before any loading starts. Once the
    /// FTUE has been seen, a blocking asset task shows the setup screen, SoulSaviorRunSetup for
    /// region runs and RunSetup otherwise; before that, the run starts straight away from the two
    /// inspector classes with isFtue set.
    /// </summary>
    void InnerStartNextRun(RunType runType, string sharecode)
    {
        soundManager.StopMusic(saveManager.GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
        if (saveManager.GetHasSeenFtueScenario())
        {
            LoadingScreen.AddTask(new LoadClassSelectionAssets(AssetLoadingManager.LoadLayer.RunSetup, () =>
            {
                if (runType == RunType.RegionRun)
                {
                    screenManager.ShowScreen(ScreenName.SoulSaviorRunSetup);
                }
                else
                {
                    screenManager.ShowScreen(ScreenName.RunSetup);
                }
            }), 
            blocking:true);
        }
        else
        {
            //Run FTUE Scenario
            StartingConditions startingConditions = new StartingConditions();
            // Both classes are set with a second argument of 0, and the class levels and unlocks
            // are copied from the metagame save so the scripted run uses the player's current
            // unlocks.
            startingConditions.SetMainClass(ftueMainClass.GetID(), 0);
            startingConditions.SetSubClass(ftueSubClass.GetID(), 0);
            startingConditions.SetClassLevelsAndUnlocks(saveManager.CreateStartingConditionClassLevelsAndUnlocks());
           
            StartRun(runType, sharecode, startingConditions, true);
        }
    }

    /// <summary>
    /// Copies each starting condition into a freshly reset save, calls SetupRun after all of them
    /// are set, records analytics, then queues the game load and notifies activity states. The
    /// ascension level and class titles are logged, and a class id that FindClassData cannot
    /// resolve is logged as RANDOM.
    /// </summary>
    public void StartRun(RunType runType, string sharecode, StartingConditions startingConditions, bool isFtue)
    {
        var mainClassData = saveManager.GetAllGameData().FindClassData(startingConditions.ClassId);
        var subClassData = saveManager.GetAllGameData().FindClassData(startingConditions.SubclassId);

        var mainClassTitle = mainClassData?.GetTitle() ?? "RANDOM";
        var subClassTitle = subClassData?.GetTitle() ?? "RANDOM";

        Logging.Log.Info(Logging.LogGroups.Gameplay, $"Selected class {mainClassTitle}, subclass {subClassTitle}, ascension level {startingConditions.AscensionLevel}");
        saveManager.ResetSave(runType, sharecode);
        saveManager.SetActiveRunType(runType);
        saveManager.SetRegionRunDifficultyTier(startingConditions.GetRegionRunDifficultyTier());
        saveManager.SetClassLevelsAndUnlocks(startingConditions.GetUnlockInfoCopy());
        saveManager.SetSpChallenge(startingConditions.SpChallengeId);
        saveManager.AddMutatorsById(startingConditions.Mutators);
        saveManager.LoadSoulsFromStartingConditions(startingConditions);
        saveManager.LoadClassesFromStartingConditions(startingConditions);
        saveManager.SetAscensionLevel(startingConditions.AscensionLevel);
        saveManager.SetRunDLCs(startingConditions.EnabledDlcs);
        // A random pyre heart keeps the chosen character id and passes "random" as the second
        // argument; QuickRestart instead passes "random" for both.
        saveManager.SetActiveSavePyreCharacter(startingConditions.PyreCharacterId, startingConditions.IsRandomPyreHeart ? "random" : "");
        saveManager.SetIsFtueRun(isFtue);

        saveManager.SetupRun();
        AnalyticsTrackRunStart(saveManager);
        StartGame(runType, sharecode);
        InnerTriggerStartRun(runType);
    }

    /// <summary>
    /// The save advances the endless loop first, so the scenario that GoToNextScenario reads after
    /// class assets load belongs to the new loop.
    /// </summary>
    public void LoopEndlessRun()
    {
        saveManager.LoopEndlessRun();

        LoadingScreen.AddTask(new LoadClassAssets(LoadingScreen.DisplayStyle.FullScreen, () =>
        {
            GoToNextScenario(null);
        }));
    }


    /// <summary>
    /// After battle intro assets load, the intro screen is skipped if a LoadEndGame task is queued,
    /// so a run that ended meanwhile does not show the intro. The activation callback is registered
    /// before ShowScreen so onRunLoaded fires on this activation.
    /// </summary>
    public void GoToNextScenario(System.Action onRunLoaded)
    {
        LoadingScreen.AddTask(new LoadBattleIntroAssets(saveManager.GetCurrentScenarioData(), LoadingScreen.DisplayStyle.FullScreen, () =>
        {
            if (!LoadingScreen.HasTask<LoadEndGame>())
            {
                screenManager.OnScreenActivated(ScreenName.BattleIntro, (IScreen _) =>
                {
                    onRunLoaded?.Invoke();
                }); 
                screenManager.ShowScreen(ScreenName.BattleIntro);
            }
        }));
    }

    /// <summary>
    /// A missing scenario at the current distance, meaning the end of the list, or a TrueFinalBoss
    /// spawn pattern both loop the endless run; any other scenario simply loads next.
    /// </summary>
    public void ProgressEndlessRun()
    {
        var scenarioData = saveManager.GetScenarioData(saveManager.GetCurrentDistance());
        if(scenarioData == null || scenarioData.GetSpawnPattern().GetBossType() == SpawnPatternData.BossType.TrueFinalBoss)
        {
            LoopEndlessRun();
        }
        else
        {
            GoToNextScenario(null);
        }
    }


    /// <summary>
    /// Music stops first because both branches change screens. When the current distance requires a
    /// region choice, the sequence is saved as RegionSelection, so a reload also resumes there, and
    /// the selection screen animates the visited regions; otherwise the map opens.
    /// </summary>
    public void ProgressRegionRun()
    {
        int distance = saveManager.GetCurrentDistance();
        soundManager.StopMusic(saveManager.GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
        
        if (RegionRunSetupHelper.IsRegionSelectionRequiredForDistance(distance))
        {
            saveManager.SetGameSequence(SaveData.GameSequence.RegionSelection);
            screenManager.SetScreenActive(ScreenName.RegionSelection, true, screen =>
            {
                if (screen is not RegionSelectionScreen regionSelectionScreen)
                {
                    return;
                }

                var visitedRegions = saveManager.GetVisitedRegions();

                // A null or empty visited list leaves the selection screen without any indicator
                // changes or animations.
                if(visitedRegions.IsNullOrEmpty())
                {
                    return;
                }

                // For visited regions [2, 0, 4], regions 2 and 0 lose the locked indicator on the
                // final boss button without animation, and region 4, the last one visited, plays
                // the unlocked animation there and the cleared animation on its own button.
                for(int i = 0; i < visitedRegions.Count - 1; ++i)
                {
                    regionSelectionScreen.FinalBossButton.SetRegionLockedIndicator(visitedRegions[i], false);
                }

                regionSelectionScreen.FinalBossButton.PlayRegionUnlockedAnim(visitedRegions[visitedRegions.Count - 1]);
                regionSelectionScreen.RegionButtons[visitedRegions[visitedRegions.Count - 1]].PlayRegionClearedAnim();

            });
        }
        else
        {
            screenManager.OpenMap(saveManager.IsRegionRun);
        }
    }

    /// <summary>
    /// Rewards and the trial are generated after SetDistance so they belong to the new region's
    /// start distance, and the node is reset between them. The region is marked visited and the
    /// sequence set to LeavingBattle before anything else.
    /// </summary>
    public void MoveRegionRunToRegion(int regionIndex)
    {
        int regionStartDistance = RegionRunSetupHelper.GetRegionStartDistance(regionIndex);
        saveManager.SetRegionVisited(regionIndex);
        saveManager.SetGameSequence(SaveData.GameSequence.LeavingBattle);

        saveManager.GetRunState().SetDistance(regionStartDistance);

        saveManager.GenerateRewardsForCurrentDistance();
        
        Logging.Log.Debug(Logging.LogGroups.Gameplay, $"Now at node distance: {regionStartDistance}");
        saveManager.ResetNode();
        RegionRunSetupHelper.GenerateTrialBasedOnRunDistance(saveManager);
    }

    /// <summary>
    /// Falls back to StartNewRun with its default confirmation when the save has no run for this
    /// type and sharecode.
    /// </summary>
    public void ContinueRun(RunType runType, string sharecode = "", Action onRunLoaded = null)
    {
        if (saveManager.HasRun(runType, sharecode) == false)
        {
            StartNewRun(runType, sharecode);
            return;
        }
        StartGame(runType, sharecode, onRunLoaded);
    }

    /// <summary>
    /// The active run type and sharecode are set before the story, soul assignments, player and
    /// replay managers are prepared, since those read the save. The load itself runs later inside a
    /// loading task.
    /// </summary>
    public void StartGame(RunType runType, string sharecode, Action onRunLoaded = null)
    {
        if (RunTypeUtil.AllowPlayerStats(runType))
        {
            // The flag is cleared before the refresh call, so a refresh that fails is retried on a
            // later start only through ErrorRetrievingStats.
            if (shouldDownloadPlayerStats || LansaLix.AppManager.PlayerStatsManager.ErrorRetrievingStats)
            {
                shouldDownloadPlayerStats = false;
                LansaLix.AppManager.PlayerStatsManager.RefreshFriendStats();
            }
        }
        saveManager.SetActiveRunType(runType);
        saveManager.SetActiveSharecode(sharecode);
        saveManager.StoryManager.LoadCurrent();
        saveManager.ClearPreviousSoulAssignments();
        playerManager.OnStartGame(saveManager);
        replayManager.OnStartGame();
        LansaLix.AppManager.PlatformServices.MultiplayerActivity.SetActiveRunType(runType);

        // On success the caller's callback runs first, then the Spoils music plays if the save
        // resumes at post-combat rewards; on failure the error is logged and the main menu is
        // shown if needed.
        LoadingScreenAddStartGameTask(runType, sharecode, () =>
        {
            onRunLoaded?.Invoke();
            if(saveManager.GetGameSequence() == SaveData.GameSequence.BattlePostCombatRewards)
            {
                soundManager.PlayMusic("Spoils");
            }
        },
        () => { OnFailedToLoadSaveGame(runType, sharecode); });

        // Runs right after queuing the load task, before that task completes, so the cheat flag is
        // cleared for the run being loaded.
        SaveManager.WasDevCheatUsed = false;
        saveManager.DumpCheatState();
    }

    /// <summary>
    /// The file name is derived from the run type and sharecode, and the main menu is shown only
    /// when no full screen is already on top.
    /// </summary>
    private void OnFailedToLoadSaveGame(RunType runType, string sharecode)
    {
        SaveManager.LogFileIOError(new Exception($"Failed to load {runType}-{sharecode}"), "SaveManager_SaveErrorText", RunTypeUtil.GetFileName(runType, sharecode));
        GoToMainMenuIfNecessaryOnNetworkErrorOrCancel();
    }

    /// <summary>
    /// Outside a battle the whole run is saved; mid-battle only the run time is pushed and the
    /// accumulator reset, so this call does not write the battle state.
    /// </summary>
    public void LeaveGame()
    {
        DeleteMultiplayerActivity(saveManager.GetRunType());
        replayManager.StopPlayback();
        if(saveManager.GetGameSequence() != SaveData.GameSequence.InBattle)
        {
            saveManager.Save(true);
        }
        else
        {
            SaveAndResetRunTimeAccumulator();
        }
    }

    /// <summary>
    /// Each of the four run-flow screens first loses every registered callback and is then
    /// deactivated, so a terminated run leaves none of them showing or holding callbacks.
    /// </summary>
    void CleanUpScreensOnRunTermination()
    {
        screenManager.ClearAllCallbacks(ScreenName.RunOpening);
        screenManager.ClearAllCallbacks(ScreenName.Reward);
        screenManager.ClearAllCallbacks(ScreenName.EndlessMutatorDraft);
        screenManager.ClearAllCallbacks(ScreenName.StoryEvent);

        screenManager.SetScreenActive(ScreenName.RunOpening, false);
        screenManager.SetScreenActive(ScreenName.Reward, false);
        screenManager.SetScreenActive(ScreenName.EndlessMutatorDraft, false);
        screenManager.SetScreenActive(ScreenName.StoryEvent, false);
    }

    /// <summary>
    /// Returns early when the run is already over, which also ignores repeated calls, or when the
    /// sequence is Initial right after a restart. The flags, distance and challenge are read before
    /// Save and the later ResetSave change the save, and only a defeat during a battle counts as
    /// the player losing.
    /// </summary>
    public void EndGame(EndGameReason endGameReason)
    {
        if (!saveManager.IsAlive())
        {
            return;
        }
        else if (saveManager.GetGameSequence() == SaveData.GameSequence.Initial)
        {
            Debug.LogWarning("Aborting EndGame because we just restarted the run.");
            return;
        }

        var playerLost = false;
        var victory = endGameReason == EndGameReason.Victory;
        var currentChallenge = saveManager.GetSpChallengeData();

        if (saveManager.GetGameSequence() == SaveData.GameSequence.InBattle && victory == false)
        {
            playerLost = true;
            saveManager.BattleLost();
        }

        CleanUpScreensOnRunTermination();

        var isRandomRandomRandom = saveManager.GetAscensionLevel() == MetagameSaveData.MAX_ASCENSION_LEVEL && saveManager.GetStartingConditions().IsRandomRandomRandom;
        var isFlawlessRun = saveManager.GetReplayData().GetNumUndosUsedThisRun() == 0 && saveManager.GetReplayData().GetNumRestartsUsedThisRun() == 0;
        int currentDistance = saveManager.GetCurrentDistance();
        // A victory in an endless run continues into the next loop instead of showing the game
        // over screen.
        bool isContinuingEndlessRun = victory && saveManager.IsEndlessRun;
        saveManager.Save(true);
        saveManager.ResetRunTimeAccumulator();
        // GameOver is set after saving, so the saved file keeps the sequence the run ended in
        // while the live state is GameOver.
        saveManager.SetGameSequence(SaveData.GameSequence.GameOver);

        UpdateEndGameRunStats(victory);

        replayManager.OnEndGame(saveManager.GetScore());

        RunType currentRunType = saveManager.GetRunType();
        DeleteMultiplayerActivity(currentRunType);

        saveManager.TrackRunResults();

        // Filled by the network error callback only for FailedToSaveRun, with a multiplayer or
        // single player message. Nothing is sent while a replay is playing back or an endless run
        // continues.
        string notification = null;
        if (!isContinuingEndlessRun && !replayManager.IsPlayingBackAReplay())
        {
            soundManager.StopMusic(saveManager.GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
            saveManager.SendToNetwork(null, (error, errorCode) =>
            {
                if (errorCode == RunHistory.ErrorCode.FailedToSaveRun)
                {
                    notification = RunTypeUtil.IsMultiplayer(currentRunType)
                        ? "Message_RunHistoryMultiplayerSaveFailed".Localize()
                        : "Message_RunHistorySaveFailed".Localize();
                }
            });
        }

        // Covers a run ended at distance 0 without a battle loss or victory, for example a defeat
        // from pyre HP reaching 0 outside battle before the first battle. Such a run is wiped and
        // the player goes back to challenge details or a hub, with no game over screen.
        if (!playerLost && currentDistance == 0 && !victory && !saveManager.IsEndlessRun)
        {
            saveManager.SetFtueScenarioSeenIfAdvanced(); // set this otherwise we will go back to FTUE if you lose in scenario 1
            // Captured before ResetSave so the challenge details can still be reopened after the
            // save is wiped.
            string currentChallengeId = saveManager.GetChallengeOrShareId();

            saveManager.TrackClassDefeat(false, isRandomRandomRandom, isFlawlessRun);
            saveManager.ResetSave();

            ShowNotification(notification, () =>
            {
                LoadingScreen.AddTask(new UnloadAssetsAtEndOfRun(LoadingScreen.DisplayStyle.FullScreen, () =>
                {
                    if (currentChallengeId != null)
                    {
                        screenManager.ShowChallengeDetailsScreen(screen =>
                        {
                            // NOTE: We're re-downloading the full challenge data here instead of just loading
                            // it from the saveData.
                            (screen as ChallengeDetailsScreen).FetchChallenge(currentRunType, currentChallengeId, false);
                        });
                    }
                    else
                    {
                        // Malicka challenges return to the dimensional portal with the challenge
                        // read before the save changed, region runs return to the rift station,
                        // and every other run type returns to the main menu.
                        switch (currentRunType)
                        {
                            case RunType.MalickaChallenge:
                                screenManager.ReturnToDimensionalPortal(currentChallenge);
                                break;
                            case RunType.RegionRun:
                                screenManager.ReturnToRiftStation();
                                break;
                            default:
                                screenManager.ReturnToMainMenu();
                                break;
                        }
                    }
                }));
            });
        }
        else
        {
            // Analytics record the end here only, not in the distance-0 branch. The activity
            // states are notified right away, while the credits or game over screens wait until
            // any notification dialog is dismissed.
            saveManager.AnalyticsTrackRunEnd(victory, playerLost);
            ShowNotification(notification, () =>
            {
                LansaLix.AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();

                if(ShouldShowCreditsAfterEndGame(victory, currentRunType))
                {
                        LoadingScreen.AddTask(new UnloadAssetsAtEndOfRun(LoadingScreen.DisplayStyle.FullScreen, () =>
                        {
                            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.Credits);
                            screenManager.ShowScreen(ScreenName.Credits, (screen) =>
                            {
                                (screen as CreditsScreen).SetCreditsCompletedAction(() => {
                                    HandleGameOver(victory, isContinuingEndlessRun);
                                });
                            });
                        }));
                }
                else
                {
                    HandleGameOver(victory, isContinuingEndlessRun);
                } 
            });

            if (victory)
            {
                InnerTriggerWinRun(currentRunType);
            }
            else
            {
                InnerTriggerFailedRun(currentRunType);
            }
        }
    }

    /// <summary>
    /// All five must hold: a victory, a TrueFinalBoss victory type, a Class run, at least the
    /// maximum ascension level and credits not yet seen. For example, a first true final boss win
    /// of a Class run at maximum ascension shows the credits once, and later wins skip them.
    /// </summary>
    private bool ShouldShowCreditsAfterEndGame(bool victory, RunType currentRunType)
    {
        return victory
                && saveManager.GetVictoryTypeAfterGameOver() == SaveManager.VictoryType.TrueFinalBoss
                && currentRunType == RunType.Class
                && saveManager.GetAscensionLevel() >= MetagameSaveData.MAX_ASCENSION_LEVEL
                && !saveManager.HasSeenOneTimeMessage(OneTimeMessage.Credits);
    }

    /// <summary>
    /// A null notification runs onComplete immediately; otherwise it runs when the notification
    /// dialog finishes.
    /// </summary>
    private void ShowNotification(string notification, Action onComplete)
    {
        if (notification != null)
        {
            screenManager.ShowNotificationDialog(notification, onComplete);
        }
        else
        {
            onComplete?.Invoke();
        }
    }

    /// <summary>
    /// Continuing endless runs loop straight into the next scenario. Otherwise assets are unloaded
    /// before the game over screen shows, defeats play the lose stinger, the screen's finish
    /// callback finishes the run in the save, and completion stops battle-end effects.
    /// </summary>
    private void HandleGameOver(bool victory, bool isContinuingEndlessRun)
    {
        LansaLix.AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
        if (isContinuingEndlessRun)
        {
            LoopEndlessRun();
        }
        else
        {
            LoadingScreen.AddTask(new UnloadAssetsAtEndOfRun(LoadingScreen.DisplayStyle.FullScreen, () =>
            {
                screenManager.ShowScreen(ScreenName.GameOver, (screen) =>
                {
                    if (!victory)
                    {
                        soundManager.PlaySfx("BattleLoseStinger", priority: Audio.AudioSfxPriority.MustPlay);
                    }
                    
                    (screen as GameOverScreen).AddFinishCallback(FinishRun);
                });
                screenManager.OnScreenCompleted(ScreenName.GameOver, (IScreen screen) => 
                {
                    FinishGameOver();
                });
            }));
        }
    }

    private void FinishGameOver()
    {
        soundManager.StopAllSfxByTag("battle_end");
    }

    public void FinishRun()
    {
        saveManager.FinishRun();
    }

    /// <summary>
    /// The erase confirmation uses the challenge's sharecode or id as the key. The old run's defeat
    /// is tracked before the save is reset for the challenge, and Daily runs store the challenge's
    /// start time.
    /// </summary>
    public void StartChallengeRun(RunType challengeType, ChallengeData challengeData)
    {
        ConfirmEraseRun(challengeType, challengeData.GetSharecodeOrID(), () =>
        {
            var isRandomRandomRandom = saveManager.GetAscensionLevel() == MetagameSaveData.MAX_ASCENSION_LEVEL &&
                                       saveManager.GetStartingConditions().IsRandomRandomRandom;
            var isFlawlessRun = saveManager.GetReplayData().GetNumUndosUsedThisRun() == 0 &&
                                saveManager.GetReplayData().GetNumRestartsUsedThisRun() == 0;

            saveManager.TrackClassDefeat(false, isRandomRandomRandom, isFlawlessRun);

            saveManager.ResetSave(challengeType, challengeData.GetSharecodeOrID());

            if (challengeType == RunType.Daily)
            {
                saveManager.SetDailyChallengeStartDate(challengeData.GetStartTime());
            }

            // If SetChallenge fails, the save has already been reset and the player only sees a
            // load-failed notification; no game starts.
            if (saveManager.SetChallenge(challengeData, challengeType) == true)
            {
                AnalyticsTrackRunStart(saveManager);

                if(LansaLix.AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
                {
                    soundManager.TransitionToSnapshot("Mute", float.MinValue);
                }

                StartGame(challengeType, challengeData.GetSharecodeOrID());
                return;
            }
            else
            {
                screenManager.ShowNotificationDialog("Message_ChallengeLoadFailed".Localize(), null);
            }
        });
    }

    /// <summary>
    /// Appending with += yields a new delegate, so the caller's callback runs first and the rich
    /// presence update second; when onRunLoaded is null the update alone remains. Once class assets
    /// load, the branches are tested in order, so an earlier matching state wins: region selection,
    /// in battle, battle intro, run over, any other saved sequence, then a fresh run.
    /// </summary>
    void LoadingScreenAddStartGameTask(RunType runType, string sharecode, Action onRunLoaded, Action onFailed)
    {
        onRunLoaded += () => 
        {
            saveManager.manualRichPresenceUpdateSignal?.Dispatch();
        };

        LoadingScreen.AddTask(new LoadClassAssets(LoadingScreen.DisplayStyle.FullScreen, () =>
        {
            //We need to wait on AssetBundles to finish loading classes before this can be published, but we can make the change in the SaveManager slightly earlier
            runStartedSignal?.Dispatch(saveManager.GetRunType());
            saveManager.RestartRunTimeAccumulator();
            AddMultiplayerActivity(runType, sharecode);
            if (this.saveManager.GetGameSequence() == SaveData.GameSequence.RegionSelection)
            {
                saveManager.StartLoad(runType, sharecode, success =>
                {
                    if (success)
                    {
                        screenManager.OnScreenActivated(ScreenName.Game, _ =>
                        {
                            onRunLoaded?.Invoke();
                        });
                        screenManager.ShowScreen(ScreenName.RegionSelection);
                    }
                    else
                    {
                        onFailed?.Invoke();
                    }
                });
            }
            else if (this.saveManager.IsInBattle())
            {
                this.saveManager.StartLoad(runType, sharecode, success =>
                {
                    if (success)
                    {
                        screenManager.OnScreenActivated(ScreenName.Game, (IScreen _) =>
                        {
                            onRunLoaded?.Invoke();
                        });
                        screenManager.ShowScreen(ScreenName.Game);
                    }
                    else
                    {
                        onFailed?.Invoke();
                    }
                });
            }
            else if (saveManager.IsInBattleIntro())
            {
                saveManager.StartLoad(runType, sharecode, success =>
                {
                    if (success)
                    {
                        // Class assets are queued again ahead of the battle intro assets for the
                        // scenario the loaded save is at.
                        LoadingScreen.AddTask(new LoadClassAssets(LoadingScreen.DisplayStyle.FullScreen));
                        LoadingScreen.AddTask(new LoadBattleIntroAssets(saveManager.GetCurrentScenarioData(), LoadingScreen.DisplayStyle.FullScreen, () =>
                        {
                            screenManager.OnScreenActivated(ScreenName.BattleIntro, (IScreen _) =>
                            {
                                onRunLoaded?.Invoke();
                            });
                            screenManager.ShowScreen(ScreenName.BattleIntro);
                        }));
                    }
                    else
                    {
                        onFailed?.Invoke();
                    }
                });
            }
            else if (!this.saveManager.IsAlive())
            {
                LansaLix.AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
                screenManager.ShowScreen(ScreenName.GameOver, (screen) =>
                {
                    ((GameOverScreen)screen).AddFinishCallback(FinishRun);
                });
                screenManager.OnScreenCompleted(ScreenName.GameOver, (IScreen screen) => 
                {
                    FinishGameOver();
                });
            }
            else if (saveManager.GetGameSequence() != SaveData.GameSequence.Initial)
            {
                saveManager.StartLoad(runType, sharecode, success =>
                {
                    if (success)
                    {
                        if(saveManager.IsEndlessRun)
                        {
                            GoToNextScenario(onRunLoaded);
                        }
                        else
                        {
                            GoToMap(onRunLoaded);
                        }
                    }
                    else
                    {
                        onFailed?.Invoke();
                    }
                });
            }
            else if (saveManager.IsRegionRun && saveManager.GetRunData().RegionRunData.SkipInitialRegion)
            {
                GoDirectlyToRegionSelection(onRunLoaded);
            }
            else if (saveManager.IsEndlessRun)
            {
                GoToNextScenario(onRunLoaded);
            }
            else
            {
                GoToMap(onRunLoaded);
            }
        }));
    }


    /// <summary>
    /// Train, class and character assets are queued in that order, and the last task's callback
    /// registers onRunLoaded on the map screen for the run kind before OpenMap is given the same
    /// region-run flag.
    /// </summary>
    void GoToMap(Action onRunLoaded)
    {
        LoadingScreen.AddTask(new LoadTrainAssets(LoadingScreen.DisplayStyle.FullScreen));
        LoadingScreen.AddTask(new LoadClassAssets(LoadingScreen.DisplayStyle.FullScreen));
        LoadingScreen.AddTask(new LoadCharactersFromCurrentlyLoadedCards(LoadingScreen.DisplayStyle.FullScreen, () =>
        {
            if(saveManager.IsRegionRun)
            {
                screenManager.OnScreenActivated(ScreenName.SoulSaviorMap, (IScreen _) =>
                {
                    onRunLoaded?.Invoke();
                });
            }
            else
            {
                screenManager.OnScreenActivated(ScreenName.Map, (IScreen _) =>
                {
                    onRunLoaded?.Invoke();
                });
            }
            screenManager.OpenMap(saveManager.IsRegionRun);
        }));
    }

    /// <summary>
    /// The skipped first region still counts as one completed battle. The run opening screen is
    /// shown on top only once region selection has activated, followed by the caller's callback.
    /// </summary>
    void GoDirectlyToRegionSelection(Action onRunLoaded)
    {
        // Count completion of the first battle
        saveManager.GetRunState().IncrementNumBattlesCompleted();

        LoadingScreen.AddTask(new LoadTrainAssets(LoadingScreen.DisplayStyle.FullScreen));
        LoadingScreen.AddTask(new LoadClassAssets(LoadingScreen.DisplayStyle.FullScreen));
        LoadingScreen.AddTask(new LoadCharactersFromCurrentlyLoadedCards(LoadingScreen.DisplayStyle.FullScreen, () =>
        {
            screenManager.OnScreenActivated(ScreenName.RegionSelection, (IScreen _) =>
            {
                screenManager.ShowScreen(ScreenName.SoulSaviorRunOpening);
                onRunLoaded?.Invoke();
            });
            screenManager.ShowScreen(ScreenName.RegionSelection);
        }));
    }

    /// <summary>
    /// The share code data carries the player's platform id and display name, the run id when
    /// runData is given, the starting conditions and the build version. Cancelling the waiting
    /// dialog marks responses to be ignored and calls errorCallback.
    /// </summary>
    public void SubmitShareChallenge(StartingConditions startingConditions, RunAggregateData runData = null, Action successCallback = null, Action errorCallback = null)
    {
        Logging.Log.Debug(Logging.LogGroups.Network, $"Submitting challenge: {startingConditions} [{runData?.GetID()}]");

        var shareCodeData = new ShareCodeData();
        shareCodeData.Initialize(saveManager.GetPlatformUserId(), saveManager.GetPlatformUserDisplayName(), runData?.GetID(), startingConditions, LansaLix.AppManager.BuildVersion);

        var ignoreNetworkResponse = false;
        Dialog waitingDialog = null;

        screenManager.ShowWaitingDialog("Message_CustomChallenge_Loading".Localize(), (d) => waitingDialog = d, () =>
        {
            ignoreNetworkResponse = true;
            errorCallback?.Invoke();
        });

        HadesNetworkCaller.SaveShareCodeData(shareCodeData, runData,
            (ChallengeData challengeData) =>
            {
                // A success is applied only if it was not cancelled and the challenge details
                // screen is active, or the run summary is active when runData was given; otherwise
                // the response is dropped without a callback.
                if (!ignoreNetworkResponse && (screenManager.GetScreenActive(ScreenName.ChallengeDetails) ||
                    (runData != null && screenManager.GetScreenActive(ScreenName.RunSummary))))
                {
                    waitingDialog.OrNull()?.Close(false);
                    successCallback?.Invoke();

                    screenManager.ShowChallengeDetailsScreen(screen =>
                    {
                        (screen as ChallengeDetailsScreen).SetChallenge(RunType.Share, challengeData);
                        submitChallengeSignal?.Dispatch();
                    });
                }
            },
            (NetworkErrorInformation error) =>
            {
                // Errors ignore the cancel flag and depend only on the visible screen;
                // errorCallback runs after the error notification is dismissed.
                if (screenManager.GetScreenActive(ScreenName.ChallengeDetails) ||
                    (runData != null && screenManager.GetScreenActive(ScreenName.RunSummary)))
                {
                    waitingDialog.OrNull()?.Close(false);

                    var responseKey = error.GetResponseLocalizationKey("Message_ChallengeSaveFailed");
                    screenManager.ShowNotificationDialog(responseKey.Localize(), errorCallback);
                }
            });
    }

    /// <summary>
    /// Sets the active run type first so the save and win-streak queries refer to it. A dialog
    /// appears only when a saved run exists and the type is not Daily; otherwise callback runs
    /// immediately, so an existing Daily run is replaced without asking.
    /// </summary>
    void ConfirmEraseRun(RunType runType, string sharecode, Action callback, bool isQuickRestart = false)
    {
        saveManager.SetActiveRunType(runType);

        // Only show confirm dialog if the player has a run for this run type that is not Daily
        if (saveManager.HasRun(runType, sharecode) && runType != RunType.Daily)
        {
            // Pop up a dialog asking if you're sure you want to start a new Custom Challenge, abandoning the current active challenge.
            if (runType == RunType.Share)
            {
                var eraseRunData = new Dialog.Data()
                {
                    content = confirmAbandonSharecodeRunKey.Localize(),
                    button1Text = "DialogConfirmation_Button1".Localize(),
                    button2Text = "DialogConfirmation_Button2".Localize(),
                    button2ControlMapping = InputManager.Controls.Close,
                    hideButtonHints = true,
                    closeAutomatically = false,
                    dialogInstantiated = (dialog) => confirmAbandonRunDialog = dialog,
                    callback1 = () =>
                    {
                        // Share runs are sent to the network before erasing; the dialog waits for
                        // the result, and an error asks whether to erase anyway.
                        confirmAbandonRunDialog?.SetWaiting(true);
                        saveManager.SendToNetwork((json) =>
                        {
                            confirmAbandonRunDialog?.SetWaiting(false);
                            confirmAbandonRunDialog?.Close(false);
                            EraseRun(callback);
                        }, (error, errorCode) =>
                        {
                            confirmAbandonRunDialog?.SetWaiting(false);
                            confirmAbandonRunDialog?.Close(false);
                            HandleNetworkError(error, callback);
                        });
                    },
                    callback2 = () =>
                    {
                        confirmAbandonRunDialog?.Close(false);
                    }
                };

                screenManager.ShowDialog(eraseRunData);
            }
            else
            {
                string message;
                var hadConfirmation = false;
                // Quick restarts use their own texts and make button 1 the default choice; other
                // restarts leave the default as it is.
                if (isQuickRestart)
                {
                    message = LocalizeConfirmationMessageWithWinstreak(confirmAbandonQuickRestartKey, confirmAbandonQuickRestartWinStreakKey);
                    hadConfirmation = true;
                }
                else
                {
                    message = LocalizeConfirmationMessageWithWinstreak(confirmAbandonRunKey, confirmAbandonRunWinStreakKey);
                }

                screenManager.ShowConfirmationDialog(message, () =>
                {
                    // The abandoned run is sent without awaiting the result, then erased, and
                    // Class runs notify activity states of the abandonment.
                    soundManager.StopMusic(saveManager.GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
                    saveManager.SendToNetwork(null);
                    EraseRun(callback);
                    InnerTriggerAbandonRun(runType);
                }, null, defaultIsButton1: hadConfirmation);
            }
        }
        else
        {
            callback?.Invoke();
        }
    }
    /// <summary>
    /// The property pattern is false for a null streak and for a length of 0; a streak of length 3
    /// localizes the win-streak key with plural handling for 3.
    /// </summary>
    public string LocalizeConfirmationMessageWithWinstreak(string confirmationKey, string confirmationKeyWithWinstreak)
    {
        var winstreak = saveManager.GetWinStreakDataForActiveRunType(false);
        if (winstreak is { length: > 0 })
        {
            return confirmationKeyWithWinstreak.LocalizeWithNumberPlural(winstreak.length);
        }
        return confirmationKey.Localize();
    }

    /// <summary>
    /// Aliveness is checked before the dialog and again after confirmation, since the run may end
    /// while the dialog is open. The sequence becomes GameOver before the instant load, and the new
    /// run is set up inside that load.
    /// </summary>
    public void QuickRestart(RunType runType, string currentChallengeId, StartingConditions startingConditions, Action confirmationCallback = null)
    {
        if (!saveManager.IsAlive())
        {
            Debug.LogWarning("Aborting quick restart because the run is already over.");
            return;
        }

        ConfirmEraseRun(runType, currentChallengeId, () =>
        {
            confirmationCallback?.Invoke();
            if (!saveManager.IsAlive())
            {
                Debug.LogWarning("Aborting quick restart because the run is already over.");
                return;
            }

            saveManager.SetGameSequence(SaveData.GameSequence.GameOver);

            LoadingScreen.AddTask(new LoadInstantly(screenStyle:LoadingScreen.DisplayStyle.FullScreen, doneCallback:() =>
            {
                CleanUpScreensOnRunTermination();

                // Card statistics are reset and the old run's defeat tracked before ResetSave
                // wipes its replay data.
                cardStatistics.ResetAllStats();

                var isRandomRandomRandom = saveManager.GetAscensionLevel() == MetagameSaveData.MAX_ASCENSION_LEVEL &&
                                           saveManager.GetStartingConditions().IsRandomRandomRandom;
                var isFlawlessRun = saveManager.GetReplayData().GetNumUndosUsedThisRun() == 0 &&
                                    saveManager.GetReplayData().GetNumRestartsUsedThisRun() == 0;
                saveManager.TrackClassDefeat(false, isRandomRandomRandom, isFlawlessRun);

                saveManager.ResetSave(runType, currentChallengeId);
                saveManager.SetRegionRunDifficultyTier(startingConditions.GetRegionRunDifficultyTier());
                saveManager.SetClassLevelsAndUnlocks(startingConditions.GetUnlockInfoCopy());
                saveManager.SetSpChallenge(startingConditions.SpChallengeId);
                // Unlike StartRun, mutators from the starting conditions are applied only to
                // Custom runs.
                if (runType == RunType.Custom)
                {
                    saveManager.AddMutatorsById(startingConditions.Mutators);
                }
                saveManager.LoadSoulsFromStartingConditions(startingConditions);
                saveManager.LoadClassesFromStartingConditions(startingConditions);
                saveManager.SetAscensionLevel(startingConditions.AscensionLevel);
                saveManager.SetRunDLCs(startingConditions.EnabledDlcs);
                var savePyreId = startingConditions.IsRandomPyreHeart ? "random" : startingConditions.PyreCharacterId;
                var variantId = startingConditions.IsRandomPyreHeart ? "random" : "";
                saveManager.SetActiveSavePyreCharacter(savePyreId, variantId, false);
                saveManager.SetupRun();
                // Dispatched so pyre attack displays refresh to the values of the newly set up
                // run.
                saveManager.pyreAttackChangedSignal.Dispatch(saveManager.GetDisplayedPyreAttack(), saveManager.GetDisplayedPyreNumAttacks());

                AnalyticsTrackRunStart(saveManager);

                // After the restarted run loads, the champion upgrade scene is unloaded and the
                // minimap, if present, is reset.
                StartGame(runType, currentChallengeId, () =>
                {
                    screenManager.UnloadScene(ScreenName.ChampionUpgrade);

                    //Get the minimapScreen
                    if (screenManager.GetScreen(ScreenName.Minimap) is MinimapScreen minimapScreen)
                    {
                        minimapScreen.Reset();
                    }
                });
            })); // end of load instant
        }, true); // end of confirm callback
    }

    /// <summary>
    /// A null allowedFeatures accepts every pending unlock. If the filtered unlocks produce no
    /// items, the callback runs at once; otherwise it runs when the unlock screen completes.
    /// </summary>
    public void TryShowPendingUnlocks(Action callback = null, List<MetagameSaveData.UnlockedFeature> allowedFeatures = null)
    {
        if(saveManager.HasPendingUnlocks())
        {
            var unlockData = saveManager.GetAndClearPendingUnlocks((unlockFeatureData) => allowedFeatures == null || allowedFeatures.Contains(unlockFeatureData.feature));
            var unlockItems = UnlockScreen.GetFeatureUnlockItems(saveManager.GetAllGameData(), unlockData);

            if(unlockItems.Count == 0)
            {
                callback?.Invoke();
                return;
            }
            screenManager.ShowScreen(ScreenName.Unlock, screen =>
            {
                (screen as UnlockScreen).SetUnlockedItems(unlockItems);
            });

            if(callback != null)
            {
                screenManager.OnScreenCompleted(ScreenName.Unlock, _ => callback());
            }
        }
        else
        {
            callback?.Invoke();
        }
    }

    /// <summary>
    /// Waits until the main menu has been shown, loading is idle and a user is loaded. The file is
    /// parsed as run data JSON and replayed from its starting conditions with verification against
    /// its score at fast speed.
    /// </summary>
    void CheckForReplayFilePathToStart()
    {
        if (IsReadyToHandleLaunchingGameFromReplayOrGameIntent() == false)
        {
            return;
        }

        if (string.IsNullOrEmpty(LansaLix.AppManager.ReplayFilePath) == false)
        {
            string replayData = "";
            try
            {
                replayData = File.ReadAllText(LansaLix.AppManager.ReplayFilePath);
                RunAggregateData runAggregateData = new RunAggregateData();
                JsonUtility.FromJsonOverwrite(replayData, runAggregateData);
                var playbackParams = new ReplayManager.ReplayStartParams()
                {
                    verificationMode = ReplayManager.VerificationMode.Verify,
                    verificationScore = runAggregateData.GetScore(),
                    allowPlaybackFast = true,
                    playbackFast = true
                };
                saveManager.Cheat_PlayFromStartingConditions(runAggregateData.GetRunTypeEnum(), runAggregateData.GetShareCode(), runAggregateData.GetStartingConditionsCopy(), 
                    runAggregateData.GetReplayData(), playbackParams, true);
            }
            catch (Exception e)
            {
                // A read or parse failure is logged with whatever text was read, empty if the read
                // itself failed.
                Logging.Log.Error(Logging.LogGroups.Gameplay, $"Error deserializing RunAggregateData instance from file: {replayData}\n\nException: {e}");
            }

            // Done with the replay data - consume it.
            LansaLix.AppManager.ReplayFilePath = "";
        }
    }

    /// <summary>
    /// While an authorization token is pending or the network is offline the run id is kept, so the
    /// request is retried on a later frame.
    /// </summary>
    void CheckForRunIdForRunSummary()
    {
        if (TitanAuthorization.IsAuthorizationTokenPending == true || HadesNetworkCaller.IsNetworkOffline())
        {
            return;
        }


        if (IsReadyToHandleLaunchingGameFromReplayOrGameIntent() == false)
        {
            return;
        }

        if (string.IsNullOrEmpty(LansaLix.AppManager.RunId) == false)
        {
            Logging.Log.Info(Logging.LogGroups.Engine, "Found runId from the command line: " + LansaLix.AppManager.RunId);
            try
            {
                // The summary screen shows the fetched run on success; on failure the player goes
                // to the main menu unless already there.
                HadesNetworkCaller.GetGameRunSummary(LansaLix.AppManager.RunId,
                    (RunAggregateData runAggregateData) =>
                    {
                        screenManager.ShowScreen(ScreenName.RunSummary, (screen) =>
                        {
                            (screen as RunSummaryScreen).Setup(runAggregateData, null);
                        });
                    },
                    (error) =>
                    {
                        ReturnToMainMenu();
                    });
            }
            catch (Exception e)
            {
                Logging.Log.Info(Logging.LogGroups.Gameplay, $"Error trying to load a run summary from the command line.\n{e}");
            }

            // Done with the runId - consume it.
            LansaLix.AppManager.RunId = "";
        }
    }
    /// <summary>
    /// The four InnerTrigger methods notify every activity state only for Class runs; other run
    /// types report nothing.
    /// </summary>
    void InnerTriggerStartRun(RunType currentRunType)
    {
        if(currentRunType == RunType.Class)
        {
            foreach(IActivityState state in activityStates)
            {
                state.TriggerPlayCampaignSetActivityStarted();
            }
        }    
    }

    void InnerTriggerWinRun(RunType currentRunType)
    {
        if (currentRunType == RunType.Class)
        {
            foreach (IActivityState state in activityStates)
            {
                state.TriggerPlayCampaignSetActivityComplete();
            }
        }
    }

    void InnerTriggerAbandonRun(RunType currentRunType)
    {
        if (currentRunType == RunType.Class)
        {
            foreach (IActivityState state in activityStates)
            {
                state.TriggerPlayCampaignSetActivityAbandoned();
            }
        }
    }

    void InnerTriggerFailedRun(RunType currentRunType)
    {
        if (currentRunType == RunType.Class)
        {
            foreach (IActivityState state in activityStates)
            {
                state.TriggerPlayCampaignSetActivityFailed();
            }
        }
    }

    /// <summary>
    /// All three conditions must hold: the main menu was shown at least once, the loading screen is
    /// idle, and the save manager exists with a loaded user.
    /// </summary>
    bool IsReadyToHandleLaunchingGameFromReplayOrGameIntent()
    {
        if (_hasMainMenuEverBeenShown == false)
        {
            return false;
        }

        if (LoadingScreen.IsWorking(true) == true) // The game may be getting reset or whatnot
        {
            return false;
        }

        if (saveManager == null || saveManager.UserState != SaveManager.SaveManagerUserState.UserLoaded)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Pressing Cancel only marks responses to be ignored. A response that is not ignored closes
    /// the waiting dialog; challenge data then opens the daily details, a null result only closes
    /// it, and an error shows a notification followed by the main menu.
    /// </summary>
    public void ShowDailyChallengeDetails()
    {
        bool ignoreNetworkResponse = false;
        Dialog waitingDialog = null;

        var dialogData = new Dialog.Data()
        {
            content = "Message_DailyChallenge_Loading".Localize(),
            button1Text = "Cancel".Localize(),
            allowKeyToClose = false,
            dialogInstantiated = (d) => waitingDialog = d,
            callback1 = () =>
            {
                ignoreNetworkResponse = true;
            }
        };

        screenManager.ShowDialog(dialogData);

        HadesNetworkCaller.GetDailyChallenge(
            (ChallengeData challengeData) =>
            {
                if (!ignoreNetworkResponse)
                {
                    waitingDialog.OrNull()?.Close(false);

                    if (challengeData != null)
                    {
                        if(LansaLix.AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
                        {
                            soundManager.TransitionToSnapshot("Mute", float.MinValue);
                        }

                        screenManager.ShowChallengeDetailsScreen(screen =>
                        {
                            (screen as ChallengeDetailsScreen).SetChallenge(RunType.Daily, challengeData);
                        });
                    }
                }
            },
            (NetworkErrorInformation error) =>
            {
                if (!ignoreNetworkResponse)
                {
                    waitingDialog.OrNull()?.Close(false);
                    var responseKey = error.GetResponseLocalizationKey("Message_Network_ConnectionCheck");
                    screenManager.ShowNotificationDialog(responseKey.Localize(), ReturnToMainMenu);
                }
            });
    }

    /// <summary>
    /// Unlike the daily flow, a response arriving after Cancel, success or error, returns the
    /// player to the main menu. A successful fetch opens the challenge overview with the returned
    /// challenges.
    /// </summary>
    public void ShowCommunityChallengeDetails(IReadOnlyList<string> recentSharecodes)
    {
        var ignoreNetworkResponse = false;
        Dialog waitingDialog = null;

        var dialogData = new Dialog.Data()
        {
            content = "Message_CommunityChallenges_Loading".Localize(),
            button1Text = "Cancel".Localize(),
            allowKeyToClose = false,
            dialogInstantiated = (d) => waitingDialog = d,
            callback1 = () =>
            {
                ignoreNetworkResponse = true;
            }
        };

        screenManager.ShowDialog(dialogData);

        HadesNetworkCaller.GetFeaturedChallenges(recentSharecodes,
            (ChallengeDataArray challengeDataArray) =>
            {
                if (!ignoreNetworkResponse)
                {
                    waitingDialog.OrNull()?.Close(false);

                    if(LansaLix.AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
                    {
                        soundManager.TransitionToSnapshot("Mute", float.MinValue);
                    }

                    screenManager.ShowScreen(ScreenName.ChallengeOverview, screen =>
                    {
                        (screen as ChallengeOverviewScreen)?.SetChallengeData(challengeDataArray.GetChallengeDatas());
                    });
                }
                else
                {
                    ReturnToMainMenu();
                }
            },
            (NetworkErrorInformation error) =>
            {
                if (!ignoreNetworkResponse)
                {
                    waitingDialog.OrNull()?.Close(false);

                    var responseKey = error.GetResponseLocalizationKey("Message_Network_ConnectionCheck");
                    screenManager.ShowNotificationDialog(responseKey.Localize(), ReturnToMainMenu);
                }
                else
                {
                    ReturnToMainMenu();
                }
            });
    }

    /// <summary>
    /// Skips the return when the main menu is already the top full screen.
    /// </summary>
    private void ReturnToMainMenu()
    {
        if (screenManager.GetTopFullScreen() != ScreenName.MainMenu)
        {
            screenManager.ReturnToMainMenu();
        }
    }

    /// <summary>
    /// Acts only when no full screen is showing at all, so a failed load does not leave the player
    /// on an empty screen.
    /// </summary>
    void GoToMainMenuIfNecessaryOnNetworkErrorOrCancel()
    {
        if (screenManager.GetTopFullScreen() == ScreenName.NONE)
        {
            LansaLix.AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
            screenManager.ShowScreen(ScreenName.MainMenu);
        }
    }

    void SaveAndResetRunTimeAccumulator()
    {
        //Push Run Time to server, but don't block starting the new run.
        //This will still prevent the new run from saving over the abandoned run until the run time is sent.
        saveManager.StartSaveRunTimeOnly();
        saveManager.ResetRunTimeAccumulator();
    }


    /// <summary>
    /// The error details are not shown; the player only chooses whether to erase anyway, and
    /// declining leaves the run and callback untouched.
    /// </summary>
    void HandleNetworkError(NetworkErrorInformation error, Action callback)
    {
        screenManager.ShowConfirmationDialog("DialogConfirmation_SaveFiledProceed".Localize(), () =>
        {
            EraseRun(callback);
        });
    }

    void EraseRun(Action callback)
    {
        // The run end is recorded as not a victory, counted as lost only when it was abandoned
        // mid-battle.
        saveManager.AnalyticsTrackRunEnd(false, saveManager.GetGameSequence() == SaveData.GameSequence.InBattle);
        callback?.Invoke();
    }

    /// <summary>
    /// Zero or negative pyre HP ends the run here only outside battle.
    /// </summary>
    void HandleTowerHPChanged(SaveManager.PyreHPChangedSignalData data)
    {
        if (data.newHP <= 0 && saveManager.GetGameSequence() != SaveData.GameSequence.InBattle)
        {
            EndGame(EndGameReason.Defeat);
        }
    }

    void HandleSuccessfulSubscribe()
    {
    }

    private bool IsMultiplayerOptionsDialogOpen()
    {
        return screenManager.GetScreen(ScreenName.MainMenu) is MainMenuScreen mainScreen && mainScreen.IsStartRunOptionsDialogOpen();
    }

    /// <summary>
    /// On a victory both deck-size stats get the current deck count and the fastest-win stat gets
    /// the run time truncated to whole seconds, so 125.9 seconds records 125.
    /// </summary>
    void UpdateEndGameRunStats(bool victory)
    {
        if (victory)
        {
            saveManager.SetRunStat(RunStat.StatType.SmallestDeck, saveManager.GetDeckState().Count);
            saveManager.SetRunStat(RunStat.StatType.LargestDeck, saveManager.GetDeckState().Count);
            saveManager.SetRunStat(RunStat.StatType.FastestRunTimeWin, (int)saveManager.GetRunTime().TotalSeconds);
        }
    }

    /// <summary>
    /// Listeners are added only when MapProvider maps the new provider into that field, matching
    /// the removals in OnDestroy. Any provider implementing IActivityState is collected once,
    /// whatever else it provides.
    /// </summary>
    public void NewProviderAvailable(IProvider newProvider)
    {
        if (DepInjector.MapProvider(newProvider, ref screenManager))
        {
            screenManager.screenChangedSignal.AddListener(HandleScreenChanged);
        }
        if (DepInjector.MapProvider(newProvider, ref saveManager))
        {
            saveManager.pyreHPChangedSignal.AddListener(HandleTowerHPChanged);
        }
        DepInjector.MapProvider(newProvider, ref cardStatistics);
        DepInjector.MapProvider(newProvider, ref soundManager);
        DepInjector.MapProvider(newProvider, ref playerManager);
        DepInjector.MapProvider(newProvider, ref replayManager);

        if (newProvider is IActivityState newState)
        {
            if(!activityStates.Contains(newState))
            {
                activityStates.Add(newState);
            }
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }

    public void ProviderRemoved(IProvider removeProvider)
    {
    }

    /// <summary>
    /// Static so it can track any save's run start. Covenant and mutator ids fill arrays sized by
    /// their counts; only region runs fill soul ids, sending one SoulPickEvent per selected soul
    /// before the single RunStartEvent.
    /// </summary>
    public static void AnalyticsTrackRunStart(SaveManager saveManager)
    {
        string[] covenantIDs = new string[saveManager.GetCovenantCount()];
        for (int i = 0; i < saveManager.GetCovenants().Count; ++i)
        {
            covenantIDs[i] = saveManager.GetCovenants()[i].GetRelicDataID();
        }

        string[] mutatorIDs = new string[saveManager.GetMutatorCount()];
        for (int i = 0; i < saveManager.GetMutators().Count; ++i)
        {
            mutatorIDs[i] = saveManager.GetMutators()[i].GetRelicDataID();
        }

        string[] soulIDs = new string[saveManager.GetSelectedSoulCount()];
        if (saveManager.GetRunType() == RunType.RegionRun)
        {
            for (int i = 0; i < saveManager.GetSelectedSoulCount(); ++i)
            {
                var selectedSoul = saveManager.GetSelectedSouls()[i];
                soulIDs[i] = selectedSoul.GetRelicDataID();

                Analytics.Analytics.Track(new Analytics.AnalyticsEvent.SoulPickEvent(saveManager.GetCommonAnalyticsRunProperties())
                {
                    string1 = selectedSoul.GetRelicDataID(),
                    stringSelected1 = selectedSoul.GetAssetName()
                });
            }
        }

        Analytics.Analytics.Track(new Analytics.AnalyticsEvent.RunStartEvent(saveManager.GetCommonAnalyticsRunProperties())
        {
            stringArray1 = covenantIDs,
            stringArray2 = mutatorIDs,
            stringArray3 = soulIDs
        });
    }

    /// <summary>
    /// Only when a gameplay screen is active: clears the run type, leaves the game saving what it
    /// can, and queues a flushable spinner load.
    /// </summary>
    private void HandlePlayerSigningOut()
    {
        if(screenManager.IsGameplayScreenActive())
        {
            LansaLix.AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
            LeaveGame();
            LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.Spinner, flushable: true));
        }
    }

    /// <summary>
    /// Nothing is published for a run that is already over. Only Share runs publish an activity,
    /// using the sharecode as its connection string, while the game intent is set for every run
    /// type.
    /// </summary>
    private void AddMultiplayerActivity(RunType runType, string sharecode)
    {
        if (saveManager.IsAlive())
        {
            MultiplayerActivityData multiplayerActivityData = null;

            if (runType == RunType.Share)
            {
                multiplayerActivityData = new MultiplayerActivityData
                {
                    ConnectionString = sharecode
                };
            }

            if (multiplayerActivityData != null)
            {
                LansaLix.AppManager.PlatformServices.MultiplayerActivity.SetActivity(multiplayerActivityData);
            }

            LansaLix.AppManager.PlatformServices.MultiplayerActivity.SetGameIntent(runType, sharecode);
        }
    }

    /// <summary>
    /// Mirrors AddMultiplayerActivity, which publishes an activity only for Share runs.
    /// </summary>
    private void DeleteMultiplayerActivity(RunType runType)
    {
        if (runType == RunType.Share)
        {
            LansaLix.AppManager.PlatformServices.MultiplayerActivity.DeleteActivity();
        }
    }

    /// <summary>
    /// Checked on every screen change until the main menu first appears; afterwards the latch stays
    /// set.
    /// </summary>
    void HandleScreenChanged()
    {
        if (_hasMainMenuEverBeenShown == false && screenManager != null && screenManager.GetScreenActive(ScreenName.MainMenu))
        {
            _hasMainMenuEverBeenShown = true;
        }
    }

    /// <summary>
    /// In that build, after more than 120 seconds without input the game returns to the intro
    /// screen unless it is already there or loading. Input at 300 s and a check at 421 s gives 121
    /// seconds, which triggers the return.
    /// </summary>
    void CheckForPaxDemoInactivity()
    {
        if(CoreUtil.IsPaxDemoBuild())
        {
            if(Time.realtimeSinceStartup - InputManager.Inst.lastTimeReceivedInput > 120)
            {
                if(screenManager.GetTopFullScreen() != ScreenName.IntroStart && LoadingScreen.IsDisplaying() == false && !LoadingScreen.IsWorking(true))
                {
                    screenManager.PaxDemoGoToIntroScreen();
                }
            }
        }
    }
}
