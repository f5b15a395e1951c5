/*
 * Shows the results of a finished run and plays them back as one animated sequence. Initialize
 * reads everything from saveManager, picks which panels and buttons are visible, fills the widgets
 * with start values, calls FinishRun, and then starts AnimateInCoroutine. It starts at once, or
 * once the loading screen's transition signal fires. Update ticks that ManualCoroutine. It tallies
 * scores, fills class XP, pops in highlights and objectives, and opens follow-up screens. The
 * shared skipCoroutine flag cuts every wait short, and activeTweens lets KillCoroutines stop
 * whatever is mid-flight. ApplyScreenInput routes the buttons to leave, restart, show the summary
 * or continue in endless mode.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public sealed class GameOverScreen : UIScreen
{
    /// <summary>
    /// Width-to-height ratio the layout is built for, about 1.778. Update compares the live screen
    /// against it to decide whether to inset rt and which axis the canvas scaler matches.
    /// </summary>
    const float AuthoredAspectRatio    = 16.0f / 9.0f;
    
    [Header("Top Bar Area")]
    [SerializeField, AssertNotNull] RectTransform rt                                             = default;
    [SerializeField, AssertNotNull] GameObject victoryHeader                                     = default;
    [SerializeField, AssertNotNull] GameObject defeatHeader                                      = default;
    [SerializeField, AssertNotNull] TMPro.TextMeshProUGUI titleLabel                             = default;
    [SerializeField, AssertNotNull] RunInfo runInfoUI                                            = default;

    [Header("Center Areas")]
    [SerializeField, AssertNotNull] GameOverAnimatedUI finalScoreStatAnimatedUI                  = default;
    [SerializeField, AssertNotNull] TMPro.TextMeshProUGUI finalScoreStatLabel                    = default;
    [SerializeField, AssertNotNull] TransformResizer finalScoreStatResizer                       = default;
    [SerializeField, AssertNotNull] GameOverAnimatedUI soulsSelectedAnimatedUI                   = default;
    [SerializeField, AssertNotNull] SoulInfoUI soulInfoUI                                        = default;
    [SerializeField, AssertNotNull] LayoutGroup soulsInfoContainer                               = default;
    [SerializeField, AssertNotNull] GameOverAnimatedUI battleScoresStandardAnimatedUI            = default;
    [SerializeField, AssertNotNull] LayoutGroup battleScoresContainer                            = default;
    [SerializeField, AssertNotNull] RectTransform battleScoresSliderContainer                    = default;
    [SerializeField, AssertNotNull] Slider battleScoresSlider                                    = default;
    [SerializeField, AssertNotNull] GameOverAnimatedUI battleScoresEndlessAnimatedUI             = default;
    [SerializeField, AssertNotNull] TMPro.TextMeshProUGUI battleScoresEndlessLabel               = default;
    [SerializeField, AssertNotNull] GameOverAnimatedUI goldAnimatedUI                            = default;
    [SerializeField, AssertNotNull] GoldScoreModifierDisplay goldUI                              = default;
    [SerializeField, AssertNotNull] GameOverClassInfoUI mainClassInfo                            = default;
    [SerializeField, AssertNotNull] GameOverClassInfoUI subClassInfo                             = default;
    [SerializeField, AssertNotNull] WinStreakIncreaseUI winStreakUI                              = default;
    [SerializeField, AssertNotNull] WinStreakIncreaseUI trueFinalBossWinStreakUI                 = default;
    [SerializeField, AssertNotNull] WinStreakIncreaseUI dailyChallengeRunStreakUI                = default;
    /// <summary>
    /// A fixed set of stat slots. Initialize fills them in order from the player-stats highlights
    /// and uses one fewer slot when the win streak is shown. AnimateInCoroutine pops in only the
    /// ones whose GameObject is active.
    /// </summary>
    [SerializeField] List<GameOverAccoladeUI> statHighlightUIs                                   = new List<GameOverAccoladeUI>();
    [SerializeField, AssertNotNull] GameObject progressionObjectivesContainer                    = default;
    /// <summary>
    /// AnimateInCoroutine fills these widgets pairwise, in priority order, from the sorted
    /// progression objectives. Objectives beyond this list's count are not displayed.
    /// </summary>
    [SerializeField] List<ProgressionObjectiveUI> progressionObjectiveUIs                        = new List<ProgressionObjectiveUI>();
    [SerializeField, AssertNotNull] LayoutGroup centerContentLayout                              = default;
    
    [Header("Bottom Area Buttons")]
    [SerializeField, AssertNotNull] GameUISelectableButton backButton                            = default;
    [SerializeField, AssertNotNull] GameUISelectableButton restartButton                         = default;
    [SerializeField, AssertNotNull] GameUISelectableButton endlessButton                         = default;
    [SerializeField, AssertNotNull] GameUISelectableButton runSummaryButton                      = default;
    [SerializeField, AssertNotNull] TMPro.TextMeshProUGUI backButtonLabel                        = default;
    
    [SerializeField, LocalizedTextKey]
    private string gameOverTitleKey                                                              = string.Empty;
    [SerializeField, LocalizedTextKey]
    private string victoryTitleKey                                                               = string.Empty;
    
    /// <summary>
    /// Back button label keys. Initialize chooses one from the run type and from whether the run
    /// was a challenge or share.
    /// </summary>
    [SerializeField, LocalizedTextKey]
    private string returnToMainMenuButtonKey = string.Empty;
    [SerializeField, LocalizedTextKey]
    private string returnToChallengeButtonKey = string.Empty;
    [SerializeField, LocalizedTextKey]
    private string returnToChallengesButtonKey = string.Empty;
    [SerializeField, LocalizedTextKey]
    private string returnToRiftStationButtonKey = string.Empty;
    
    private SaveManager saveManager = null;
    private GameStateManager gameStateManager = null;
    private CardStatistics cardStatistics = null;
    
    /// <summary>
    /// True once FinishRun has run for the current showing; SetScreenActive clears it.
    /// AddFinishCallback reads it to decide whether a new callback runs at once or waits for
    /// FinishRun.
    /// </summary>
    private bool readyToFinishRun = false;
    
    private SaveManager.VictoryType victoryType = default;
    private int finalScore = 0;
    private int battlesCompleted = 0;
    /// <summary>
    /// One entry per battle slot, including the empty padded ones. Its count sets fillIncrement and
    /// the slider offsets at the end of Initialize, and it supplies the first navigation target.
    /// </summary>
    private List<BattleScoreUI> battleScoreUIs = new List<BattleScoreUI>();
    private List<SoulInfoUI> soulInfoUIs = new List<SoulInfoUI>();
    private RunType currentRunType = default;
    private string currentChallengeId = null;
    /// <summary>
    /// Aggregate of the finished run, created once in Initialize. It feeds the stat refresh and
    /// highlights, the run summary, and the id check in ContinueRunAsEndless.
    /// </summary>
    private RunAggregateData currentRunData = null;
    private bool currentRunAllowXpGain = false;
    private SpChallengeData activeChallengeData = null;
    /// <summary>
    /// Copy of each unlock's progress as recorded when the run began. Initialize takes it before
    /// FinishRun, and both collect methods read start values from it, including the call made later
    /// inside the coroutine.
    /// </summary>
    private List<SaveData.UnlockProgress> unlockProgressAtStartOfRun = new List<SaveData.UnlockProgress>();
    /// <summary>
    /// Multicast delegate of callers waiting for the run to finish. It is set to null after each
    /// invocation, so a registered callback fires at most once.
    /// </summary>
    private System.Action finishRunCallback = null;

    /// <summary>
    /// Non-null while the intro sequence is in progress; it advances only through the Update call.
    /// ApplyScreenInput checks it to block directional navigation during the animation.
    /// </summary>
    private ManualCoroutine animationCoroutine      = null;
    /// <summary>
    /// Running score shown while rows animate. Each row's ScoreModifierData is applied to it in
    /// turn, so the result depends on row order.
    /// </summary>
    private float currentlyDisplayedScore           = 0;
    private float currentlyDisplayedEndlessBattles  = 0;
    private ClassXpData mainClassXpData             = null;
    private ClassXpData subClassXpData              = null;
    /// <summary>
    /// Shared fast-forward flag. Every WaitForSecondsOrCondition in the sequence checks it, the
    /// objective fill loop exits on it, and the battle and level-ticker sound cues are not started
    /// while it is set.
    /// </summary>
    private bool skipCoroutine                      = false;
    /// <summary>
    /// Slider step between adjacent battle rows, set at the end of Initialize. With 9 rows it is 1
    /// / 8 = 0.125, so the row at index 8 drives the slider to 1.
    /// </summary>
    private float fillIncrement                     = 0.0f;
    
    /// <summary>
    /// Tweens the sequence is waiting on. Each step adds its tween, waits, then kills and removes
    /// it, so KillCoroutines only has to deal with the tween of the current step.
    /// </summary>
    private readonly List<Tween> activeTweens = new List<Tween>();

    public override Hud.State GetHudState()
    {
        return Hud.State.Hidden;
    }

    public override ScreenName GetScreenName()
    {
        return ScreenName.GameOver;
    }

    /// <summary>
    /// These timings come from the balance data. With no saveManager mapped they read as 0, which
    /// turns every timed wait and tween of the sequence into zero length.
    /// </summary>
    float ScoreTweenDuration
    {
        get
        {
            if (saveManager == null) return 0f;

            return saveManager.GetBalanceData().GetAnimationTimingData().gameOverScoreTweenDuration;
        }
    }
    
    float TimeBetweenTweens
    {
        get
        {
            if (saveManager == null) return 0f;

            return saveManager.GetBalanceData().GetAnimationTimingData().gameOverTimeBetweenTweens;
        }
    }
    
    float XpTweenDuration
    {
        get
        {
            if (saveManager == null) return 0f;
            return saveManager.GetBalanceData().GetAnimationTimingData().gameOverXpTweenDuration;
        }
    }
    
    /// <summary>
    /// FinishRun runs here as well, so callbacks registered through AddFinishCallback still fire if
    /// the screen is destroyed before finishing. The listener removal covers the case where
    /// Initialize deferred AnimateIn behind the loading screen.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        FinishRun();
        KillCoroutines();

        LoadingScreen.TransitionCompleteSignal?.RemoveListener(AnimateIn);
    }

    /// <summary>
    /// Does two jobs each frame: it keeps the layout at the authored aspect ratio, and it ticks the
    /// animation coroutine.
    /// </summary>
    void Update()
    {
        if (canvasScaler != null)
        {
            // Example: a 2560x1080 screen has an aspect of about 2.370, so (2.370 - 1.778) * 1080
            // / 2 = 320 is the inset on each side. That is half of the 640 that a 16:9 area of
            // that height (1920 wide) leaves over. Screens at or narrower than 16:9 match width
            // and drop the inset.
            float screenAspect = Screen.width / (float)Screen.height;
            if (screenAspect > AuthoredAspectRatio)
            {
                canvasScaler.matchWidthOrHeight = 1;
                float horizontalDiff = (screenAspect - AuthoredAspectRatio) * Screen.height / 2;
                rt.offsetMin = new Vector2(horizontalDiff, 0);
                rt.offsetMax = new Vector2(-horizontalDiff, 0);
            }
            else
            {
                canvasScaler.matchWidthOrHeight = 0;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }
        }

        if (animationCoroutine != null && animationCoroutine.IsRunning())
        {
            animationCoroutine.Update();
        }
    }

    /// <summary>
    /// Checks for new unlocks before the base class switches the screen. It then resets
    /// readyToFinishRun, so each new showing waits for its own FinishRun before finish callbacks
    /// fire.
    /// </summary>
    public override void SetScreenActive(bool active)
    {
        if (saveManager != null)
        {
            saveManager.CheckForNewUnlocks();
        }
        
        base.SetScreenActive(active);

        readyToFinishRun = false;
    }

    /// <summary>
    /// Initialize uses saveManager on nearly every line, so initialization waits until a provider
    /// has supplied one.
    /// </summary>
    protected override bool CanInitialize()
    {
        return base.CanInitialize() && saveManager != null;
    }

    /// <summary>
    /// The three service references are filled here and cleared in ProviderRemoved instead of being
    /// serialized. Restart depends on gameStateManager and cardStatistics being present when the
    /// button is pressed.
    /// </summary>
    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        DepInjector.MapProvider(newProvider, ref saveManager);
        DepInjector.MapProvider(newProvider, ref gameStateManager);
        DepInjector.MapProvider(newProvider, ref cardStatistics);
    }
    
    public override void ProviderRemoved(IProvider removedProvider)
    {
        base.ProviderRemoved(removedProvider);
        DepInjector.UnmapProvider<SaveManager>(removedProvider, ref saveManager);
        DepInjector.UnmapProvider<GameStateManager>(removedProvider, ref gameStateManager);
        DepInjector.UnmapProvider<CardStatistics>(removedProvider, ref cardStatistics);
    }

    /// <summary>
    /// Stops the intro sequence and kills every tween still tracked in activeTweens. It is called
    /// before a new sequence starts, from ResetContent, on destroy and when leaving the screen.
    /// </summary>
    void KillCoroutines()
    {
        if (animationCoroutine != null)
        {
            animationCoroutine.Stop();
            animationCoroutine = null;
        }

        foreach (Tween tween in activeTweens)
        {
            tween.Kill();
        }
        activeTweens.Clear();
    }
    
    /// <summary>
    /// Builds the whole results view from the save data, then starts the intro animation. Order
    /// matters: unlock checks run before the unlock lists are read, the start-of-run snapshot is
    /// copied before FinishRun, and the slider geometry comes last, once battleScoreUIs exists.
    /// </summary>
    protected override void Initialize()
    {
        Log.Info(LogGroups.Gameflow, "Entered Game Over");
        
        base.Initialize();

        bool isFtueRun = saveManager.IsFtueRun;
        // isFtueRun is copied into a local before this call. Every later FTUE button decision in
        // this method therefore uses the value read at entry.
        saveManager.SetFtueScenarioSeenIfAdvanced(false);

        // A null main class means there is no run data to show. The method returns before touching
        // any widget, so the screen keeps whatever it displayed before.
        if (saveManager.GetMainClass() == null)
        {
            Log.Error(LogGroups.Gameplay, "GameOverScreen.Initialize(): Save data is empty.  Probably GameOverScreen was opened twice in a row.");
            return;
        }
        
        //end game screen
        bool endlessRun = saveManager.IsEndlessRun;
        bool regionRun = saveManager.IsRegionRun;
        
        // Panel visibility by run kind. Endless runs show a battles-won counter instead of the
        // final score, the per-battle rows and gold. Region runs add the selected-souls panel and
        // switch the score panel to the resizer's alternative dimensions.
        finalScoreStatAnimatedUI.gameObject.SetActive(!endlessRun);
        finalScoreStatResizer.ApplyAlternativeDimensions(alternative: regionRun);
        
        soulsSelectedAnimatedUI.gameObject.SetActive(regionRun);
        
        battleScoresEndlessAnimatedUI.gameObject.SetActive(endlessRun);
        battleScoresStandardAnimatedUI.gameObject.SetActive(!endlessRun);
        goldAnimatedUI.gameObject.SetActive(!endlessRun);
        
        // Endless runs count battles won from the run state. If that state is missing,
        // battlesCompleted keeps its existing value and the error is only logged.
        if(endlessRun)
        {
            RunState? runState = saveManager.GetRunState();

            // We still don't know why this happens :(
            if (runState != null)
            {
                battlesCompleted = runState.GetEndlessBattlesWon();
            }
            else
            {
                Log.Error(LogGroups.Gameflow, "Run state is null when trying to evaluate the number of endless combats. Cannot proceed.");
            }
        }
        // Victory title
        victoryType = saveManager.GetVictoryTypeAfterGameOver();
        currentRunType = saveManager.GetRunType();

        // Stored in fields so that Continue, RestartRun, ShowRunSummary and ContinueRunAsEndless
        // can use them after setup.
        currentChallengeId = saveManager.GetChallengeOrShareId();
        currentRunData = saveManager.CreateRunAggregateData();
        currentRunAllowXpGain = saveManager.AllowXpGain();
        if (currentRunType == RunType.Share)
        {
            string? sharedGuid = saveManager.GetChallengeOrShareId();
        }
        
        //set restart button to appear during class and regionRuns and activate according to run context.
        restartButton.gameObject.SetActive(currentRunType is RunType.Class or RunType.Custom or RunType.RegionRun);
        
        // Challenge-list and rift-station labels depend on the run type. Any other type gets the
        // challenge label for challenge or share runs, and the main menu label otherwise.
        switch (currentRunType)
        {
            case RunType.MalickaChallenge:
                backButtonLabel.SetLocKey(returnToChallengesButtonKey);
                break;
            case RunType.RegionRun:
                backButtonLabel.SetLocKey(returnToRiftStationButtonKey);
                break;
            default:
                backButtonLabel.SetLocKey(saveManager.IsChallengeOrShare() ? returnToChallengeButtonKey : returnToMainMenuButtonKey);
                break;
        }
        
        soundManager.StopAllSfxByTag("TrainLoop");
        
        // FTUE runs override the visibility set above: of these three buttons only the back button
        // stays. The endless button is also excluded further down.
        if (isFtueRun)
        {
            backButton.gameObject.SetActive(true);
            restartButton.gameObject.SetActive(false);
            runSummaryButton.gameObject.SetActive(false);
        }
        
        var balanceData = saveManager.GetBalanceData();

        // Do this early, so we can grab the list of new unlocks to exclude them in the next call
        saveManager.CheckForNewUnlocks();
        
        //We need to separate the slot unlocks from the regular souls, so we can use the unlock slot_info screen
        if (saveManager.GetRunType() == RunType.RegionRun)
        {
            saveManager.CheckForNewlyUnlockedSouls();
        }
        
        // Any victory type with a nonzero value counts as a win for the header and the title. The
        // win streak checks below also require it.
        if (victoryType > 0)
        {
            victoryHeader.SetActive(true);
            defeatHeader.SetActive(false);
        }
        else
        {
            victoryHeader.SetActive(false);
            defeatHeader.SetActive(true);
        }

        titleLabel.SetTextSafe((victoryType > 0 ? victoryTitleKey : gameOverTitleKey).Localize());

        runInfoUI.Initialize(saveManager);

        // finalScore is the saved total. The animated tally starts from 0, and
        // AnimateScoreCoroutine finally snaps the label to this value.
        finalScore = saveManager.GetScore();

        currentlyDisplayedScore = 0;
        currentlyDisplayedEndlessBattles = 0;

        ShowScore(0);
        ShowBattlesWon(0);

        if (saveManager.GetRunType() == RunType.RegionRun)
        {
            // Region runs list one SoulInfoUI per selected soul, built from the soul data of each
            // selection.
            List<SoulData> listOfSelectedSoulsData = saveManager.GetSelectedSouls().Select(s => s.GetSoulData()).ToList();
            soulInfoUIs = this.soulsInfoContainer.PopulateViewList<SoulData, SoulInfoUI>(listOfSelectedSoulsData);
        }
        
        int gold = saveManager.GetGold();
        
        var goldScoringData = balanceData.GetScoringData();
        goldUI.SetGold(saveManager.GetGold(), saveManager.GetCurrentDistance(), goldScoringData);

        // Only battles with a score event get a row, and null entries pad the list up to the run
        // length without the true final boss. Example: 3 scored battles in an 8-battle run give 3
        // rows plus 5 empty ones. When there are more scored records than that length, nothing is
        // added and all of them are kept.
        var nonNullRecords = saveManager.GetBattleRecords().Where(r => r.HasScoreEvent()).ToList();
        // Add null records to get empty UI
        int maxBattles = saveManager.GetRunLengthWithoutTrueFinalBoss();
        for (int i = nonNullRecords.Count; i < maxBattles; i++)
        {
            nonNullRecords.Add(null);
        }
        battleScoreUIs = battleScoresContainer.PopulateViewList<CompletedBattleRecord, BattleScoreUI, RunData>(nonNullRecords, saveManager.GetRunData());
        
        // add active heart character to score objects
        PyreHeartData pyreHeartData = saveManager.GetActiveSavePyreCharacterData().GetPyreHeartData();
        // The heart data is fetched once. When it is null, no row receives it.
        foreach (BattleScoreUI ui in battleScoreUIs)
        {
            if (pyreHeartData != null)
            {
                ui.SetPyreHeartData(pyreHeartData);
            }
        }

        int ascensionLevel = saveManager.GetAscensionLevel();
        // The two streak lookups differ only in the second flag: one gives the standard streak and
        // the other the true-final-boss streak for the current ascension level.
        WinStreak liveWinStreak = saveManager.GetMetagameSave().GetCurrentWinStreakForLevel(ascensionLevel, false, false);
        WinStreak trueFinalBossWinStreak = saveManager.GetMetagameSave().GetCurrentWinStreakForLevel(ascensionLevel, true, false);
        DailyChallengeRunStreak currentDailyChallengeRunStreak = saveManager.GetMetagameSave().GetCurrentDailyChallengeRunStreak();
        // A win streak panel needs a run type that allows streaks, a win (a true-final-boss win
        // for the second panel), an existing streak and a non-endless run. The daily panel needs a
        // Daily run whose streak data asks to be shown.
        bool shouldShowWinStreak = RunTypeUtil.AllowWinStreak(currentRunType) && victoryType > 0 && liveWinStreak != null && !endlessRun;
        bool shouldShowTrueFinalBossWinStreak = RunTypeUtil.AllowWinStreak(currentRunType) && victoryType == SaveManager.VictoryType.TrueFinalBoss && trueFinalBossWinStreak != null && !endlessRun;
        bool showDailyChallengeRun = currentRunType == RunType.Daily && currentDailyChallengeRunStreak.shouldShow;

        // All streak and highlight widgets are cleared first, so any slot not filled below stays
        // empty.
        winStreakUI.Clear();
        trueFinalBossWinStreakUI.Clear();
        dailyChallengeRunStreakUI.Clear();
        foreach (var ui in statHighlightUIs) ui.Clear();
        
        ClassData mainClass = saveManager.GetMainClass();
        int mainChampionIndex = saveManager.GetMainChampionIndex();
        mainClassInfo.Set(mainClass, saveManager, mainChampionIndex);
        ClassData subClass = saveManager.GetSubClass();
        int subChampionIndex = saveManager.GetSubChampionIndex();
        subClassInfo.Set(subClass, saveManager, subChampionIndex);
        mainClassXpData = null;
        subClassXpData = null;

        // XP is computed only when the run allows XP gain, and only for classes unlocked in the
        // metagame. Otherwise the data stays null, and both AnimateClassXPCoroutine and
        // ShowRemainingClassUnlocksCoroutine skip that class. Both classes are credited from the
        // same finalScore, with a factor chosen by the main/sub flag.
        if (currentRunAllowXpGain)
        {
            if (saveManager.IsClassUnlockedInMetagame(mainClass, skipClassUnlockedCheck: false))
            {
                mainClassXpData = new ClassXpData(
                    mainClass, saveManager.GetMainClassLevelInMetagame(), 
                    saveManager.GetMainClassXP(), finalScore, true, balanceData
                    );
            }

            if (saveManager.IsClassUnlockedInMetagame(subClass, skipClassUnlockedCheck: false))
            {
                subClassXpData = new ClassXpData(
                    subClass, saveManager.GetSubClassLevelInMetagame(), 
                    saveManager.GetSubClassXP(), finalScore, false, balanceData
                );
            }
        }
        

        // Comparison results are fetched only for run types with player stats. The highlight loop
        // below consumes entries from this list.
        List<IStatComparisonResult> statComparisonResults = new List<IStatComparisonResult>();
        if (RunTypeUtil.AllowPlayerStats(currentRunType))
        {
            statComparisonResults = saveManager.GetStatsForComparison();
        }

        // Kills any sequence left over from a previous showing and rewinds the widget animations
        // before new content is animated.
        ResetContent();
        soundManager.StopMusic(stopTimeSeconds: 0.25f);

        // Copied into a field so both objective collections read start values from this list, even
        // the one that runs later inside the coroutine.
        unlockProgressAtStartOfRun = new List<SaveData.UnlockProgress>(saveManager.GetUnlockProgressAtStartOfRun());
        activeChallengeData = saveManager.GetSpChallengeData();
        // Sets readyToFinishRun and fires any callbacks registered so far. Later registrations run
        // immediately through AddFinishCallback.
        FinishRun(); // This does not include unlock animations! (If any future developers need to add dialogs to game over again, please add them after unlock animations)

        // Overrides win streak and stats - IF it's a dailyChallenge
        if (currentRunType == RunType.Daily && showDailyChallengeRun)
        {
           saveManager.GetMetagameSave().SetCurrentDailyChallengeRunStreakShown();
           dailyChallengeRunStreakUI.Refresh(currentDailyChallengeRunStreak);
        }
        else if (RunTypeUtil.AllowPlayerStats(currentRunType))
        {
            // The pooled list is returned when this block ends. It tracks which highlights were
            // shown, to prevent two for the same friend and stat.
            using var usePooledHighlights = GenericPools.GetList(out List<IStatComparisonResult> highlightsToDisplay);
            // Update the user's personal stats using the info from this run
            AppManager.PlayerStatsManager.RefreshCurrentPlayerStats(currentRunData);
            Log.Info(LogGroups.Stats, "Player's stats refreshed from current run");

            // Example: 4 highlight slots with a win streak shown leave slots 0 to 2 for stats.
            // Each slot asks for one highlight, and the returned one is removed from
            // statComparisonResults so it is not offered again. A failed query or a duplicate
            // leaves that slot cleared, so gaps can appear.
            int statsToShow = statHighlightUIs.Count;
            if (shouldShowWinStreak)
            {
                statsToShow--; // Decrementing for the space dedicated to winstreak
            }

            // Loop through UI slots
            for (int i = 0; i < statsToShow; i++)
            {
                // Query PlayerStatsManager for a new stat highlight to show
                if (AppManager.PlayerStatsManager.TryGetStatHighlight(currentRunData, statComparisonResults, out IStatComparisonResult? statHighlight))
                {
                    statComparisonResults.Remove(statHighlight);

                    if (!highlightsToDisplay.Any(s => s.GetCompareFriend() == statHighlight.GetCompareFriend() && s.GetStatName() == statHighlight.GetStatName()))
                    {
                        // Keep track of this one to avoid duplicates
                        highlightsToDisplay.Add(statHighlight);

                        // Update this UI
                        statHighlightUIs[i].Set(statHighlight, currentRunData, saveManager.GetAllGameData());
                    }
                }
            }

            if (shouldShowWinStreak)
            {
                winStreakUI.Refresh(liveWinStreak);
            }

            if (shouldShowTrueFinalBossWinStreak)
            {
                trueFinalBossWinStreakUI.Refresh(trueFinalBossWinStreak);
            }
        }
        
        // Collected here only to decide whether the objectives section is shown.
        // AnimateInCoroutine collects again from the same snapshot to fill the widgets.
        using var usePooledProgressions = GenericPools.GetList(out List<UnlockProgressInfo> unlockCriteriaResult);
        
        // Collect and sort stat objectives
        CollectAndSortProgressionObjectives(unlockCriteriaResult);

        // If there are no stat objectives we should hide the empty progress section - and align window to center
        if (unlockCriteriaResult.Count == 0)
        {
            progressionObjectivesContainer.SetActive(false);
            centerContentLayout.childAlignment = TextAnchor.UpperCenter;
        }
        else
        {
            progressionObjectivesContainer.SetActive(true);
            centerContentLayout.childAlignment = TextAnchor.UpperLeft;
        }
        
        // Endless continuation needs a win of any type, a non-FTUE run and a potential endless
        // save. ContinueRunAsEndless checks that save again against the run id.
        endlessButton.gameObject.SetActive(victoryType != SaveManager.VictoryType.None && isFtueRun == false && saveManager.GetPotentialEndlessSaveData() != null);

        // AnimateIn removes this listener itself, so the deferred start runs once.
        if (LoadingScreen.IsDisplaying())
        {
            // If we have a loading screen, we're likely coming from dev tools. Do not proceed until that's done.
            LoadingScreen.TransitionCompleteSignal.AddListener(AnimateIn);
        }
        else
        {
            AnimateIn();
        }
        
        // If showing the go back button, ensure the LockedInDemo indicator shows if GP input is being used
        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            endlessButton.TrySetLockedInDemoIndicatorVisible(true);
        }

        // Slider value step per row. See fillIncrement for a worked value.
        fillIncrement = 1.0f / (battleScoreUIs.Count - 1);
            
        // Expand the background behind the slider to cover even the first part that doesn't have a UI element
        float singleElementOffset = battleScoresContainer.GetComponent<RectTransform>().rect.width / battleScoreUIs.Count * 0.5f;
        RectTransform sliderRectTransform = battleScoresSlider.GetComponent<RectTransform>();
        float initialSliderSpacingLeft = sliderRectTransform.offsetMin.x;
        float initialSliderSpacingRight = -sliderRectTransform.offsetMax.x;
        float initialContainerSpacingLeft = battleScoresSliderContainer.offsetMin.x;
        float initialContainerSpacingRight = -battleScoresSliderContainer.offsetMax.x;
        battleScoresSliderContainer.offsetMin = new Vector2(singleElementOffset + initialContainerSpacingLeft - initialSliderSpacingLeft,  battleScoresSliderContainer.offsetMin.y);
        battleScoresSliderContainer.offsetMax = new Vector2(-singleElementOffset - initialContainerSpacingRight + initialSliderSpacingRight, battleScoresSliderContainer.offsetMax.y);
    }

    /// <summary>
    /// The locked-in-demo indicator is hidden for mouse input and shown for any other device.
    /// </summary>
    public override void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        base.OnInputModeChanged(deviceID, previousdeviceID);
        
        bool mouseModeEnabled = deviceID == InputDeviceType.Mouse;

        endlessButton.TrySetLockedInDemoIndicatorVisible(!mouseModeEnabled);
    }

    /// <summary>
    /// Entry point of the intro sequence, called directly or from the loading screen signal. Any
    /// running sequence and its tweens are killed first, so two sequences never run at once.
    /// </summary>
    void AnimateIn()
    {
        LoadingScreen.TransitionCompleteSignal.RemoveListener(AnimateIn);
        KillCoroutines();
        
        animationCoroutine = new ManualCoroutine();
        animationCoroutine.Start(AnimateInCoroutine());
    }

    /// <summary>
    /// Only raises skipCoroutine; each step of the sequence checks it and jumps to its end state.
    /// </summary>
    void FastForward()
    {
        skipCoroutine = true;
    }

    /// <summary>
    /// Stops the current sequence and puts every animated widget back to its pre-animation state,
    /// so a fresh AnimateIn starts from the beginning.
    /// </summary>
    void ResetContent()
    {
        KillCoroutines();
        
        battleScoreUIs.ForEach(ui => ui.scoreModifierDisplay.Reset());
        goldUI.Reset();
        winStreakUI.ResetAnimation();
        foreach (var statCalloutUI in statHighlightUIs)
        {
            statCalloutUI.ResetAnimation();
        }

        foreach (var objectiveUI in progressionObjectiveUIs)
        {
            objectiveUI.ResetAnimation();
        }
    }

    /// <summary>
    /// Advances each class's currentLevel up to its precomputed finalLevel and collects the unlock
    /// items of every level passed. Example: currentLevel 3 and finalLevel 5 collect items for
    /// levels 4 and 5. Items from both classes go to one unlock screen, and an empty list shows
    /// nothing.
    /// </summary>
    IEnumerator ShowRemainingClassUnlocksCoroutine()
    {
        var unlocks = new List<UnlockScreen.UnlockDisplayData>();
        
        // Finish main level up animations
        if (mainClassXpData != null)
        {
            while (mainClassXpData.currentLevel < mainClassXpData.finalLevel)
            {
                mainClassXpData.currentLevel++;
                unlocks.AddRange(UnlockScreen.GetClanLevelUpUnlockItems(saveManager, mainClassXpData.classData, mainClassXpData.currentLevel));
            }
        }
        
        // Finish sub level up animations
        if (subClassXpData != null)
        {
            while (subClassXpData.currentLevel < subClassXpData.finalLevel)
            {
                subClassXpData.currentLevel++;
                unlocks.AddRange(UnlockScreen.GetClanLevelUpUnlockItems(saveManager, subClassXpData.classData, subClassXpData.currentLevel));
            }
        }
        
        yield return ShowUnlocksCoroutine(unlocks, TimeBetweenTweens);
    }
    
    /// <summary>
    /// Takes and clears the pending unlocks, so each is shown once. Class unlocks also queue a
    /// checklist change, which the checklist step near the end of AnimateInCoroutine can display.
    /// </summary>
    IEnumerator ShowRunUnlocksCoroutine()
    {
        var unlocks = saveManager.GetAndClearPendingUnlocks();

        // Checklist
        foreach (var unlockedFeature in unlocks)
        {
            if (unlockedFeature.feature == MetagameSaveData.UnlockedFeature.Class)
            {
                saveManager.GetMetagameSave().AddChecklistChange(new ChecklistChangeData { feature = ChecklistFeature.ClassUnlock, mainClassId = unlockedFeature.dataId});
            }
        }
        
        var runUnlocks = UnlockScreen.GetFeatureUnlockItems(saveManager.GetAllGameData(), unlocks);
        yield return ShowUnlocksCoroutine(runUnlocks, TimeBetweenTweens);
    }

    /// <summary>
    /// Plays the results in a fixed order: score and gold, class XP, stat highlights, win streak,
    /// progression objectives, the soul progression screen for region runs, run unlocks, remaining
    /// class unlocks, the checklist, and the one-time endless dialog. Each step waits for its tween
    /// or screen before the next one begins.
    /// </summary>
    IEnumerator AnimateInCoroutine()
    {
        // Clears the selection so no button is highlighted while the sequence plays.
        inputManager.SelectGameUIComponent(null);
        
        yield return AnimateScoreCoroutine();
        
        if (currentRunAllowXpGain)
        {
            yield return AnimateXPCoroutine();
        }
        
        {
            // Each active highlight scales up with an overshoot ease. After the wait the tween is
            // killed and the scale is forced to 1, so a skipped pop still ends at full size.
            // Inactive slots are passed over with no sound or delay.
            foreach (var statHighlight in statHighlightUIs)
            {
                if (!statHighlight.gameObject.activeSelf)
                {
                    continue;
                }
                
                soundManager.PlaySfx("UI_StatBoom");
                var tween = statHighlight.transform.DOScale(1, ScoreTweenDuration).SetEase(Ease.OutBack);
                activeTweens.Add(tween);
                yield return new ManualCoroutine.WaitForSecondsOrCondition(ScoreTweenDuration, () => skipCoroutine);
                tween.Kill();
                activeTweens.Remove(tween);
                statHighlight.transform.localScale = Vector3.one;
                yield return new ManualCoroutine.WaitForSecondsOrCondition(TimeBetweenTweens * 2, () => skipCoroutine);
            }
        }

        // Same pop-in as the highlights, run only when the win streak content was made visible by
        // Refresh.
        if(winStreakUI.ContentRootOrDefault.activeSelf)
        {
            soundManager.PlaySfx("UI_StatBoom");
            var tween = winStreakUI.ContentRootOrDefault.transform.DOScale(1, ScoreTweenDuration).SetEase(Ease.OutBack);
            activeTweens.Add(tween);
            yield return new ManualCoroutine.WaitForSecondsOrCondition(ScoreTweenDuration, () => skipCoroutine);
            tween.Kill();
            activeTweens.Remove(tween);
            winStreakUI.ContentRootOrDefault.transform.localScale = Vector3.one;
            yield return new ManualCoroutine.WaitForSecondsOrCondition(TimeBetweenTweens * 2, () => skipCoroutine);
        }

        {
            // Collects again from the same start snapshot used in Initialize. Only as many
            // objectives as there are widgets are shown, highest priority first.
            using var usePooledProgressions = GenericPools.GetList(out List<UnlockProgressInfo> unlockCriteriaResult);
        
            // Collect and sort stat objectives
            CollectAndSortProgressionObjectives(unlockCriteriaResult);
            
            for (int i = 0; i < unlockCriteriaResult.Count && i < progressionObjectiveUIs.Count; i++)
            {
                ProgressionObjectiveUI progressionObjectiveUI = progressionObjectiveUIs[i];
                UnlockProgressInfo objectiveProgress = unlockCriteriaResult[i];
            
                // Do pop-up animation
                soundManager.PlaySfx("UI_StatBoom");
                // Regular unlocks and mastery-frame entries use different Set overloads. Mastery
                // entries carry a null unlockObj.
                if (objectiveProgress.unlockObj != null)
                {
                    progressionObjectiveUI.Set(objectiveProgress.unlockObj, saveManager);
                }
                else if (objectiveProgress.unlockedMasteryCriteria != null)
                {
                    progressionObjectiveUI.Set(objectiveProgress.unlockedMasteryCriteria, saveManager);
                }
                int fromValue = objectiveProgress.runStartValue;
                int toValue = objectiveProgress.currentValue;
                int maxValue = objectiveProgress.unlockValue;
                progressionObjectiveUI.SetNumericValue(fromValue, maxValue);
                var innerTween = progressionObjectiveUI.transform.DOScale(1, ScoreTweenDuration).SetEase(Ease.OutBack);
                activeTweens.Add(innerTween);
                yield return new ManualCoroutine.WaitForSecondsOrCondition(ScoreTweenDuration, () => skipCoroutine);
                innerTween.Kill();
                activeTweens.Remove(innerTween);
                progressionObjectiveUI.transform.localScale = Vector3.one; // Just in case skipped
            
                // Play the fill animation
                float elapsedTime = 0.0f;
                // The fill fraction and the counted number both run from start to current over
                // XpTweenDuration. Example: 3 to 7 of 10 moves the fill from 0.3 to 0.7 while the
                // number counts 3 to 7. With an unlockValue of 0, the fill stays at 1 and the
                // number stays at 0.
                float startFillAmount = maxValue != 0 ? (float)fromValue / maxValue : 1;
                float endFillAmount = maxValue != 0 ? (float)toValue / maxValue : 1;
                // A per-frame loop instead of a tween, so it stops at the next frame once
                // skipCoroutine is set. The SetNumericValue after it writes the final number
                // either way.
                while (elapsedTime < XpTweenDuration && skipCoroutine == false)
                {
                    elapsedTime += Time.deltaTime;
                    float displayedValue = Mathf.Lerp(maxValue != 0 ? fromValue : 0, maxValue != 0 ? toValue : 0, elapsedTime / XpTweenDuration);
                    float displayedFillAmount = Mathf.Lerp(startFillAmount, endFillAmount, elapsedTime / XpTweenDuration);
                    progressionObjectiveUI.SetNumericValueAndFillAmount((int)System.Math.Round(displayedValue), maxValue, displayedFillAmount);
                    yield return null;
                }
                progressionObjectiveUI.SetNumericValue(toValue, maxValue); // Just in case skipped
                yield return new ManualCoroutine.WaitForSecondsOrCondition(TimeBetweenTweens * 2, () => skipCoroutine);
            }
        }

        // dispatch soul progression data, but only in RegionRuns
        if (saveManager.GetRunType() == RunType.RegionRun)
        {
            // Soul progress has its own screen, shown before the generic unlock screens and only
            // in region runs.
            using var usePooledList = GenericPools.GetList(out List<SoulUnlockProgressInfo> regionSoulUnlocks);
            CollectAndSortSoulProgressionObjectives(regionSoulUnlocks);
            yield return ShowSoulProgressionCoroutine(regionSoulUnlocks, TimeBetweenTweens);
        }
        
        // Run unlocks are shown before the remaining class level-up unlocks.
        yield return ShowRunUnlocksCoroutine();

        yield return ShowRemainingClassUnlocksCoroutine();

        // The compendium opens only when there are checklist changes other than class-level ones.
        // The changes are taken and cleared, and the sequence waits until the compendium reports
        // completion.
        if (saveManager.GetMetagameSave().HasChecklistChangesToShow()
            && saveManager.GetMetagameSave().HasChecklistOnlyClassLevelChangesToShow() == false)
        {
            // Checklist
            yield return new ManualCoroutine.WaitForSecondsOrCondition(TimeBetweenTweens * 2, () => skipCoroutine);
            List<ChecklistChangeData> changes = saveManager.GetMetagameSave().GetAndClearChecklistChanges();
            screenManager.ShowScreen(ScreenName.Compendium, (IScreen screen) =>
            {
                (screen as CompendiumScreen).ShowChecklistChanges(changes);
            });
            bool checklistOpen = true;
            screenManager.OnScreenCompleted(ScreenName.Compendium, (IScreen a) =>
            {
                checklistOpen = false;
            });
            yield return new WaitWhile(() => checklistOpen);
        }
        
        // After all the stuff in the run, show the first dialog about endless! 
        if (saveManager.HasSeenOneTimeMessage(OneTimeMessage.StartEndless) == false && endlessButton.isActiveAndEnabled)
        {
            // Wait until no screen is active that delays FTUE messages.
            yield return new WaitUntil(() => screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue() == false);
            // Runs once per save, and only while the endless button is actually showing. The
            // one-time message is marked complete before the dialog opens, and the
            // FtueSequenceActive scope spans both the delay and the dialog.
            using (new GameStateManager.FtueSequenceActive().SetActive())
            {
                yield return new ManualCoroutine.WaitForSecondsOrCondition(0.4f, () => skipCoroutine);
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.StartEndless);
                yield return screenManager.WaitForDialog(new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.StartEndless),
                    anchor = Dialog.Anchor.Center,
                    showOverlay = false,
                    overlayBlocksInteraction = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen",
                }, new CutoutOverlay.Data
                {
                    targetRectTransform = endlessButton.GetComponent<RectTransform>(),
                    shape = CutoutOverlay.Shape.Rectangle,
                    sizeFactor = new Vector2(.35f, .15f)
                }, false);
            }
        }

        // Clearing the reference marks the sequence as done, which lets ApplyScreenInput handle
        // directional navigation again.
        animationCoroutine = null;
    }

    /// <summary>
    /// Standard runs tally each battle row in order, and endless runs count up battles won. Gold is
    /// applied last. Whatever the tally reached, the labels are then set to finalScore and
    /// battlesCompleted.
    /// </summary>
    IEnumerator AnimateScoreCoroutine()
    {
        yield return new ManualCoroutine.WaitForSecondsOrCondition(TimeBetweenTweens, () => skipCoroutine);

        if (battleScoresStandardAnimatedUI.gameObject.activeSelf)
        {
            // Score items
            for (int i = 0; i < battleScoreUIs.Count; i++)
            {
                yield return AnimateScoreModifierCoroutine(battleScoreUIs[i].scoreModifierDisplay, i);
            }
        }
        else if (battleScoresEndlessAnimatedUI.gameObject.activeSelf)
        {
            yield return AnimateBattlesWonCoroutine();
        }

        yield return new ManualCoroutine.WaitForSecondsOrCondition(TimeBetweenTweens, () => skipCoroutine);

        // Gold
        if (goldAnimatedUI.gameObject.activeSelf)
        {
            yield return AnimateScoreModifierCoroutine(goldUI, 0);
        }

        ShowScore(finalScore);
        ShowBattlesWon(battlesCompleted);
    }

    /// <summary>
    /// Per-row timeline, with ScoreTweenDuration 0.6 and TimeBetweenTweens 0.2 as an example: the
    /// row appears, a 0.3 lead-in follows (half the tween), the score tweens over 0.8, and a 0.5
    /// tail completes the row. That is 1.6 seconds per row unless skipped. Gold uses index 0.
    /// </summary>
    IEnumerator AnimateScoreModifierCoroutine(ScoreModifierDisplay scoreUI, int index)
    {
        // Padded empty rows have no modifier data, so they are passed over with no sound, slider
        // movement or delay.
        if (scoreUI.ScoreModifierData == null)
        {
            yield break;
        }

        float scoreTweenDuration = ScoreTweenDuration + TimeBetweenTweens;
        float offset = ScoreTweenDuration / 2;

        // Row 0 leaves the slider where it is. Later rows move it to index * fillIncrement over
        // the length of the lead-in.
        if (index > 0)
        {
            battleScoresSlider.DOValue(index * fillIncrement, offset).SetEase(Ease.OutBack);
        }

        if (scoreUI.TryGetComponent(out BattleScoreUI battleScoreUI))
        {
            if (!skipCoroutine)
            {
                // The sound cue is numbered by battle. Example: in a region run, index 8 plays the
                // row's cue name followed by "_SoulSavior_9"; other runs and earlier battles use
                // "_" instead. Non-battle rows such as gold play the generic stat sound.
                string suffix = "_";
                int runIndex = index + 1;
                if (saveManager.IsRegionRun == true && runIndex >= 9)
                    suffix = "_SoulSavior_";                
                
                soundManager.PlaySfx($"{battleScoreUI.scoreEventData.scoreSfxCueName}{suffix}{runIndex}");
            }
        }
        else
        {
            soundManager.PlaySfx("UI_StatBoom");
        }
        
        scoreUI.Appear();

        yield return new ManualCoroutine.WaitForSecondsOrCondition(offset, () => skipCoroutine);

        // The row's modifier is applied to the running score, and the next row starts from this
        // new value.
        float nextScore = scoreUI.ScoreModifierData.ApplyTo(currentlyDisplayedScore);
        yield return AnimateScore(currentlyDisplayedScore, nextScore, scoreTweenDuration);
        
        currentlyDisplayedScore = nextScore;

        yield return new ManualCoroutine.WaitForSecondsOrCondition(scoreTweenDuration - offset, () => skipCoroutine);
    }
     
    /// <summary>
    /// Same timing shape as one score row: a half-tween lead-in, a count-up from the displayed
    /// value to battlesCompleted, then the rest of the slot.
    /// </summary>
    IEnumerator AnimateBattlesWonCoroutine()
    {
        float scoreTweenDuration = ScoreTweenDuration + TimeBetweenTweens;
        float offset = ScoreTweenDuration / 2;
            
        yield return new ManualCoroutine.WaitForSecondsOrCondition(offset, () => skipCoroutine);

        yield return AnimateBattlesWon(currentlyDisplayedEndlessBattles,  battlesCompleted, scoreTweenDuration);
            
        yield return new ManualCoroutine.WaitForSecondsOrCondition(scoreTweenDuration - offset, () => skipCoroutine);
    }

    /// <summary>
    /// Main class first, then sub class. The null and zero-XP checks inside AnimateClassXPCoroutine
    /// make either one a no-op.
    /// </summary>
    IEnumerator AnimateXPCoroutine()
    {
        yield return new ManualCoroutine.WaitForSecondsOrCondition(TimeBetweenTweens, () => skipCoroutine);

        yield return AnimateClassXPCoroutine(mainClassInfo.GetClassLevelMeterUI(), mainClassXpData);

        yield return new ManualCoroutine.WaitForSecondsOrCondition(TimeBetweenTweens, () => skipCoroutine);

        yield return AnimateClassXPCoroutine(subClassInfo.GetClassLevelMeterUI(), subClassXpData);
    }

    /// <summary>
    /// Plays the XP gain one level segment at a time. Each pass fills at most up to the next level,
    /// taking time in proportion to the share of that level's requirement being filled. If the
    /// segment completed the level, it levels up and shows that level's unlocks.
    /// </summary>
    IEnumerator AnimateClassXPCoroutine(ClassLevelMeterUI levelMeter, ClassXpData? data)
    {
        if (data == null)
        {
            yield break;
        }

        if (data.xpToAdd <= 0)
        {
            yield break;
        }
        
        var balanceData = saveManager.GetBalanceData();
        bool isClassUnlocked = saveManager.IsClassUnlockedInMetagame(data.classData, false);
        while (data.xpToAdd > 0)
        {
            int xpRequiredForNextLevel = balanceData.GetXPRequiredForNextClassLevel(data.currentLevel);
            // XP still missing to reach the next level from the current XP
            int xpRequiredForNextLevelAndMaxLevel = xpRequiredForNextLevel - data.currentXp;

            // Example: a level needs 200, currentXp is 150 and xpToAdd is 120. The remainder is
            // 50, so additionalXp is 50 and the duration is 50 / 200, a quarter of
            // XpTweenDuration. The level then advances, XP resets to 0, and 70 remains for the
            // next pass.
            int additionalXp = Mathf.Min(data.xpToAdd, xpRequiredForNextLevelAndMaxLevel);
            float tweenDuration = ((float)additionalXp / xpRequiredForNextLevel) * XpTweenDuration;
            int newTotalXp = data.currentXp + additionalXp;

            if (!skipCoroutine)
                SoundManager.PlaySfxTagSignal.Dispatch("LevelTicker");

            var tween = DOVirtual.Float(data.currentXp, newTotalXp, tweenDuration, (float d) =>
            {
                levelMeter.ShowXp(data.currentLevel, (int)d, isClassUnlocked, balanceData);
            })
            .SetEase(Ease.Linear); 
            activeTweens.Add(tween);
            yield return new ManualCoroutine.WaitForSecondsOrCondition(tweenDuration, () => skipCoroutine);
            
            // The ticker loop starts only when not skipping, but it is stopped after every segment
            // either way.
            SoundManager.StopSfxTagSignal.Dispatch("LevelTicker");
            if (!skipCoroutine)
                SoundManager.PlaySfxSignal.Dispatch("UI_PointsTickerFinal");
            tween.Kill();
            activeTweens.Remove(tween);
            levelMeter.ShowXp(data.currentLevel, newTotalXp, isClassUnlocked, balanceData); // Just in case skipped

            // additionalXp reaches the remainder only when the gain filled the current level.
            // Otherwise xpToAdd drops to 0 here and the loop ends partway into the level.
            if (additionalXp >= xpRequiredForNextLevelAndMaxLevel)
            {
                // Adding xp put us to the next level
                data.currentLevel++;
                data.currentXp = 0;
                yield return ShowUnlocksCoroutine(UnlockScreen.GetClanLevelUpUnlockItems(saveManager, data.classData, data.currentLevel), TimeBetweenTweens);
            }
            
            data.xpToAdd -= additionalXp;
        }
    }

    /// <summary>
    /// Tweens the label with rounded values, then writes the exact end value, so a skip still shows
    /// the right number.
    /// </summary>
    IEnumerator AnimateScore(float start, float end, float duration)
    {
        var tween = DOVirtual.Float(start, end, duration, (float d) =>
        {
            ShowScore(Mathf.RoundToInt(d));
        })
        .SetEase(Ease.InOutQuad);
        activeTweens.Add(tween);
        yield return new ManualCoroutine.WaitForSecondsOrCondition(duration, () => skipCoroutine);
        tween.Kill();
        activeTweens.Remove(tween);
        ShowScore(Mathf.RoundToInt(end)); // Just in case skipped
    }
    
    IEnumerator AnimateBattlesWon(float start, float end, float duration)
    {
        var tween = DOVirtual.Float(start, end, duration, (float d) =>
            {
                ShowBattlesWon(Mathf.RoundToInt(d));
            })
            .SetEase(Ease.InOutQuad);
        activeTweens.Add(tween);
        yield return new ManualCoroutine.WaitForSecondsOrCondition(duration, () => skipCoroutine);
        tween.Kill();
        activeTweens.Remove(tween);
        ShowBattlesWon(Mathf.RoundToInt(end)); // Just in case skipped
    }

    void ShowScore(int score)
    {
        finalScoreStatLabel.SetTextSafe(score.FormatNumber());
    }
    
    void ShowBattlesWon(int battles)
    {
        battleScoresEndlessLabel.SetTextSafe(battles.FormatNumber());
    }

    /// <summary>
    /// Opens the unlock screen with the given items after the delay and waits while it stays
    /// active. Null or empty lists return without any wait.
    /// </summary>
    IEnumerator ShowUnlocksCoroutine(List<UnlockScreen.UnlockDisplayData>? unlocks, float delay)
    {
        if (unlocks.IsNullOrEmpty()) yield break;

        yield return new ManualCoroutine.WaitForSecondsOrCondition(delay, () => skipCoroutine);

        screenManager.ShowScreen(ScreenName.Unlock, (IScreen screen) =>
        {
            (screen as UnlockScreen).SetUnlockedItems(unlocks);
        });

        yield return new WaitWhile(() => screenManager.GetScreenActive(ScreenName.Unlock));
    }
    
    /// <summary>
    /// Same pattern as ShowUnlocksCoroutine, for the soul progression screen.
    /// </summary>
    IEnumerator ShowSoulProgressionCoroutine(List<SoulUnlockProgressInfo>? soulUnlocks, float delay)
    {
        if (soulUnlocks.IsNullOrEmpty()) yield break;

        yield return new ManualCoroutine.WaitForSecondsOrCondition(delay, () => skipCoroutine); 

        screenManager.ShowScreen(ScreenName.SoulProgression, (IScreen screen) =>
        {
            (screen as SoulProgressionScreen).SetSoulUnlockProgress(soulUnlocks);
        });

        yield return new WaitWhile(() => screenManager.GetScreenActive(ScreenName.SoulProgression));
    }

    /// <summary>
    /// Builds the objective list for the current run. It joins regular unlock criteria with
    /// mastery-frame criteria, pairs each with its start value from the snapshot, sorts by
    /// GetPrioScore, and keeps only entries that moved this run without having been complete at the
    /// start. The caller's list is cleared and refilled.
    /// </summary>
    void CollectAndSortProgressionObjectives(List<UnlockProgressInfo> unlockCriteriaResult)
    {
        // Collect unlocks and sort them
        {
            // Maps each unlock id to its progress at run start. A later duplicate id overwrites
            // the earlier one.
            using var usePooledDict = GenericPools.GetDictionary(out Dictionary<string, int> runStartValues); 
            foreach (var progress in unlockProgressAtStartOfRun)
            {
                runStartValues[progress.dataId] = progress.progress;
            }
            
            using var usePooledList = GenericPools.GetList(out List<(MetagameSaveData.UnlockedFeature u, IHasUnlockCriteria criteria)> unlockCriterias);
            saveManager.CollectUnlocksShownInGameOverScreen(unlockCriterias);
        
            using var usePooledList2 = GenericPools.GetList(out List<UnlockProgressInfo> sortedByProgress);
        
            foreach (var criteria in unlockCriterias)
            {
                // Criteria whose progress can't be read are left out. When no start value was
                // recorded, the current value is used instead, which makes start equal current, so
                // the filter below drops the entry.
                if (saveManager.TryGetUnlockCriteriaProgress(criteria.criteria.GetUnlockCriteria(), out int currentValue, out int unlockValue))
                {
                    // Start value cannot just be calculated like this, as we might have gained some of the unlock progress back when using pyre hearts
                    // Note: We can't move this out of here because runStartValues is a pooled dictionary
                    if (!runStartValues.TryGetValue(criteria.criteria.GetID(), out int runStartValue))
                    {
                        runStartValue = currentValue;
                    }
                    
                    sortedByProgress.Add(new UnlockProgressInfo
                    {
                        unlockObj = criteria.criteria,
                        runStartValue = runStartValue,
                        currentValue = currentValue,
                        unlockValue = unlockValue,
                        unlockType = criteria.u
                    });
                }
            }
            
            // Take mastery frames into account
            {
                using var usePooledList3 = GenericPools.GetList(out List<(MasteryFrameType masteryFrameType, IUnlockedMasteryCriteria unlockMasteryFrameData)> masteryFrameUnlockDatas);
                saveManager.CollectMasteryFrameUnlocksShownInGameOverScreen(masteryFrameUnlockDatas);
                
                // Mastery frames are looked up in the snapshot by the frame type's name. Their
                // entries carry the criteria in unlockedMasteryCriteria and leave unlockObj null.
                foreach (var masteryFrameUnlockData in masteryFrameUnlockDatas)
                {
                    // Start value cannot just be calculated like this, as we might have gained some of the unlock progress back when using pyre hearts
                    // Note: We can't move this out of here because runStartValues is a pooled dictionary
                    if (!runStartValues.TryGetValue(masteryFrameUnlockData.masteryFrameType.ToString(),
                            out int runStartValue))
                    {
                        runStartValue = masteryFrameUnlockData.unlockMasteryFrameData.GetCurrentCount();
                    }
                    
                    sortedByProgress.Add(new UnlockProgressInfo
                    {
                        unlockObj = null,
                        unlockedMasteryCriteria = masteryFrameUnlockData.unlockMasteryFrameData,
                        runStartValue = runStartValue,
                        currentValue = masteryFrameUnlockData.unlockMasteryFrameData.GetCurrentCount(),
                        unlockValue = masteryFrameUnlockData.unlockMasteryFrameData.GetTargetUnlockCount(),
                        unlockType = MetagameSaveData.UnlockedFeature.MasteryCardFrame
                    });
                }
            }

            // Sorted by descending priority. List.Sort is not stable, so entries with equal scores
            // have no fixed order.
            sortedByProgress.Sort((infoA, infoB) =>
            {
                return GetPrioScore(infoB).CompareTo(GetPrioScore(infoA));
            });

            unlockCriteriaResult.Clear();
            // Example with an unlockValue of 10: start 4 and current 7 is kept. Start 7 and
            // current 7 made no progress. Start 10 and current 10 was already complete at the
            // start.
            foreach (var sortedEntry in sortedByProgress)
            {
                // Do not add if there was no progress this run (unlocked at a previous run), or if unlocked before run started
                if (sortedEntry.runStartValue != sortedEntry.currentValue && sortedEntry.runStartValue < sortedEntry.unlockValue)
                {
                    unlockCriteriaResult.Add(sortedEntry);
                }
            }

            // During PAX Demo, do not display section. Do this right before return, as we still want the collect step above to have putting the items where expected.
            if(CoreUtil.IsPaxDemoBuild())
            {
                // An empty result makes Initialize hide the objectives section and makes
                // AnimateInCoroutine show no objectives.
                unlockCriteriaResult.Clear();
            }
        }
    }
    
    /// <summary>
    /// Builds up to two entries per displayable soul, tier-1 locked ones included. One is progress
    /// toward the soul's own tier; the other is progress toward its next tier, marked
    /// isNextCriteria. The filter is stricter than for objectives: a non-null object, a positive
    /// target, non-negative values, progress that went up this run, and a start below the target.
    /// </summary>
    void CollectAndSortSoulProgressionObjectives(List<SoulUnlockProgressInfo> unlockCriteriaResult)
    {
        // Collect unlocks and sort them
        {
            using var usePooledDict = GenericPools.GetDictionary(out Dictionary<string, int> runStartValues); 
            foreach (var progress in unlockProgressAtStartOfRun)
            {
                runStartValues[progress.dataId] = progress.progress;
            }

            // Get all souls and their current tier.
            var listOfSoulsData = new List<SoulData>();
            SoulHelper.GetDisplayableSouls(saveManager, listOfSoulsData, includeTier1Locked: true);
            
            using var usePooledList2 = GenericPools.GetList(out List<SoulUnlockProgressInfo> sortedByProgress);
            foreach (SoulData data in listOfSoulsData)
            {
                // current tier progress
                if (saveManager.TryGetUnlockCriteriaProgress(data.GetUnlockCriteria(), out int currentValue, out int unlockValue))
                {
                    // Start value cannot just be calculated like this, as we might have gained some of the unlock progress back when using pyre hearts
                    // Note: We can't move this out of here because runStartValues is a pooled dictionary
                    if (!runStartValues.TryGetValue(data.GetID(), out int runStartValue))
                    {
                        runStartValue = currentValue;
                    }

                    // Example: a tier-2 soul at 5 of 5 is a level-up, and a tier-1 soul at 5 of 5
                    // is an unlock. Below the target, both flags are false.
                    bool isLevelUp = data.GetTierLevel() > 1 && currentValue >= unlockValue;
                    bool isUnlock = data.GetTierLevel() == 1 && currentValue >= unlockValue;
                    
                    sortedByProgress.Add(new SoulUnlockProgressInfo
                    {
                        unlockObj = data,
                        nextUnlockObj = data.GetNextTier(),
                        runStartValue = runStartValue,
                        currentValue = currentValue,
                        unlockValue = unlockValue,
                        isLevelUp = isLevelUp,
                        isUnlock = isUnlock,
                        isNextCriteria = false,
                        unlockType = MetagameSaveData.UnlockedFeature.Soul
                    });
                }
                
                // next tier progress
                SoulData nextTierData = data.GetNextTier();
                // Next-tier entries never set isLevelUp or isUnlock, and their start value falls
                // back to the current value the same way as for the current tier.
                if (nextTierData != null && saveManager.TryGetUnlockCriteriaProgress(nextTierData.GetUnlockCriteria(), out int nextTierCurrentValue, out int nextTierUnlockValue))
                {
                    // same as above, can't directly reduce value with the amout of life drained
                    if (!runStartValues.TryGetValue(nextTierData.GetID(), out int runStartValue))
                    {
                        runStartValue = nextTierCurrentValue;
                    }
                    
                    sortedByProgress.Add(new SoulUnlockProgressInfo
                    {
                        unlockObj = data,
                        nextUnlockObj = nextTierData,
                        runStartValue = runStartValue,
                        currentValue = nextTierCurrentValue,
                        unlockValue = nextTierUnlockValue,
                        isLevelUp = false,
                        isUnlock = false,
                        isNextCriteria = true,
                        unlockType = MetagameSaveData.UnlockedFeature.Soul
                    });
                }
            }
                
            sortedByProgress.Sort((infoA, infoB) =>
            {
                return GetSoulPrioScore(infoB).CompareTo(GetSoulPrioScore(infoA));
            });
            
            unlockCriteriaResult.Clear();
            foreach (var sortedEntry in sortedByProgress)
            {
                // Do not add if there was no progress this run (unlocked at a previous run), or if unlocked before run started
                if (sortedEntry.unlockObj != null 
                    && sortedEntry.unlockValue > 0
                    && sortedEntry.currentValue >= 0
                    && sortedEntry.runStartValue >= 0
                    && sortedEntry.currentValue >= sortedEntry.runStartValue
                    && sortedEntry.runStartValue != sortedEntry.currentValue 
                    && sortedEntry.runStartValue < sortedEntry.unlockValue)
                {
                    unlockCriteriaResult.Add(sortedEntry);
                }
            }

            // During PAX Demo, do not display section. Do this right before return, as we still want the collect step above to have putting the items where expected.
            if(CoreUtil.IsPaxDemoBuild())
            {
                unlockCriteriaResult.Clear();
            }
        }
    }

    /// <summary>
    /// Ranks an objective for display. A zero target or a target already reached before the run
    /// scores 0; an unlock during the run scores by type, from 500 to 2000. Partial progress scores
    /// the share gained plus a bonus past 80%. Example with an unlockValue of 8: start 2, current 6
    /// is 0.25 to 0.75, giving 50 + 0 = 50. Partial scores stay below 200, so any unlock gained
    /// this run ranks above them.
    /// </summary>
    internal static int GetPrioScore(UnlockProgressInfo unlockProgressInfo)
    {
        if (unlockProgressInfo.unlockValue == 0)
        {
            return 0;
        }

        // Already unlocked before the run started
        if (unlockProgressInfo.runStartValue >= unlockProgressInfo.unlockValue)
        {
            return 0;
        }

        // Unlocked during this run
        if (unlockProgressInfo.currentValue >= unlockProgressInfo.unlockValue)
        {
            return GetUnlockedPrioScore(unlockProgressInfo);
        }

        // Both ratios are below 1 here, because the branches above handled values at or above
        // unlockValue. With these arguments the call returns the ratio itself, or 0 when the ratio
        // is negative.
        float startProgress = Mathf.Clamp(0f, (float)unlockProgressInfo.runStartValue / unlockProgressInfo.unlockValue, 1f);
        float currentProgress = Mathf.Clamp(0f, (float)unlockProgressInfo.currentValue / unlockProgressInfo.unlockValue, 1f);
        int score = 0;
        float progressGained = Mathf.Max(0f, currentProgress - startProgress);
        score += (int)(progressGained * 100f);
        // Bonus for the last fifth of progress: current 0.9 maps to about 0.5, or about 50 points.
        // At or below 0.8 it is 0.
        float nearCompletion = Mathf.Max(0f, currentProgress - 0.8f) / 0.2f;
        return score + (int)(nearCompletion * 100f);
    }

    /// <summary>
    /// Class unlocks rank first, then pyre hearts, then every other unlock type.
    /// </summary>
    internal static int GetUnlockedPrioScore(UnlockProgressInfo info)
    {
        switch (info.unlockType)
        {
            case MetagameSaveData.UnlockedFeature.Class:
                return 2000;
            case MetagameSaveData.UnlockedFeature.PyreHeart:
                return 1000;
            default:
                return 500;
        }
    }

    /// <summary>
    /// Same scheme as GetPrioScore, except every soul unlocked during the run scores a flat 1000.
    /// </summary>
    internal static int GetSoulPrioScore(SoulUnlockProgressInfo unlockProgressInfo)
    {
        if (unlockProgressInfo.unlockValue == 0)
        {
            return 0;
        }

        // Already unlocked before the run started
        if (unlockProgressInfo.runStartValue >= unlockProgressInfo.unlockValue)
        {
            return 0;
        }

        // Unlocked during this run
        if (unlockProgressInfo.currentValue >= unlockProgressInfo.unlockValue)
        {
            return 1000;
        }

        float startProgress = Mathf.Clamp(0f, (float)unlockProgressInfo.runStartValue / unlockProgressInfo.unlockValue, 1f);
        float currentProgress = Mathf.Clamp(0f, (float)unlockProgressInfo.currentValue / unlockProgressInfo.unlockValue, 1f);
        int score = 0;
        float progressGained = Mathf.Max(0f, currentProgress - startProgress);
        score += (int)(progressGained * 100f);
        float nearCompletion = Mathf.Max(0f, currentProgress - 0.8f) / 0.2f;
        return score + (int)(nearCompletion * 100f);
    }

    /// <summary>
    /// Leaves the screen. Demo builds go to the upsell screen and from there to the main menu. A
    /// run with a challenge or share id reopens its challenge details. Otherwise the destination
    /// depends on the run type.
    /// </summary>
    void Continue()
    {
        AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
        CleanUpBeforeLeavingScreen();
        
        if (CoreUtil.IsDemoBuild() || CoreUtil.IsPaxDemoBuild())
        {
            screenManager.ShowScreen(ScreenName.DemoUpsell, (IScreen screen) =>
            {
                (screen as DemoUpsellScreen)?.Setup(() =>
                {
                    screenManager.ReturnToMainMenu();
                });
            });
            return;
        }
        
        if (currentChallengeId != null)
        {
            screenManager.ShowChallengeDetailsScreen(screen =>
            {
                // A challenge id equal to the newest generated daily id counts as the daily
                // challenge; the negation of that result is passed as the fourth argument to
                // FetchChallenge.
                bool isDailyChallenge = currentChallengeId == ChallengeData.GenerateLatestDailyChallengeId();
                (screen as ChallengeDetailsScreen).FetchChallenge(currentRunType, currentChallengeId, false, !isDailyChallenge, false);
            });
            return;
        }

        switch (currentRunType)
        {
            case RunType.MalickaChallenge:
                screenManager.ReturnToDimensionalPortal(activeChallengeData);
                break;
            case RunType.RegionRun:
                screenManager.ReturnToRiftStation();
                break;
            default:
                screenManager.ReturnToMainMenu();
                break;
        }
    }

    /// <summary>
    /// Temporary card modifiers are reset on the aggregate data's cards before the summary screen
    /// receives that data.
    /// </summary>
    void ShowRunSummary()
    {
        AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
        CleanUpBeforeLeavingScreen();

        foreach (var card in currentRunData.GetCards())
        {
            card.ResetTemporaryCardModifiers(saveManager);
        }
        
        screenManager.ShowScreen(ScreenName.RunSummary, (IScreen screen) =>
        {
            // Make sure the run summary shows the right data
            (screen as RunSummaryScreen).Setup(currentRunData);
        });
    }

    /// <summary>
    /// Resets card statistics and fires finish callbacks before starting a new run. Demo builds
    /// route through the upsell screen and then start a Class run with an empty id.
    /// </summary>
    void RestartRun()
    {
        CleanUpBeforeLeavingScreen();
        cardStatistics.ResetAllStats();

        FinishRun();

        if (CoreUtil.IsDemoBuild() || CoreUtil.IsPaxDemoBuild())
        {
            screenManager.ShowScreen(ScreenName.DemoUpsell, (IScreen screen) =>
            {
                (screen as DemoUpsellScreen)?.Setup(() =>
                {
                    gameStateManager.StartNewRun(RunType.Class, string.Empty);
                });
            });
            return;
        }

        // These are the run types for which Initialize showed the restart button. Any other type
        // goes to the main menu instead.
        if (currentRunType == RunType.Class || currentRunType == RunType.Custom || currentRunType == RunType.RegionRun)
        {
            gameStateManager.StartNewRun(currentRunType, string.Empty);
        }
        else
        {
            // Should never be able to get here, but just in case, take the player back to the main menu so
            //  it doesn't stay on the game over screen forever.
            AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
            screenManager.ReturnToMainMenu();
        }
    }

    /// <summary>
    /// Does nothing but log unless a potential endless save exists and has the same id as this
    /// run's aggregate data. Pending finish callbacks are dropped rather than fired before the
    /// endless run is created and looped.
    /// </summary>
    void ContinueRunAsEndless()
    {
        if(saveManager.GetPotentialEndlessSaveData() == null
           || saveManager.GetPotentialEndlessSaveData().GetID() != currentRunData.GetID())
        {
            Log.Error(LogGroups.Gameflow, $"Hitting 'Play Endless' button but there is no valid run to continue. (exists: {saveManager.GetPotentialEndlessSaveData() != null})");
            return;
        }

        CleanUpBeforeLeavingScreen();

        finishRunCallback = null; // If finish run notifications has started already, clear the callback, as we do not want to finish the run in endless continue
        saveManager.CreateEndlessRunFromPotential();
        gameStateManager.LoopEndlessRun(); 
    }

    /// <summary>
    /// Shared exit step. It sets the skip flag, stops the sequence and its tweens, fades the music,
    /// and stops the tagged battle and ticker loops.
    /// </summary>
    void CleanUpBeforeLeavingScreen()
    {
        skipCoroutine = true;
        KillCoroutines();
        soundManager.StopMusic(stopTimeSeconds: 0.25f);
        soundManager.StopAllSfxByTag("battle_end");
        soundManager.StopAllSfxByTag("LevelTicker");
        soundManager.StopAllSfxByTag("BattleIntroLoop");
        soundManager.StopAllSfxByTag("BattleIntroRegionRunLoop");
        // Only pending card-mastery unlocks are dropped on leaving; pending unlocks of other types
        // stay.
        saveManager.ClearPendingUnlocksOfType(MetagameSaveData.UnlockedFeature.CardMastery);
    }

    // If the function is already completed, the callback will get called immediately.
    public void AddFinishCallback(System.Action finishRunCallback)
    {
        // Callbacks accumulate in the delegate. If the run is already finished, the new callback
        // runs now and the delegate is cleared; otherwise it waits for FinishRun.
        this.finishRunCallback += finishRunCallback;

        if (readyToFinishRun)
        {
            this.finishRunCallback?.Invoke();
            this.finishRunCallback = null;
        }
    }
    
    /// <summary>
    /// Each registered callback runs at most once, because the delegate is set to null after
    /// invocation. Called from Initialize, RestartRun and OnDestroy.
    /// </summary>
    void FinishRun()
    {
        readyToFinishRun = true;
        finishRunCallback?.Invoke();
        finishRunCallback = null;
    }
    
    /// <summary>
    /// Checks inputs in a fixed order. The back button or a close input goes to Continue, and close
    /// inputs also play a click. Then come the restart, run summary and endless buttons, then a
    /// generic click to fast-forward, and last directional navigation. Returning true means the
    /// input was handled here.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) || InputHelper.IsCloseInput(triggeredMappingID))
        {
            if(InputHelper.IsCloseInput(triggeredMappingID))
            {
                soundManager.PlaySfx("UI_Click");
            }
            Continue();
            return true;
        }

        if (restartButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            RestartRun();
            return true;
        }
        

        if (runSummaryButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            ShowRunSummary();
            return true;
        }
        
        if (endlessButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            ContinueRunAsEndless();
            return true;
        }

        // Any click not taken by a button above fast-forwards the sequence. It is consumed even
        // when no sequence is running.
        if (InputHelper.IsClickInput(triggeredMappingID, mapping))
        {
            // If animating, fast forward it
            // Animation requires a number of steps to complete in sequence to line up when we swap between cursor/gamepad inputs
            FastForward();
            return true;
        }



        if (inputManager != null && inputManager.currentInputModeUsesNavigation)
        {
            if (triggeredMappingID == InputManager.Controls.Left
                || triggeredMappingID == InputManager.Controls.Right
                || triggeredMappingID == InputManager.Controls.Up
                || triggeredMappingID == InputManager.Controls.Down)
            {
                // While the sequence runs, directional input only clears the selection and is
                // consumed.
                if (animationCoroutine != null)
                {
                    // Deselect whatever's highlighted during animation
                    if (inputManager.GetSelectedGameUIComponent() != null)
                    {
                        inputManager.SelectGameUIComponent(null);
                    }
                    
                    return true;
                }
                
                // After the sequence, if nothing is selected, the first selectable child of the
                // first battle row is chosen, else the gold display, else the run info. The input
                // still falls through to return false.
                if (inputManager.GetSelectedGameUIComponent() == null)
                {
                    // if Nothing is selected, then we need to select an item, first preference is the first battle score, then the gold, then the run info
                    IGameUIComponent? uiCandidate = battleScoreUIs.Count > 0 ? battleScoreUIs[0].GetComponentInChildren<IGameUIComponent>() : null;
                    IGameUIComponent? goldCandidate = goldUI.GetComponentInChildren<IGameUIComponent>();
                    IGameUIComponent? runInfoCandidate = runInfoUI.GetComponentInChildren<IGameUIComponent>();
                    if (uiCandidate != null)
                    {
                        inputManager.SelectGameUIComponent(uiCandidate);
                    }
                    else if (goldCandidate != null)
                    {
                        inputManager.SelectGameUIComponent(goldCandidate);
                    }
                    else if (runInfoCandidate != null)
                    {
                        inputManager.SelectGameUIComponent(runInfoCandidate);
                    }
                }
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Data for one objective bar. runStartValue, currentValue and unlockValue use the criteria's
    /// own units. Regular entries set unlockObj, and mastery-frame entries set
    /// unlockedMasteryCriteria instead.
    /// </summary>
    public struct UnlockProgressInfo
    {
        public IHasUnlockCriteria unlockObj;
        public IUnlockedMasteryCriteria? unlockedMasteryCriteria;
        public int runStartValue;
        public int currentValue;
        public int unlockValue;
        public MetagameSaveData.UnlockedFeature unlockType;
    }
    
    /// <summary>
    /// Soul variant. unlockObj is the soul at its current tier and nextUnlockObj its next tier;
    /// isNextCriteria tells which of the two the values measure.
    /// </summary>
    public struct SoulUnlockProgressInfo
    {
        public IHasUnlockCriteria unlockObj;
        public IHasUnlockCriteria? nextUnlockObj;
        public IUnlockedMasteryCriteria? unlockedMasteryCriteria;
        public int runStartValue;
        public int currentValue;
        public int unlockValue;
        public bool isLevelUp;
        public bool isUnlock;
        public bool isNextCriteria;
        public MetagameSaveData.UnlockedFeature unlockType;
    }
    
    /// <summary>
    /// Mutable XP state for one class during the animation. AnimateClassXPCoroutine spends xpToAdd
    /// and advances currentLevel and currentXp. finalLevel, where the whole gain ends, is computed
    /// up front so ShowRemainingClassUnlocksCoroutine can catch up to it.
    /// </summary>
    private sealed class ClassXpData
    {
        public readonly ClassData classData;
        public int currentLevel;
        public int currentXp;
        public int xpToAdd;
        public int finalLevel;
        public int finalXp;

        public ClassXpData(ClassData setClassData, int level, int xp, int score, bool isMainClan, BalanceData balanceData)
        {
            classData = setClassData;
            currentLevel = level;
            currentXp = xp;
            
            // Calculate the xp gained from the score, capped at what is needed to reach the max class level
            int totalXpGained = Mathf.RoundToInt(score * balanceData.GetClanXpFactor(isMainClan));
            // Example: a score of 1000 with a factor of 0.5 gives 500 XP. If only 300 more are
            // needed to reach the max level, xpToAdd is 300.
            int maxXpGainToEvade = balanceData.GetXPRequiredForMaxClassLevel(level, xp);
            xpToAdd = Mathf.Min(totalXpGained, maxXpGainToEvade);
            
            // Calculate final level/xp 
            finalLevel = currentLevel;
            // finalLevel and finalXp start from the current values plus the gain, and ApplyClassXP
            // adjusts both by reference from there.
            finalXp = currentXp + xpToAdd;
            balanceData.ApplyClassXP(ref finalLevel, ref finalXp);
        }
    }
}
