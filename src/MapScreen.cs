/*
 * Runs the run map: it collects the child MapSection objects that fall inside the run length,
 * computes each one's scroll position, moves the player train between them and reacts to the saved
 * game sequence with run-opening screens, branch choices, battle transitions and the victory or
 * final-boss sequences. Initialization waits until the save and relic managers are injected and
 * the preloaded additive screens finish loading. Initialize then builds the sections, places the
 * train at the saved distance and dispatches on the current game sequence. A coroutine started in
 * Start eases the content's anchored Y toward the focused section each frame and fires a one-shot
 * callback on arrival, which is how animated focus changes chain into train moves and battle
 * loading. Input goes first to the active and next sections, then to settings, then to manual
 * scrolling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine;

public class MapScreen : UIScreen
{
    /// <summary>
    /// Branch choice passed from sections and relic auto-selection into ChooseBranch. NoBranch (-1)
    /// makes ChooseBranch return without acting; the other two values are cast to int and stored as
    /// the saved current branch.
    /// </summary>
    public enum BranchSelection
    {
        NoBranch = -1,
        LeftBranch = 0,
        RightBranch = 1
    }

    [SerializeField] private Camera mapCamera;

    [SerializeField] private MapPath mapPath;

    [SerializeField] private RectTransform content;

    /// <summary>
    /// Fraction of one section's scroll spacing that idle wheel input must accumulate before focus
    /// steps one section. With a spacing of 600 and 0.2, the offset must pass 120 units.
    /// </summary>
    [SerializeField] private float scrollThresholdSectionPct = 0.2f;
    /// <summary>
    /// While an animated scroll is running, the wheel threshold uses this fraction instead, and the
    /// factor below raises it further when scroll sensitivity is under 1.
    /// </summary>
    [SerializeField] private float scrollHigherThresholdSectionPct = 0.5f;
    /// <summary>
    /// Multiplier applied to (1 - sensitivity). At sensitivity 0.5 with the default of 100 the
    /// threshold grows by 1 + 0.5 * 100 = 51 times.
    /// </summary>
    [SerializeField] private float scrollHigherThresholdFactor = 100f;

    /// <summary>
    /// Fraction of a section's height added to its scroll position to shift the camera framing. In
    /// region runs it is applied to sectionSizeForRegionRun instead of the section's own height.
    /// </summary>
    [SerializeField] private float cameraOffsetHeightMultiplier = 0.13f;

    [SerializeField] private MapPlayerTrain playerTrain;

    [SerializeField] private Transform sectionsRoot;

    /// <summary>
    /// Reward data granted as the endless-run start draft; the cheat path also flags this same
    /// asset with SetUsingEndlessDraftCheat.
    /// </summary>
    [SerializeField] private EndlessMutatorPairRewardData endlessMutatorRewardBeginningOfRun;

    [Space]
    [SerializeField] private float sectionSizeForRegionRun = 750f;

    protected SaveManager saveManager;

    /// <summary>
    /// Active sections in hierarchy order: the first GetRunLength() children plus the final child.
    /// List indices match the saved distance for the run-length sections, and the final child sits
    /// directly after them.
    /// </summary>
    private List<MapSection> sections = new List<MapSection>();

    private RelicManager relicManager;
    private CheatScreen cheatScreen;
    private GameStateManager gameStateManager;
    private PlayerManager playerManager;

    /// <summary>
    /// Dispatched at the start of HandleDestinationReached, before the victory branches return
    /// early.
    /// </summary>
    protected Signal onDestinationReachedSignal = new Signal();

    [Space, AssertNotNull, SerializeField]
    private VfxMapScreenFinalBattleData vfxFinalBattleData;

    /// <summary>
    /// Set by the completion callback of the last preload task; CanInitialize refuses to run
    /// Initialize until it is true.
    /// </summary>
    private bool loadingDone;
    private bool hasInitializedForRun;

    private int _focusedSection;

    /// <summary>
    /// Setter clamps into [0, sections.Count - 1], so FocusOnSection(CurrentSection - 1) at
    /// distance 0 focuses section 0.
    /// </summary>
    private int FocusedSection
    {
        get => _focusedSection;
        set => _focusedSection = Mathf.Clamp(value, 0, sections.Count - 1);
    }

    /// <summary>
    /// Both read the save manager on every access and fall back to 0 before it is injected.
    /// </summary>
    private int CurrentSection => saveManager?.GetCurrentDistance() ?? 0;
    private int CurrentBranch => saveManager?.GetCurrentBranch() ?? 0;

    /// <summary>
    /// Smooth time handed to SmoothDamp, so a full scroll settles in roughly this many seconds.
    /// </summary>
    private const float SCROLL_DURATION = 0.35f;
    /// <summary>
    /// Once the content is within this many anchored units of the target, the pending
    /// scrollCallback fires.
    /// </summary>
    private const float SCROLL_CALLBACK_DISTANCE = 10f;

    /// <summary>
    /// Battle index in challenge results that marks the victory entry; it is checked before the
    /// index is clamped to a section.
    /// </summary>
    private const int VictoryBattleIndex = 99;

    private Coroutine scrollCoroutine;
    private CoroutineController startMusicCoroutine;

    /// <summary>
    /// SmoothDamp velocity state; it has to persist between frames for the easing to stay
    /// continuous.
    /// </summary>
    private float scrollVelocityY;
    /// <summary>
    /// One-shot action run by ScrollCoroutine when the content reaches its target, then cleared.
    /// </summary>
    private System.Action scrollCallback;

    /// <summary>
    /// Manual scroll offset added to the focused section's position. FocusOnSection resets it, and
    /// HandleScrollWheel clamps it to the allowed range.
    /// </summary>
    private float _scrollTargetYOffset;
    /// <summary>
    /// True from an animated FocusOnSection until its scroll callback runs; HandleScrollWheel
    /// switches to the higher threshold while it is set.
    /// </summary>
    private bool _scrollingToSection;
    /// <summary>
    /// Wheel input gathered during an animated scroll; it is compared against the higher threshold
    /// to allow stepping again mid-scroll.
    /// </summary>
    private float _scrollAmountWhileMoving;


    /// <summary>
    /// Gates the scroll inputs in ApplyScreenInput and the default selectable on layer change. It
    /// is enabled during a branch choice and after arriving at a destination, and disabled for
    /// animated refocuses and train travel.
    /// </summary>
    private bool allowManualScrolling;
    /// <summary>
    /// Prevents the welcome step from repeating within one Initialize; Initialize resets it.
    /// </summary>
    private bool hasSeenWelcomeMessage;

    /// <summary>
    /// Holds at most one delayed map action; each user kills the previous one before assigning, and
    /// OnDestroy kills it.
    /// </summary>
    private Tween mapTransitionTween;

    // navigation
    private SelectablesCollection selectablesCollection;

    /// <summary>
    /// The scroll coroutine runs for the screen's whole lifetime and is stopped only in OnDestroy.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        // Stored so OnDestroy can stop the coroutine.
        scrollCoroutine = StartCoroutine(ScrollCoroutine());

        // Lets WaitAndStartMusic detect that the loading screen began its fade back in.
        LoadingScreen.TransitionStartingSignal.AddListener(FadingInAfterLoadingComplete);
    }

    // true after opening the section triggered the Loading Screen to load in nodes
    private bool fadingInAfterLoadingComplete;

    /// <summary>
    /// Undoes the subscriptions made in Start, NewProviderAvailable and InitializeSections, and
    /// stops the train loop sound and any pending map tween so nothing fires on a destroyed screen.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (scrollCoroutine != null)
        {
            StopCoroutine(scrollCoroutine);
        }

        startMusicCoroutine?.Stop();

        LoadingScreen.TransitionStartingSignal.RemoveListener(FadingInAfterLoadingComplete);

        DeinitializeCheats();

        saveManager?.gameSequenceChangedSignal.RemoveListener(HandleGameSequenceChange);

        mapTransitionTween?.Kill();
        // The train loop is started by Initialize and has to be stopped explicitly when the screen
        // goes away.
        soundManager?.StopAllSfxByTag("TrainLoop");

        // Section listeners are added per section in InitializeSections, so they are removed from
        // each section in the list.
        foreach (var section in sections)
        {
            section.BranchChosenSignal.RemoveListener(ChooseBranch);
            section.NodeVisitedSignal.RemoveListener(RefreshActiveSection);
        }
    }

    public override ScreenName GetScreenName()
    {
        return ScreenName.Map;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority()
    {
        return ScreenManager.ScreenPriority.Bottom;
    }

    public override bool AllowUINavigation()
    {
        return base.AllowUINavigation();
    }

    public override void OnInputModeChanged(InputDeviceType newDeviceID, InputDeviceType previousDeviceID)
    {
        base.OnInputModeChanged(newDeviceID, previousDeviceID);

        GetActiveSectionUI()?.OnInputModeChanged(newDeviceID, previousDeviceID);
    }

    /// <summary>
    /// Called once for each provider. Each MapProvider call fills its field when the provider
    /// supplies that type; the boolean result of the save manager and cheat screen mappings gates
    /// the extra setup below.
    /// </summary>
    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);

        DepInjector.MapProvider(newProvider, ref soundManager);
        DepInjector.MapProvider(newProvider, ref relicManager);
        DepInjector.MapProvider(newProvider, ref gameStateManager);
        DepInjector.MapProvider(newProvider, ref playerManager);

        if (DepInjector.MapProvider(newProvider, ref saveManager))
        {
            // Queuing the preloads here is what eventually sets loadingDone, so Initialize cannot
            // run until the save manager has arrived.
            ShowLoadingScreenForMapAssets();
            saveManager.gameSequenceChangedSignal.AddListener(HandleGameSequenceChange);
        }

        if (DepInjector.MapProvider(newProvider, ref cheatScreen))
        {
            // The buttons only submit command names; the matching actions are registered in
            // InitializeCheats.
            cheatScreen.AddCheat("Next Node", "MapScreen",
                () => { CheatManager.SubmitCommand("NextNode", true); }, true, CheatScreen.LayoutGroup.Map);

            cheatScreen.AddCheat("Previous Node", "MapScreen",
                () => { CheatManager.SubmitCommand("PreviousNode", true); }, true, CheatScreen.LayoutGroup.Map);

            cheatScreen.AddCheat("Final Node", "MapScreen",
                () => { CheatManager.SubmitCommand("FinalNode", true); }, true, CheatScreen.LayoutGroup.Map);

            cheatScreen.AddCheat("Reset Node", "MapScreen",
                () => { CheatManager.SubmitCommand("ResetNode", true); }, true, CheatScreen.LayoutGroup.Map);
            cheatScreen.AddCheat("Change Sides", "MapScreen",
                () => { CheatManager.SubmitCommand("ChangeSides", true); }, true, CheatScreen.LayoutGroup.Map);

            cheatScreen.AddCheat("Start Event", "MapScreen",
                cheatScreen.OpenEventDialog, false, CheatScreen.LayoutGroup.Map);

            cheatScreen.AddCheat("Jump to TFB", "MapScreen", 
                () => { CheatManager.SubmitCommand("SkipToTFB", true); }, true, CheatScreen.LayoutGroup.Map);

            cheatScreen.AddCheat("Jump to Lifemother", "MapScreen", 
                () => { CheatManager.SubmitCommand("SkipToLifemother", true); }, true, CheatScreen.LayoutGroup.Map);
        }
    }

    /// <summary>
    /// Each frame eases the content Y toward GetScrollTargetY. After yielding, it checks the
    /// distance again, and if it is within SCROLL_CALLBACK_DISTANCE it runs and clears the pending
    /// callback. When nothing is pending the invoke does nothing, so the loop just keeps tracking
    /// the target.
    /// </summary>
    private IEnumerator ScrollCoroutine()
    {
        while (true)
        {
            var yPos = content.anchoredPosition.y;
            
            yPos = Mathf.SmoothDamp(yPos, GetScrollTargetY(), ref scrollVelocityY, SCROLL_DURATION);

            SetScroll(yPos);

            yield return null;

            // Until the content is close enough the callback stays pending and easing continues on
            // the next frame.
            if (Mathf.Abs(content.anchoredPosition.y - GetScrollTargetY()) > SCROLL_CALLBACK_DISTANCE)
            {
                continue;
            }

            scrollCallback?.Invoke();
            scrollCallback = null;
        }
    }

    /// <summary>
    /// Target Y is the focused section's precomputed ScrollPosition plus the manual wheel offset.
    /// For example, a position of -522 with an offset of 40 targets -482.
    /// </summary>
    private float GetScrollTargetY()
    {
        // Guards an index past the end of the list by targeting 0.
        if (FocusedSection >= sections.Count)
        {
            return 0f;
        }

        var result = sections[FocusedSection].ScrollPosition;
        
        result += _scrollTargetYOffset;

        return result;
    }

    /// <summary>
    /// Queues preloads of the additive screens the map opens. Only the RelicChoice task carries the
    /// callback that marks loading done and retries initialization.
    /// </summary>
    private void ShowLoadingScreenForMapAssets()
    {
        // Enqueue assets used to populate map screen to display any prefab variations/changes
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.Dialog));
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.Reward));
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.Deck));
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.CardDetails));
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.Merchant));
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.ChampionUpgrade));
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.RelicChoice, () =>
        {
            loadingDone = true;
            TryInitialize();
        }));
    }

    /// <summary>
    /// All four must hold; TryInitialize from the preload callback is a no-op until the managers
    /// are also injected.
    /// </summary>
    protected override bool CanInitialize()
    {
        return base.CanInitialize()
               && saveManager != null
               && relicManager != null
               && loadingDone;
    }

    /// <summary>
    /// Order matters: sections must be built before mapPath.Initialize and SetUpAtCurrentDistance
    /// read them, and the Victory branch must set LeavingBattle before HandleCurrentGameSequence
    /// dispatches on the sequence.
    /// </summary>
    protected override void Initialize()
    {
        Log.Info(LogGroups.Gameflow, "Entered Map");

        allowManualScrolling = false;
        hasSeenWelcomeMessage = false;

        playerTrain.HideLabel();
        
        // While mutators still need showing, a delayed display request for mutator rewards is
        // dispatched first.
        if (saveManager.NeedToShowOffMutators)
        {
            // Clear notifications early to avoid displaying on the map screen.
            RelicManager.DelayedDisplayRequest.Dispatch(RewardType.Mutator);
        }
        
        SaveManager.VictorySectionState victorySectionState = saveManager.GetVictorySectionState();
        // Music waits for the loading screen in non-victory states only; victory and final-boss
        // sequences manage their own audio.
        if (victorySectionState != SaveManager.VictorySectionState.Victory 
            && victorySectionState != SaveManager.VictorySectionState.TrueFinalBoss)
        {
            fadingInAfterLoadingComplete = false;
            startMusicCoroutine?.Stop();
            startMusicCoroutine = this.StartCoroutineController(WaitAndStartMusic());
        }
        // Stopping before playing restarts the train loop rather than stacking a second instance
        // on one left from earlier.
        if (victorySectionState != SaveManager.VictorySectionState.Victory)
        {
            soundManager.StopAllSfxByTag("TrainLoop");
            soundManager.PlayAllSfxByTag("TrainLoop");

            // Ensure battle end sound effects are stopped.
            soundManager.StopAllSfxByTag("BattleIntroLoop");
            soundManager.StopAllSfxByTag("BattleIntroRegionRunLoop");
        }
        
        InitializeSections();

        if (victorySectionState == SaveManager.VictorySectionState.Victory)
        {
            // When the battle was a win, the RunResults will instantly set distance to trigger the victory sequence
            //  and on the map when transitioning back, it will be immediately go into transition out of battle sequence 
            saveManager.SetGameSequence(SaveData.GameSequence.LeavingBattle);
        }

        // Exactly one map-start animator is enabled, depending on the victory state and the
        // victory type.
        if (victorySectionState == SaveManager.VictorySectionState.TrueFinalBoss)
        {
            vfxFinalBattleData.PreFinalBossMapInitAnimator.SetActive(true);
        }
        else if (victorySectionState == SaveManager.VictorySectionState.Victory 
            && saveManager.GetVictoryTypeAfterGameOver() == SaveManager.VictoryType.TrueFinalBoss)
        {
            vfxFinalBattleData.VictoryFinalBossMapInitAnimator.SetActive(true);
        }
        else if (victorySectionState == SaveManager.VictorySectionState.Victory)
        {
            vfxFinalBattleData.VictoryMapInitAnimator.SetActive(true);
        }
        
        mapPath.Initialize(sections);

        SetUpAtCurrentDistance();

        // Card state modifiers from relics are applied to the saved deck state each time the map
        // initializes.
        var deckState = saveManager.GetDeckState();
        relicManager.ApplyCardStateModifiers(deckState);

        HandleCurrentGameSequence();

        // Challenge results arrive through HandleChallengeResults, which ignores them when the map
        // is not open.
        saveManager.CheckChallengeResults(HandleChallengeResults);

        // A new selectables collection is rooted at this screen on each Initialize and returned by
        // GetSelectablesCollection.
        selectablesCollection = new(transform);
        selectablesCollection.SetDebugRootTransform(transform);

        InitializeCheats();

        base.Initialize();
    }

    /// <summary>
    /// Listener on the loading screen's transition start. It sets the flag read by
    /// WaitAndStartMusic, which Initialize clears before starting the wait.
    /// </summary>
    void FadingInAfterLoadingComplete()
    {
        fadingInAfterLoadingComplete = true;
    }
    
    /// <summary>
    /// Waits until the loading screen starts fading in or stops working, then waits a
    /// balance-configured delay. It re-reads the victory state because it can change during the
    /// wait, and clears its own handle at the end so later Stop calls skip a finished coroutine.
    /// </summary>
    private IEnumerator WaitAndStartMusic()
    {
        // Waiting for the loading screen complete avoids quick track switch between transition
        //  as well as allows music to begin after new nodes are visible and camera reframed after load
        yield return new WaitUntil(() => fadingInAfterLoadingComplete || !LoadingScreen.IsWorking());
        
        yield return CoroutineHelper.DelayForTimeOrFrameEquivalent(
            saveManager.GetBalanceData().GetMusicStartAfterLoadScreenDelayTimeShortSecs());
        
        SaveManager.VictorySectionState victorySectionState = saveManager.GetVictorySectionState();
        if (victorySectionState != SaveManager.VictorySectionState.Victory 
            && victorySectionState != SaveManager.VictorySectionState.TrueFinalBoss)
        {
            // Music resumes when the screen is shown.
            soundManager.PlayMusic(
                saveManager.IsRegionRun ? "Overworld_SoulSavior" : "Overworld");
            soundManager.TransitionToSnapshot("Map");
        }

        startMusicCoroutine = null;
    }

    /// <summary>
    /// The interactable state is captured before the base call changes it, so the unlock and
    /// tutorial checks run only on a change from non-interactable to interactable.
    /// </summary>
    public override void SetScreenInteractable(bool setInteractable)
    {
        var interactable = IsInteractable();

        base.SetScreenInteractable(setInteractable);

        if (AllowUINavigation() && setInteractable && !interactable)
        {
            TryShowPendingUnlocks();
        }
        
        if (AllowUINavigation() && setInteractable && !interactable)
        {
            // The soul reassignment tutorial is only offered after returning from a battle or
            // arriving at a destination.
            if (saveManager.GetGameSequence() == SaveData.GameSequence.LeavingBattle || saveManager.GetGameSequence() == SaveData.GameSequence.DestinationReached)
            {
                TryShowSoulReassignmentTutorial();        
            }
        }
    }

    public override SelectablesCollection GetSelectablesCollection()
    {
        return selectablesCollection;
    }

    #region GameSequence

    /// <summary>
    /// Completion handler for the welcome and run-opening screens: it plays the whistle and
    /// re-enters the sequence dispatch so the next opening step runs.
    /// </summary>
    protected virtual void HandleOpeningGameSequence()
    {
        soundManager.PlaySfx("Train_Whistle");
        HandleCurrentGameSequence();
    }

    /// <summary>
    /// Re-entered after each opening screen completes. At distance 0 each Try step returns true
    /// when it opened something whose completion calls back here, and each clears its own flag, so
    /// every pass resumes at the next unfinished step. Only when all steps return false does the
    /// switch on the saved sequence run. Sequences without a case do nothing here.
    /// </summary>
    private void HandleCurrentGameSequence()
    {
        if (!screenManager.IsMapOpen())
        {
            return;
        }

        // Read before the opening steps run; the switch uses this value.
        SaveData.GameSequence gameSequence = saveManager.GetGameSequence();

        // It is important to not change the order of the sequences because there can be an event occurring after some sequences such as
        // offering cards to duplicate and a new deck archetype card might already be added bringing in more showcase cards
        if (CurrentSection == 0 && TryShowWelcomeMessage())
        {
        }
        else if (CurrentSection == 0 && TryShowRunOpeningInfo())
        { 
        }
        else if (CurrentSection == 0 && TryShowRunOpeningRewards())
        {
        }    
        else if (CurrentSection == 0 && TryShowMutators())
        {
        }
        else if (CurrentSection == 0 && TryShowEndlessMutatorDraft())
        {
        }
        else if (CurrentSection == 0 && TryShowRunOpeningRelicNotifications())
        {
        }
        else if (CurrentSection == 0 && TryRunOpeningAttachAllSouls())
        {
        }
        else switch (gameSequence)
        {
            // Fresh run: the train waits at the section entry for a branch choice.
            case SaveData.GameSequence.Initial:
                SetUpBranchChoice();
                break;
            case SaveData.GameSequence.BattleIntro:
                TransitionIntoBattle();
                break;
            // Also reached on the map after a won battle, because Initialize forces LeavingBattle
            // for the Victory state.
            case SaveData.GameSequence.LeavingBattle:
                TransitionOutOfBattle();
                break;
            case SaveData.GameSequence.DestinationReached:
                HandleDestinationReached();
                break;
        }
    }

    #endregion

    #region SectionSetup

    /// <summary>
    /// Refreshes node states first, then snaps focus to the saved distance without animation. It
    /// then places the train at the position derived from the sequence and attaches it to that
    /// section.
    /// </summary>
    private void SetUpAtCurrentDistance()
    {
        RefreshSections();

        ResetFocusedSection();

        var travelState = GetTravelStateForGameSequence(saveManager.GetGameSequence());

        playerTrain.SetPosition(new(CurrentSection, travelState, CurrentBranch));

        MovePlayerTrainToSection(CurrentSection);
    }

    /// <summary>
    /// Initial and LeavingBattle put the train at the section entry, where a branch choice may
    /// follow. Every other sequence shows it already visiting the section.
    /// </summary>
    private MapPath.TravelState GetTravelStateForGameSequence(SaveData.GameSequence gameSequence)
    {
        if (gameSequence == SaveData.GameSequence.Initial
            || gameSequence == SaveData.GameSequence.LeavingBattle)
        {
            return MapPath.TravelState.Entering;
        }

        return MapPath.TravelState.Visiting;
    }

    /// <summary>
    /// Attaches the train to the target section and detaches it from every other one. A target
    /// outside the list detaches it from all of them.
    /// </summary>
    private void MovePlayerTrainToSection(int targetSection)
    {
        for (var i = 0; i < sections.Count; i++)
        {
            if (i == targetSection)
            {
                sections[i].AddTrain(playerTrain);
            }
            else
            {
                sections[i].RemoveTrain(playerTrain);
            }
        }
    }

    #endregion

    #region Transitions

    /// <summary>
    /// Stops music immediately (fade 0), picks a stinger by scenario difficulty and platform, then
    /// drives the train to the section's leaving position. On arrival it loads the scenario, or
    /// falls back to the leaving-battle flow.
    /// </summary>
    private void TransitionIntoBattle()
    {
        SoundManager.StopMusicSignal.Dispatch(0f);

        switch (saveManager.GetCurrentScenarioData().GetDifficulty())
        {
            // The guarded boss case must come before the plain boss case so the platform-specific
            // stinger wins.
            case ScenarioDifficulty.Boss when CoreUtil.IsSwitchBuild():
                SoundManager.PlayMusicStingerSignal.Dispatch("Node_BossBattle_PlatformSwitch");
                break;
            case ScenarioDifficulty.Boss:
                SoundManager.PlayMusicStingerSignal.Dispatch("Node_BossBattle");
                break;
            default:
            {
                if (CoreUtil.IsSwitchBuild())
                {
                    SoundManager.PlayMusicStingerSignal.Dispatch("Node_Battle_PlatformSwitch");
                }
                else
                {
                    SoundManager.PlayMusicStingerSignal.Dispatch("Node_Battle");
                }

                break;
            }
        }

        // With no current scenario, the battle is marked complete and the map rebuilds at the new
        // distance before running the leave-battle transition itself.
        playerTrain.MoveToPosition(new(CurrentSection, MapPath.TravelState.Leaving, CurrentBranch), () =>
        {
            if (saveManager.HasCurrentScenario())
            {
                saveManager.LoadScenario();
                soundManager.StopAllSfxByTag("TrainLoop");
            }
            else
            {
                // Battle was exited before completion, usually via quickplay.
                //  It is safer to just mark the battle as complete and prompt scene transitions back to the map.
                saveManager.BattleComplete();
                saveManager.SetGameSequence(SaveData.GameSequence.LeavingBattle);
                SetUpAtCurrentDistance();
                TransitionOutOfBattle();
            }
        });
    }

    /// <summary>
    /// Puts the train at the entry of the current section and snaps focus to the previous one, then
    /// scrolls to the current section. For example, at distance 3 focus snaps to 2, scrolls to 3,
    /// unfreezes section 3 and then sets up the branch choice.
    /// </summary>
    private void TransitionOutOfBattle()
    {
        MovePlayerTrainToSection(CurrentSection);
        playerTrain.SetPosition(new(CurrentSection, MapPath.TravelState.Entering, CurrentBranch));

        GetActiveSectionUI()?.ToggleBranchChoiceUI(false);

        FocusOnSection(CurrentSection - 1);
        // Outside region runs the scroll always animates. In region runs it animates only when
        // selection is required at the previous distance; otherwise focus snaps.
        var shouldScroll = saveManager.IsRegionRun ? RegionRunSetupHelper.IsRegionSelectionRequiredForDistance(saveManager.GetRunState().GetCurrentDistance() - 1) : true;
        ResetFocusedSection(shouldScroll, () =>
        {
            // Out-of-range distances skip the unfreeze animation and go straight to the branch
            // choice.
            if (CoreUtil.INRANGE(CurrentSection, 0, sections.Count - 1))
            {
                sections[CurrentSection].AnimateUnfreezeSection(SetUpBranchChoice);
                return;
            }

            SetUpBranchChoice();
        });
    }

    /// <summary>
    /// With more than one branch and no victory section reached, it opens the branch choice and
    /// offers the relic auto-selection. Otherwise it travels straight into the section.
    /// </summary>
    private void SetUpBranchChoice()
    {
        playerTrain.SetPosition(new(CurrentSection, MapPath.TravelState.Entering, CurrentBranch));

        var runState = saveManager.GetRunState();
        var branchCount = runState.GetNumBranchesAtDistance(runState.GetCurrentDistance());

        if (branchCount > 1 && saveManager.GetVictorySectionState() == SaveManager.VictorySectionState.NotReached)
        {
            allowManualScrolling = true;

            GetActiveSectionUI()?.ToggleBranchChoiceUI(true);

            // NoBranch makes ChooseBranch return, leaving the choice to the player. ChooseBranch
            // also acts only in the LeavingBattle sequence, so an auto-selection made from the
            // Initial sequence does not move the train.
            ChooseBranch(
                relicManager.GetAutoselectTrainPathSelection(branchCount));
        }
        else
        {
            TransitionIntoSection();
        }
    }

    /// <summary>
    /// Locks manual scrolling and moves the train into the section. Route changes, start delay and
    /// effects depend on the victory state. The arrival callback checks that the map is still open
    /// and a run exists before switching to DestinationReached.
    /// </summary>
    private void TransitionIntoSection()
    {
        saveManager.SetGameSequence(SaveData.GameSequence.TransitioningIntoSection);

        allowManualScrolling = false;
        var victorySectionState = saveManager.GetVictorySectionState();
        // Past the regular run, the train takes the leaving travel path instead of visiting a
        // section.
        var travelState = victorySectionState == SaveManager.VictorySectionState.NotReached
            ? MapPath.TravelState.Visiting
            : MapPath.TravelState.Leaving;
        var modifications = MapTrain.RouteModification.None;
        var delay = 0f;

        // The pre-final-boss route ends halfway, and the post-final-boss victory route starts
        // halfway after a configured delay.
        if (victorySectionState == SaveManager.VictorySectionState.TrueFinalBoss)
        {
            vfxFinalBattleData.PreFinalBossTrainStartAnimator.SetActive(true);
            soundManager.PlaySfx("UI_PreTrueFinalBoss");
            modifications = MapTrain.RouteModification.EndHalfway;
        }
        else if (victorySectionState == SaveManager.VictorySectionState.Victory
                 && saveManager.GetVictoryTypeAfterGameOver() == SaveManager.VictoryType.TrueFinalBoss)
        {
            delay = vfxFinalBattleData.VictoryFinalBossStartMoveDelay;
            vfxFinalBattleData.VictoryFinalBossTrainStartAnimator.SetActive(true);
            soundManager.PlaySfx("UI_PostTrueFinalBoss");
            modifications = MapTrain.RouteModification.StartHalfway;
        }
        else if (victorySectionState == SaveManager.VictorySectionState.Victory)
        {
            vfxFinalBattleData.VictoryTrainStartAnimator.SetActive(true);
            if (saveManager.IsRegionRun)
                soundManager.PlaySfx("UI_WonSoulSaviorRun");
            else
                soundManager.PlaySfx("UI_PyreIgnite");
        }

        // MoveToPosition returns the travel duration, which is used to time the early node trigger
        // below.
        var arrivalDuration = playerTrain
            .MoveToPosition(new(CurrentSection, travelState, CurrentBranch), () =>
            {
                if (!screenManager.IsMapOpen())
                {
                    return;
                }
                
                if (!saveManager.HasRun())
                {
                    return;
                }

                saveManager.SetGameSequence(SaveData.GameSequence.DestinationReached);

                HandleDestinationReached();
            }, modifications, delay);

        // Example: an arrival of 2.0 s with a percentage of 0.8 triggers the pending node at 1.6
        // s; at 1 or above no early trigger is scheduled.
        var percentTraveledIntoSectionToTriggerMapNode = saveManager.GetBalanceData().GetAnimationTimingData()
            .percentTraveledIntoSectionToTriggerMapNode;

        // Allows battle node to trigger and play its animation before train has fully arrived
        if (GetActiveSectionUI() != null && GetActiveSectionUI().CanTriggerPendingNodeEarly() && percentTraveledIntoSectionToTriggerMapNode < 1f)
        {
            mapTransitionTween?.Kill();
            // The final true argument makes the delayed call ignore time scale.
            mapTransitionTween = DOVirtual.DelayedCall(arrivalDuration * percentTraveledIntoSectionToTriggerMapNode, () =>
            {
                GetActiveSectionUI()?.TryTriggerPendingNode();
            }, true);
        }
    }

    /// <summary>
    /// After the screen-open guard, the victory states hand off to their sequences and return.
    /// Otherwise manual scrolling is enabled, the active section is refreshed, focus snaps back to
    /// the current distance and the section's pending node is triggered.
    /// </summary>
    private void HandleDestinationReached()
    {
        if (!screenManager.IsMapOpen())
        {
            return;
        }
        
        onDestinationReachedSignal?.Dispatch();

        switch (saveManager.GetVictorySectionState())
        {
            case SaveManager.VictorySectionState.NotReached:
                break;
            case SaveManager.VictorySectionState.TrueFinalBoss:
                ShowTrueFinalBossSequence();
                return;
            case SaveManager.VictorySectionState.Victory:
                ShowVictorySequence();
                return;
        }
        
        allowManualScrolling = true;
        RefreshActiveSection();
        ResetFocusedSection();
        
        var currentMapSection = GetActiveSectionUI();
        if (currentMapSection is null)
        {
            return;
        }

        currentMapSection.TryTriggerPendingNode();
    }

    #endregion

    #region Branch Path Auto Selection

    /// <summary>
    /// Runs only while the first-time scenario is unseen. It marks the welcome complete and clears
    /// the opening info, draft and mutator flags so those steps are skipped, then re-enters the
    /// sequence synchronously and returns true.
    /// </summary>
    private bool TryShowWelcomeMessage()
    {
        if (!saveManager.GetHasSeenFtueScenario() && !hasSeenWelcomeMessage)
        {
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.Welcome);
            saveManager.NeedToShowRunOpeningInfo = false;
            saveManager.NeedToShowRunOpeningDrafts = false;
            saveManager.NeedToShowOffMutators = false;
            hasSeenWelcomeMessage = true;

            HandleOpeningGameSequence();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Chooses the opening screen by run type. The flag is cleared after showing so the re-entry on
    /// completion moves on to the rewards step.
    /// </summary>
    private bool TryShowRunOpeningInfo()
    {
        if (saveManager.NeedToShowRunOpeningInfo)
        {
            if (saveManager.GetRunType() == RunType.RegionRun)
            {
                screenManager.ShowScreen(ScreenName.SoulSaviorRunOpening);
                screenManager.OnScreenCompleted(ScreenName.SoulSaviorRunOpening, (_) => { HandleOpeningGameSequence(); });
            }
            else
            {
                screenManager.ShowScreen(ScreenName.RunOpening);
                screenManager.OnScreenCompleted(ScreenName.RunOpening, (_) => { HandleOpeningGameSequence(); });                
            }

            saveManager.NeedToShowRunOpeningInfo = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Region runs only, and only while the SoulSaviorMap screen is active. The helper's completion
    /// re-enters the sequence, and the flag is cleared so the next pass skips this step.
    /// </summary>
    private bool TryRunOpeningAttachAllSouls()
    {
        if (saveManager.GetRunType() == RunType.RegionRun && saveManager.NeedToAttachAllSoulsOnRunStart &&
            screenManager.GetScreenActive(ScreenName.SoulSaviorMap))
        {
            SoulHelper.OnRunOpeningAttachAllSouls(saveManager, () => HandleCurrentGameSequence());
            saveManager.NeedToAttachAllSoulsOnRunStart = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a reward state per start-of-run reward and shows them on the reward screen.
    /// Completion is saved right after showing, so the re-entry on screen completion falls through
    /// to the mutator step.
    /// </summary>
    private bool TryShowRunOpeningRewards()
    {
        if (!saveManager.AreRunOpeningRewardsCompleted() && saveManager.StartOfRunRewards.Count > 0)
        {
            var rewardStates = new List<RewardState>();
            foreach (var startOfRunReward in saveManager.StartOfRunRewards)
            {
                var rewardState = new RewardState(startOfRunReward.rewardData, saveManager);
                rewardStates.Add(rewardState);
                if (startOfRunReward.relicEffectSource.CanShowNotifications)
                {
                    // This must be called after the above to ensure we populate reward object names.
                    rewardState.SetRelicIdToNotify(startOfRunReward.relicEffectSource.GetRelicDataId());
                }
            }
    
            screenManager.ShowScreen(ScreenName.Reward, screen => ((RewardScreen)screen).Show(rewardStates, GrantableRewardData.Source.Map, null, false));
            screenManager.OnScreenCompleted(ScreenName.Reward, _ => { HandleCurrentGameSequence(); });
            saveManager.SetRunOpeningRewardsCompleted();
            return true;
        }

        return false;
    }

    private bool TryShowMutators()
    {
        // Skipped when no mutators exist even if the flag is set; the flag is only cleared when
        // the screen is shown.
        if (saveManager.NeedToShowOffMutators && saveManager.GetMutatorCount() > 0)
        {
            var rewards = new List<IRewardDisplayable>();
            foreach (var mutator in saveManager.GetMutators())
            {
                rewards.Add(new RelicDisplayedAsReward(mutator, RewardType.Mutator));
            }
    
            screenManager.ShowScreen(ScreenName.Reward, screen =>
            {
                // Multiplayer runs use a different title key.
                var titleKey = saveManager.IsMultiplayerRun() ? "ScreenReward_MutatorTitle" : "ScreenChallengeDetails_Mutators";
                (screen as RewardScreen).ShowDisplayableRewards(rewards, GrantableRewardData.Source.None, titleKey, true);
            });
            saveManager.NeedToShowOffMutators = false;
            screenManager.OnScreenCompleted(ScreenName.Reward, _ => { HandleCurrentGameSequence(); });
            return true;
        }

        return false;
    }

    /// <summary>
    /// Endless runs only. The draft is marked complete from the grant result callback, and the
    /// sequence re-enters when the EndlessMutatorDraft screen completes.
    /// </summary>
    private bool TryShowEndlessMutatorDraft()
    {
        if (!saveManager.IsEndlessStartRunDraftCompleted() && saveManager.IsEndlessRun)
        {
            var rewardState = new RewardState(endlessMutatorRewardBeginningOfRun, saveManager);

            rewardState.GrantReward(saveManager, playerManager, screenManager,
                                    allGameManagers, (grantResult) =>
                                    {
                                        saveManager.SetEndlessStartRunDraftCompleted();
                                    },
                                    interactionCompleteCallback: null,
                                    GrantableRewardData.Source.Map);
            screenManager.OnScreenCompleted(ScreenName.EndlessMutatorDraft, _ => { HandleCurrentGameSequence(); });
            return true;
        }

        return false;
    }

    /// <summary>
    /// Drains every pending relic notification, staggering them by 1.5 s: 0, 1.5, 3.0 and so on. It
    /// returns false, so the opening chain always continues past it.
    /// </summary>
    private bool TryShowRunOpeningRelicNotifications()
    {
        var delay = 0f;

        while (relicManager.TryDequeuePendingNotification(out var effect))
        {
            effect.NotifyRelicTriggeredScreenCenter(relicManager, delay);
            delay += 1.5f;
        }

        return false;
    }

    /// <summary>
    /// Shown at most once, when the hoard amount is at least 3 and the Hud screen is available. It
    /// is marked seen before the dialog opens, and the cutout targets the Hud's hoard rect.
    /// </summary>
    private void TryShowDragonsHoardTutorial()
    {
        if (saveManager.HasSeenOneTimeMessage(OneTimeMessage.DragonsHoard) || saveManager.GetDragonsHoardAmount() < 3)
        {
            return;
        }

        var hud = screenManager.GetScreen(ScreenName.Hud) as Hud;
        if (hud == null)
        {
            return;
        }

        saveManager.MarkOneTimeMessageComplete(OneTimeMessage.DragonsHoard);

        screenManager.ShowDialog(
            new Dialog.Data()
            {
                content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.DragonsHoard),
                anchor = Dialog.Anchor.Center,
                showOverlay = false,
                overlayBlocksInteraction = false,
                sfxCueToPlayOnOpen = "FTUE_DialogOpen"
            },
            new CutoutOverlay.Data()
            {
                targetRectTransform = hud.GetDragonsHoardTutorialRect(),
                overlayOpacity = 0.9f,
                outline = true,
            }
        );
    }

    /// <summary>
    /// Region runs only, once. A soul counts as locked when its type is Spell and a spell was
    /// drafted this run, or its type is Unit and a unit was drafted.
    /// </summary>
    private void TryShowSoulReassignmentTutorial()
    {
        if (saveManager.HasSeenOneTimeMessage(OneTimeMessage.SoulReassign) == false && saveManager.IsRegionRun)
        {
            bool hasSoulLocked = false;
            var soulStates = saveManager.GetSelectedSouls();
            foreach (var soulState in soulStates)
            {
                if (soulState.GetSoulType() == SoulData.SoulType.Spell && saveManager.SpellDraftedThisRun)
                {
                    hasSoulLocked = true;
                }
                else if (soulState.GetSoulType() == SoulData.SoulType.Unit && saveManager.UnitDraftedThisRun)
                {
                    hasSoulLocked = true;
                }
            }

            if (hasSoulLocked == false)
            {
                return;
            }

            var hud = screenManager.GetScreen(ScreenName.Hud) as Hud;
            if (hud == null)
            {
                return;
            }

            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SoulReassign);
            
            screenManager.ShowDialog(
                new Dialog.Data()
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.SoulReassign),
                    anchor = Dialog.Anchor.Center,
                    showOverlay = false,
                    overlayBlocksInteraction = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                }, 
                new CutoutOverlay.Data()
                {
                    targetRectTransform = hud.GetSoulEquipTutorialRect(),
                    overlayOpacity = 0.9f,
                    outline = true,
                }
            );
        }
    }

    #endregion

    #region Victory Section

    /// <summary>
    /// Plays the train-arrived animator and schedules the scenario load after the configured delay.
    /// The depart relic effects run immediately, before that delayed load.
    /// </summary>
    private void ShowTrueFinalBossSequence()
    {
        vfxFinalBattleData.PreFinalBossTrainArrivedAnimator.SetActive(true);

        mapTransitionTween?.Kill();
        mapTransitionTween = DOVirtual.DelayedCall(vfxFinalBattleData.PreFinalBossStartBattleDelay, () =>
        {
            // #load-battle-pipeline
            saveManager.LoadScenario();
        }, true);

        // Needs to occur before life-mother battle on Victory when applied to mother
        relicManager.ApplyDepartDestinationRelicEffects();
    }

    /// <summary>
    /// Picks the arrival animator by victory type, then ends the game with Victory after the
    /// animation delay.
    /// </summary>
    private void ShowVictorySequence()
    {
        if (saveManager.GetVictoryTypeAfterGameOver() == SaveManager.VictoryType.TrueFinalBoss)
        {
            vfxFinalBattleData.VictoryFinalBossTrainArrivedAnimator.SetActive(true);
        }
        else
        {
            vfxFinalBattleData.VictoryTrainArrivedAnimator.SetActive(true);
        }

        mapTransitionTween?.Kill();
        mapTransitionTween = DOVirtual.DelayedCall(vfxFinalBattleData.VictoryAnimationEndDelay, () =>
        {
            gameStateManager.EndGame(GameStateManager.EndGameReason.Victory);
        }, true);
    }

    #endregion
    #region Scroll

    /// <summary>
    /// Handed to each section in InitializeSections as its depart action. It sets BattleIntro,
    /// blocks further node clicks and animates focus back to the current distance, running
    /// TransitionIntoBattle once the scroll arrives.
    /// </summary>
    private void DepartDestination()
    {
        relicManager.ApplyDepartDestinationRelicEffects();
        saveManager.SetGameSequence(SaveData.GameSequence.BattleIntro);
        saveManager.SetFtueScenarioSeenIfAdvanced();

        CoreSignals.HideAllTooltips.Dispatch();

        // prevent clicking on nodes again
        DisableNodesInActiveSection();

        // focus whatever the current section in case of rapid input - no matter how many time this duplicates
        ResetFocusedSection(true, TransitionIntoBattle);
    }

    /// <summary>
    /// Children are gathered including inactive ones. Those within the run length plus the last
    /// child are activated and added. For example, with a run length of 8 and 12 children, children
    /// 0 to 7 and 11 become active, and child 11 is list entry 8.
    /// </summary>
    private void InitializeSections()
    {
        sections.Clear();

        sectionsRoot.gameObject.SetActive(true);
        var _sections = sectionsRoot.GetComponentsInChildren<MapSection>(true);
        // Zero-based index of the last section inside the run length.
        var runLength = saveManager.GetRunLength() - 1;

        var sectionY = 0f;
        for (var i = 0; i < _sections.Length; i++)
        {
            var section = _sections[i];
            var nextSection = i + 1 < _sections.Length ? _sections[i + 1] : null;
            var takenForRunLength = i <= runLength;
            var isLastSection = i == _sections.Length - 1; // that's the True Final Boss
            
            var addToActiveSections = takenForRunLength || isLastSection;
            
            section.gameObject.SetActive(addToActiveSections);
            
            if (!addToActiveSections)
            {
                continue;
            }
            
            sections.Add(section);

            section.Initialize(i, mapCamera, allGameManagers, DepartDestination, nextSection);
            section.BranchChosenSignal.AddListener(ChooseBranch);
            section.NodeVisitedSignal.AddListener(RefreshActiveSection);
            // Scroll positions fall as sections go down: with heights of 600 and a multiplier of
            // 0.13, section 0 gets 78 and section 1 gets -600 + 78 = -522. sectionY only sums the
            // heights of added sections.
            section.ScrollPosition = -sectionY + section.Height * cameraOffsetHeightMultiplier;
            
            if (saveManager.GetRunData().RegionRunData.IsRegionRun)
            {
                // Region runs replace that with the section's local Y and the fixed size: -y + 750
                // + 97.5 at the defaults.
                section.ScrollPosition = -section.transform.localPosition.y + sectionSizeForRegionRun + sectionSizeForRegionRun * cameraOffsetHeightMultiplier;
            }
            
            sectionY += section.Height;

            // Battle nodes are linked with the preceding child in the hierarchy, whether or not
            // that child was activated.
            if (_sections.HasIndex(i - 1))
            {
                _sections[i - 1].NextBattleNode = section.PreviousBattleNode;
                section.PreviousBattleNodeAlternate = _sections[i - 1].NextBattleNodeOverride;
            }

            // The hint is shown only on section 1, and only until the first-time scenario has been
            // seen.
            var toggleNodeHint = !saveManager.GetHasSeenFtueScenario()
                                 && i == 1; // Toggle for battle node between start node and first section selection choice
            GameObjectUtil.OrNull(section.PreviousBattleNode)?.ToggleButtonHint(toggleNodeHint);
            GameObjectUtil.OrNull(section.PreviousBattleNodeAlternate)?.ToggleButtonHint(toggleNodeHint);
        }
    }

    // should not rebuild anything structurally, just refresh states for nodes
    // only updates the node right after the focused section. all other updates should be through analytic data
    private void RefreshSections()
    {
        // Sections after the current distance are frozen. Section k shows the scenario of distance
        // k - 1, flagged as cleared when that distance is below the current one. Section 0 and
        // sections past runLength + 1 get no scenario.
        var runState = saveManager.GetRunState();
        var runData = saveManager.GetRunData();
        var runLength = saveManager.GetRunLength() - 1;

        var mostRecentlyClearedSection = 0;
        var finalSectionNotFrozen = int.MaxValue;

        mostRecentlyClearedSection = saveManager.GetCurrentDistance();
        finalSectionNotFrozen = mostRecentlyClearedSection;

        // Allows travel cycle to continue to leave from the final distance.
        if (saveManager.GetGameSequence() == SaveData.GameSequence.LeavingBattle)
        {
            // Example: at distance 3 while leaving a battle, sections 3 and later are frozen, and
            // TransitionOutOfBattle later animates section 3 unfreezing.
            finalSectionNotFrozen--;
        }

        for (var index = 0; index < sections.Count; index++)
        {
            var section = sections[index];
            section.SetFrozen(index > finalSectionNotFrozen);
            section.RefreshNodes(mostRecentlyClearedSection);

            if (index > 0)
            {
                section.RefreshPreviousBattleNode(mostRecentlyClearedSection, sections[index - 1].HasTouchedAllNodesOnBranch());
            }

            if (index <= 0 || index > runLength + 1)
            {
                section.SetScenario(null);
                continue;
            }

            var scenarioDistance = index - 1;
            var distanceData = runData.GetDistanceData(scenarioDistance);
            var scenarioIndex = runState.GetScenarioIndex(scenarioDistance);
            var scenarioData = distanceData.GetScenarioData(scenarioIndex);
                
            section.SetScenario(scenarioData, scenarioDistance < mostRecentlyClearedSection);
        }
    }

    /// <summary>
    /// Refocuses on the saved distance; an animated refocus also locks manual scrolling until
    /// something re-enables it.
    /// </summary>
    private void ResetFocusedSection(bool animate = false, System.Action callback = null)
    {
        if (animate)
        {
            allowManualScrolling = false;
        }

        FocusOnSection(saveManager.GetCurrentDistance(), animate, callback);
    }

    /// <summary>
    /// Flags every section as scrolling or not, then refreshes the active section's nodes.
    /// </summary>
    private void SetSectionsScrolling(bool scrolling)
    {
        foreach (var section in sections)
        {
            section.Scrolling = scrolling;
        }

        RefreshActiveSection();
    }

    /// <summary>
    /// Clears the manual offset so the target becomes the section's own position. An animated call
    /// defers the completion steps to the scroll coroutine's callback; otherwise it snaps the
    /// content and completes immediately.
    /// </summary>
    void FocusOnSection(int section, bool animate = false, System.Action callback = null)
    {
        FocusedSection = section;

        for (var i = 0; i < sections.Count; i++)
        {
            sections[i].SetFocused(i == FocusedSection);
        }

        SetSectionsScrolling(true);

        _scrollTargetYOffset = 0f;
        _scrollAmountWhileMoving = 0f;
        _scrollingToSection = false;

        if (animate)
        {
            CoreSignals.HideAllTooltips.Dispatch();

            _scrollingToSection = true;
            scrollCallback = () =>
            {
                _scrollingToSection = false;
                SetSectionsScrolling(false);
                OnScrollComplete(callback);
            };
        }
        else
        {
            SetScroll(GetScrollTargetY());
            SetSectionsScrolling(false);
            OnScrollComplete(callback);
        }
    }

    /// <summary>
    /// GetValueOrDefault yields null for an out-of-range focus, so the navigation layer is then set
    /// with null.
    /// </summary>
    void OnScrollComplete(System.Action callback = null)
    {
        var section = sections.GetValueOrDefault(FocusedSection);
        if (section != null)
        {
            section.PreviouslySelectedUI = null;
        }
        
        SetNavigationLayer(section);

        callback?.Invoke();
    }

    /// <summary>
    /// Requires at least two sections, since the spacing is taken from the first two. Scroll
    /// positions decrease down the map, so the end section gives the clamp minimum and the start
    /// section the maximum. Region runs narrow both ends to the current region's range.
    /// </summary>
    private void HandleScrollWheel(float scrollDeltaInput)
    {
        var singleSectionOffset = Mathf.Abs(sections[1].ScrollPosition - sections[0].ScrollPosition);
        var runLengthEndSectionScrollMaxY =
            sections[saveManager.GetRunLengthWithoutTrueFinalBoss()].ScrollPosition;
        var runLengthStartSectionScrollMinY = sections[0].ScrollPosition;

        if (saveManager.GetRunData().RegionRunData.IsRegionRun)
        {
            GetScrollRangeForRegionRun(out var min, out var max);

            runLengthEndSectionScrollMaxY = sections[max].ScrollPosition;
            runLengthStartSectionScrollMinY = sections[min].ScrollPosition;
        }

        var contentMovementPerRawScrollInput = (singleSectionOffset * scrollHigherThresholdSectionPct) / 2.94f; // base multiplier value from 125.2 to make High to 95.2
        // Negated so positive wheel input lowers the target Y, which matches stepping focus
        // forward by +1.
        var contentMovementForCurrentScrollInput = scrollDeltaInput
            * contentMovementPerRawScrollInput
            * InputManager.ScrollSensitivity
            * -1;

        // While already animating to a section, input only accumulates against the raised
        // threshold and steps focus once it is passed.
        if (_scrollingToSection)
        {
            _scrollAmountWhileMoving += contentMovementForCurrentScrollInput;

            var increasedWithInvertedSetting = 1f + Mathf.Max(0, 1f - InputManager.ScrollSensitivity) * scrollHigherThresholdFactor;
            var thresholdDistanceWhileScrolling = singleSectionOffset * scrollHigherThresholdSectionPct * increasedWithInvertedSetting;

            if (Mathf.Abs(_scrollAmountWhileMoving) > thresholdDistanceWhileScrolling)
            {
                var direction = _scrollAmountWhileMoving > 0 ? -1 : 1;
                AdjustFocusedSection(direction);
            }

            return;
        }

        // When idle, the input is added to the offset, and any overshoot past the clamped range is
        // subtracted back out.
        _scrollTargetYOffset += contentMovementForCurrentScrollInput;

        var clampedY = Mathf.Clamp(GetScrollTargetY(), runLengthEndSectionScrollMaxY,
            runLengthStartSectionScrollMinY);

        _scrollTargetYOffset -= GetScrollTargetY() - clampedY;
        
        var thresholdDistanceFor1Step = singleSectionOffset * scrollThresholdSectionPct;

        // A positive offset steps back one section and a negative one steps forward. The step
        // calls FocusOnSection, which resets the offset to 0.
        if (Mathf.Abs(_scrollTargetYOffset) > thresholdDistanceFor1Step)
        {
            var direction = _scrollTargetYOffset > 0 ? -1 : 1;
            
            AdjustFocusedSection(direction);
        }
    }

    private void SetScroll(float targetY)
    {
        content.SetAnchoredPosition(y: targetY);
    }

    #endregion

    #region Panel Stuff

    /// <summary>
    /// Looks up the section at the saved distance plus the offset. It returns null before the save
    /// manager exists or when that index is outside the list.
    /// </summary>
    private MapSection GetActiveSectionUI(int offset = 0)
    {
        if (saveManager == null)
        {
            return null;
        }

        var targetSection = saveManager.GetCurrentDistance() + offset;
        if (!sections.HasIndex(targetSection))
        {
            return null;
        }

        return sections[targetSection];
    }

    /// <summary>
    /// Subscribed to each section's NodeVisitedSignal. It refreshes the current section's nodes and
    /// the next section's entry battle node, gated on whether the current branch's nodes are all
    /// touched. The default selection is restored only after initialization.
    /// </summary>
    private void RefreshActiveSection()
    {
        var currentSection = saveManager.GetCurrentDistance();
        var activeSection = GetActiveSectionUI();

        if (activeSection != null)
        {
            activeSection.RefreshNodes(currentSection);
            GetActiveSectionUI(1)?.RefreshPreviousBattleNode(currentSection, activeSection.HasTouchedAllNodesOnBranch());

            if (initialized == true)
                screenManager.SelectDefaultGameObject(true);
        }
    }

    private void DisableNodesInActiveSection()
    {
        // Disables the current section's nodes and the next section's entry battle node, so a
        // departure cannot be clicked twice.
        GetActiveSectionUI()?.DisableNodeInteraction();
        GetActiveSectionUI(1)?.DisablePreviousBattleNodeInteraction();
    }

    #endregion

    /// <summary>
    /// Clamps to [0, run length without the final boss], narrowed in region runs. For example, Home
    /// passes 64 and from focus 2 with a run length of 8 lands on 8. Focus changes here always
    /// animate.
    /// </summary>
    private void AdjustFocusedSection(int direction)
    {
        var runData = saveManager.GetRunData();

        var adjustedSection = Mathf.Clamp(FocusedSection + direction, 0, saveManager.GetRunLengthWithoutTrueFinalBoss());

        if (runData.RegionRunData.IsRegionRun)
        {
            GetScrollRangeForRegionRun(out var min, out var max);

            adjustedSection = Mathf.Clamp(adjustedSection, min, max);
        }

        FocusOnSection(adjustedSection, true);
    }

    /// <summary>
    /// Region ranges come in pairs after distance 0. Distance 3 gives (3 - 1) / 2 = 1, so 3 to 4;
    /// distance 4 also gives 3 to 4; distance 5 gives 5 to 6; distance 0 gives 0 to 0.
    /// </summary>
    private void GetScrollRangeForRegionRun(out int regionMin, out int regionMax)
    {
        regionMin = 0;
        regionMax = 0;

        var currentDistance = saveManager.GetCurrentDistance();
        if (currentDistance == 0)
        {
            regionMin = 0;
            regionMax = 0;
            
            return;
        }
        
        var combatIndex = (currentDistance - 1) / 2;
        regionMin = (combatIndex * 2) + 1;
        regionMax = (combatIndex * 2) + 2;
    }

    /// <summary>
    /// Input goes first to the active section, then to the next section, then to settings, then to
    /// manual scrolling. It returns true in every case, so the input is consumed even when nothing
    /// handles it.
    /// </summary>
    public override bool ApplyScreenInput(
        CoreInputControlMapping mapping,
        IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID)
    {
        var activeSection = GetActiveSectionUI();
        if (activeSection != null 
            && activeSection.ApplyInputAsActiveSection(mapping, triggeredUI, triggeredMappingID, relicManager.GetMapPathSelectionAllowed()))
        {
            return true;
        }

        var nextSection = GetActiveSectionUI(1);
        if (nextSection != null && nextSection.ApplyInputAsNextSection(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (screenManager.TryHandleSettingsInput(triggeredMappingID))
        {
            return true;
        }

        if (allowManualScrolling)
        {
            switch (triggeredMappingID)
            {
                // ScrollUp moves focus forward by one section; ScrollDown moves it back.
                case InputManager.Controls.ScrollUp:
                    AdjustFocusedSection(1);
                    break;
                case InputManager.Controls.ScrollDown:
                    AdjustFocusedSection(-1);
                    break;
                case InputManager.Controls.Home:
                    AdjustFocusedSection(64);
                    break;
                case InputManager.Controls.End:
                    AdjustFocusedSection(-64);
                    break;
                case InputManager.Controls.ScrollWheel:
                    HandleScrollWheel(mapping.data.GetPos().y);
                    break;
            }
        }

        return true;
    }

    /// <summary>
    /// Also subscribed to each section's BranchChosenSignal. It acts only in the LeavingBattle
    /// sequence, saves the branch before starting travel so the move reads the new branch, and
    /// records the choice for replays.
    /// </summary>
    public void ChooseBranch(BranchSelection branchIndex)
    {
        if (branchIndex == BranchSelection.NoBranch)
        {
            return;
        }

        if (saveManager.GetGameSequence() != SaveData.GameSequence.LeavingBattle)
        {
            return;
        }

        GetActiveSectionUI()?.ToggleBranchChoiceUI(false);

        sections[CurrentSection].AnalyticsTrackMapChoice(branchIndex);

        saveManager.SetCurrentBranch((int)branchIndex);

        TransitionIntoSection();
        SoundManager.PlaySfxSignal.Dispatch("Node_ChooseSide");
        CoreSignals.HideAllTooltips.Dispatch();
        allGameManagers.GetReplayManager()
            .RecordEntry(new ReplayEntryChooseMapSide(branchIndex));
    }

    /// <summary>
    /// For each end-name entry, the first count entry with the same battle index is used, or 0 when
    /// none match. The victory flag is taken before clamping, so index 99 with 9 sections lands on
    /// section 8 marked as victory.
    /// </summary>
    private void HandleChallengeResults(ChallengeResultsData challengeResults)
    {
        if (challengeResults == null || !screenManager.IsMapOpen())
        {
            return;
        }

        ChallengeResultsData.BattleEndCount[] battleEndCount = challengeResults.GetBattleEndCount();

        ChallengeResultsData.BattleEndNames[] battleEndNames = challengeResults.GetBattleEndNames();
        for (var j = 0; j < battleEndNames.Length; j++)
        {
            ChallengeResultsData.BattleEndNames battleEndName = battleEndNames[j];
            var battleIndex = battleEndName.GetBattleIndex();
            var countBanner = 0;
            if (battleEndCount != null)
            {
                foreach (ChallengeResultsData.BattleEndCount t in battleEndCount)
                {
                    if (t.GetBattleIndex() != battleIndex)
                    {
                        continue;
                    }

                    countBanner = t.GetCount();
                    break;
                }
            }

            var isVictoryEndName = battleIndex == VictoryBattleIndex;
            battleIndex = Mathf.Clamp(battleIndex, 0, sections.Count - 1);
            GameObjectUtil.OrNull(sections[battleIndex])?.SetRunResults(battleEndName, countBanner, isVictoryEndName);
        }
    }

    #region Interface

    /// <summary>
    /// The location's distance is used directly as the section index; out-of-range distances return
    /// null.
    /// </summary>
    public MapNodeUI FindMapNodeUI(RewardState.Location location)
    {
        if (!sections.HasIndex(location.Distance))
        {
            return null;
        }

        return sections[location.Distance].FindMapNodeUI(location);
    }

    /// <summary>
    /// The alternate entry battle node is preferred over the regular one when both are set.
    /// </summary>
    public bool TryGetBattleNodeUI(int sectionIndex, out MapBattleNodeUI battleNodeUI)
    {
        if (sections.HasIndex(sectionIndex) && sections[sectionIndex].PreviousBattleNodeAlternate != null)
        {
            battleNodeUI = sections[sectionIndex].PreviousBattleNodeAlternate;
            return true;
        }
        
        if (sections.HasIndex(sectionIndex) && sections[sectionIndex].PreviousBattleNode != null)
        {
            battleNodeUI = sections[sectionIndex].PreviousBattleNode;
            return true;
        }

        battleNodeUI = null;
        return false;
    }

    #endregion

    #region Cheats

    /// <summary>
    /// After moving the distance, region runs also apply the region helper's own next-node cheat.
    /// </summary>
    private void Cheat_NextNode()
    {
        if (saveManager != null)
        {
            Cheat_AdjustDistance(1);

            if (saveManager.IsRegionRun)
            {
                RegionRunSetupHelper.Cheat_NextNode(saveManager, gameStateManager);
            }
        }
    }

    void Cheat_AdjustDistance(int adjustment)
    {
        if (saveManager != null)
        {
            Cheat_SetDistance(saveManager.GetCurrentDistance() + adjustment);
        }
    }

    /// <summary>
    /// Clamps to the section list and does nothing when the distance is unchanged. It sets
    /// LeavingBattle before changing the distance so the train is placed at the section entry and
    /// ChooseBranch can act. Rewards are generated unless a region selection is required at that
    /// distance.
    /// </summary>
    void Cheat_SetDistance(int distance)
    {
        if (saveManager != null)
        {
            distance = Mathf.Clamp(distance, 0, sections.Count - 1);

            if (distance != saveManager.GetCurrentDistance())
            {
                saveManager.SetGameSequence(SaveData.GameSequence.LeavingBattle);

                saveManager.Cheat_SetDistance(distance);

                saveManager.GetRunState().SetDistance(distance);

                if (!saveManager.IsRegionRun || !RegionRunSetupHelper.IsRegionSelectionRequiredForDistance(distance))
                {
                    saveManager.GenerateRewardsForCurrentDistance();
                }

                Log.Debug(LogGroups.Gameplay, $"Now at node distance: {distance}");

                SetUpAtCurrentDistance();
                
                GetActiveSectionUI()?.AnimateUnfreezeSection();

                SetUpBranchChoice();

                // resetting so battleNode.cs does not fire a ScenarioDifficulty=ignore
                saveManager.ResetNode();

                RefreshActiveSection();
            }
        }
    }

    /// <summary>
    /// Only while the map is open; the cheat flag is set on the shared reward data before the
    /// grant.
    /// </summary>
    public void Cheat_ShowEndlessMutatorDraft()
    {
        if (screenManager.IsMapOpen())
        {
            endlessMutatorRewardBeginningOfRun.SetUsingEndlessDraftCheat();
            var rewardState = new RewardState(endlessMutatorRewardBeginningOfRun, saveManager);
            rewardState.GrantReward(saveManager, playerManager, screenManager,
                                  allGameManagers, null, null, GrantableRewardData.Source.Map);
        }
    }
    
    /// <summary>
    /// Targets the distance after the regular run; Cheat_SetDistance clamps it to the last section.
    /// </summary>
    public void Cheat_JumpToTFB()
    {
        saveManager.Cheats.ForceTFBUnlocked = true;
        var runLengthWithTfb = saveManager.GetRunLengthWithoutTrueFinalBoss() + 1;
        Cheat_SetDistance(runLengthWithTfb);
    }
    
    /// <summary>
    /// Targets two before the run length, the distance before the last regular section.
    /// </summary>
    public void Cheat_JumpToLifemother()
    {
        var penultimateRunLengthDistance = saveManager.GetRunLength() - 2;
        Cheat_SetDistance(penultimateRunLengthDistance);
    }

    #endregion
    
    
    /// <summary>
    /// Only the new sequence is read; the previous value passed in is not used.
    /// </summary>
    private void HandleGameSequenceChange(SaveData.GameSequence previousGameSequence)
    {
        if (saveManager == null)
        {
            return;
        }
        var gameSequence = saveManager.GetGameSequence();

        // Stops the train from traveling back from the defeat position during transition to the Game Over screen.
        if(gameSequence == SaveData.GameSequence.GameOver)
        {
            playerTrain?.KillTweens();
        }
    }

    /// <summary>
    /// Returns no selectable while manual scrolling is locked, so a layer change does not restore
    /// selection during travel.
    /// </summary>
    protected override IGameUIComponent GetUISelectableOnLayerChange(bool restorePrevious)
    {
        if (allowManualScrolling == false)
        {
            return null;
        }

        return base.GetUISelectableOnLayerChange(restorePrevious);
    }

    #region Cheats
    /// <summary>
    /// Registers the console actions submitted by the cheat buttons. FinalNode targets the run
    /// length without the final boss minus one, or 0 when there is no save manager. ChangeSides
    /// toggles the branch between 0 and 1 and re-places the train.
    /// </summary>
    void InitializeCheats()
    {
        CheatManager.RegisterConsoleCommandAction("NextNode", () =>
        {
            Cheat_NextNode(); });

        CheatManager.RegisterConsoleCommandAction("PreviousNode", () =>
        {
            Cheat_AdjustDistance(-1); });
        CheatManager.RegisterConsoleCommandAction("FinalNode", () =>
        {
            Cheat_SetDistance((saveManager?.GetRunLengthWithoutTrueFinalBoss() ?? 1) - 1); });
        CheatManager.RegisterConsoleCommandAction("ResetNode", () =>
        {
            saveManager.ResetNode();
            RefreshActiveSection();
        });
        CheatManager.RegisterConsoleCommandAction("ChangeSides", () =>
        {
            saveManager.SetCurrentBranch(saveManager.GetCurrentBranch() != 0 ? 0 : 1);
            SetUpAtCurrentDistance();
        });
        
        CheatManager.RegisterConsoleCommandAction("SkipToTFB", () =>
        {
            Cheat_JumpToTFB();
        });
        
        CheatManager.RegisterConsoleCommandAction("SkipToLifemother", () =>
        {
            Cheat_JumpToLifemother();
        });
    }

    void DeinitializeCheats()
    {
        cheatScreen?.RemoveCheats("MapScreen");
        CheatManager.UnregisterConsoleCommandAction("NextNode");
        CheatManager.UnregisterConsoleCommandAction("PreviousNode");
        CheatManager.UnregisterConsoleCommandAction("FinalNode");
        CheatManager.UnregisterConsoleCommandAction("ResetNode");
        CheatManager.UnregisterConsoleCommandAction("ChangeSides");
    }
    #endregion

    /// <summary>
    /// Checks for new unlocks and shows only those of the listed feature types. The empty callback
    /// means the flow simply stays on the map afterwards.
    /// </summary>
    private void TryShowPendingUnlocks()
    {
        // Do not delay the unlocks to avoid showing them on the run summary or when exiting to main menu
        if (saveManager == null
            || gameStateManager == null
            || saveManager.GetVictorySectionState() == SaveManager.VictorySectionState.Victory)
        {
            return;
        }
        
        saveManager.CheckForNewUnlocks();

        gameStateManager.TryShowPendingUnlocks(() =>
        {
            // Nothing since it just returns to map
        }, new List<MetagameSaveData.UnlockedFeature>
        {
            MetagameSaveData.UnlockedFeature.Class, MetagameSaveData.UnlockedFeature.PyreHeart, MetagameSaveData.UnlockedFeature.Room,
            MetagameSaveData.UnlockedFeature.MasteryCardFrame, MetagameSaveData.UnlockedFeature.Soul,
        });
    }
}
