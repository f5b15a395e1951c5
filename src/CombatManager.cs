/*
 * Coordinates one battle. It holds the scene managers and injected services, starts and stops the
 * combat coroutine, tracks the turn counter and phase, and broadcasts state through signals.
 * StartCombat resets the per-battle counters, hooks QueueEffect into the card manager's played
 * callback, dispatches the Start phase and stores the RunCombat coroutine in mainCombatLoop; a
 * non-null mainCombatLoop is what counts as "combat running". StopCombat first waits in
 * StopCombatLoop for any resolving card effect, then dispatches EndOfCombat, runs end-of-encounter
 * effects and records scoring, or starts the pyre destruction sequence on a loss. Services arrive
 * through NewProviderAvailable, which also attaches listeners; OnDestroy detaches them.
 */
using UnityEngine;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;

public sealed partial class CombatManager : MonoBehaviour, IProvider, IClient, ICharacterNotifications
{
    /// <summary>
    /// Plain wrapper over combatStateChangedPreviewSuppressed; reading or writing it has no other
    /// side effect.
    /// </summary>
    public bool SuppressCombatPreviewUpdates
    {
        get
        {
            return combatStateChangedPreviewSuppressed;
        }
        set
        {
            combatStateChangedPreviewSuppressed = value;
        }
    }

    /// <summary>
    /// Resolves to the temporary queue only while temporaryTriggerQueueEnabled is set, otherwise
    /// the primary one, so enqueues go to whichever is active at that moment and flipping the flag
    /// does not move entries already queued.
    /// </summary>
    private Queue<TriggerQueueData> TriggerQueue
    {
        get
        {
            return (temporaryTriggerQueueEnabled ? _temporaryTriggerQueue : _primaryTriggerQueue);
        }
    }

    public Chatter Chatter
    {
        get
        {
            return chatter;
        }
    }

    /// <summary>
    /// Returns -1 when no SaveManager has been mapped, so callers must treat a negative count as
    /// unknown rather than as zero spawn points.
    /// </summary>
    public int NumSpawnPointsPerFloor(Team.Type team)
    {
        return saveManager?.GetNumSpawnPointsPerFloor(team) ?? -1;
    }

    /// <summary>
    /// Same -1 convention as NumSpawnPointsPerFloor when saveManager is null.
    /// </summary>
    public int CharacterCapacityPerFloor
    {
        get
        {
            return saveManager?.GetCharacterCapacityPerFloor() ?? -1;
        }
    }

    public VfxAtLoc FeedingVFX
    {
        get
        {
            return feedingVFX;
        }
    }

    public CardData LastMixCardSelected { get; set; }
    public CardUpgradeData LastMixUpgradeSelected { get; set; }

    public bool AllScenarioBossesDead { get; set; }

    /// <summary>
    /// Reset to 0 by SetCharacterPreviewState whenever a new preview enters the Calculating state.
    /// </summary>
    public int TrueFinalBossBattlePreviewHpChange { get; set; }

    /// <summary>
    /// Written only through SetCharacterPreviewState, which also pushes the same state to the
    /// monster, hero and room managers.
    /// </summary>
    public CharacterState.CombatPreviewState CombatPreviewState { get; private set; }

    /// <summary>
    /// False when no ScreenManager is mapped; otherwise true only while the Elixir screen is
    /// active.
    /// </summary>
    public bool IsMixing
    {
        get
        {
            return (screenManager != null && screenManager.GetScreenActive(ScreenName.Elixir));
        }
    }

    /// <summary>
    /// Inspector references; Awake and OnDestroy reach heroManager, monsterManager and cardManager
    /// through null checks, so those three may be left unassigned without throwing there.
    /// </summary>
    [SerializeField] private AllGameData allGameData;
    [SerializeField] private HeroManager heroManager;
    [SerializeField] private MonsterManager monsterManager;
    [SerializeField] private RoomManager roomManager;
    [SerializeField] private CombatBackgroundManager backgroundManager;
    [SerializeField] private CardManager cardManager;
    [SerializeField] private RoomUI roomUI;
    [SerializeField] private CameraControls gameCamera;
    [SerializeField] private Chatter chatter;
    [SerializeField] [VfxAtLoc(VfxAtLoc.LocAttr.All)] private VfxAtLoc combatReactVFXPrefab;
    [SerializeField] [VfxAtLoc(VfxAtLoc.LocAttr.Character)] private VfxAtLoc feedingVFX;
    [SerializeField] private UnitAbilityCommonData unitAbilityCommonData;
    [SerializeField] private MessageUI messageUI;
    [SerializeField] private List<ScenarioData> triggerFtueCombatScenarios = new List<ScenarioData>();

    /// <summary>
    /// Assigned by StartCombat before its already-running check, so a rejected start still replaces
    /// it.
    /// </summary>
    ScenarioData currentScenarioData;

    // Dependencies
    AllGameManagers allGameManagers;
    SoundManager soundManager;
    AdaptiveCombatMusicDriver adaptiveMusic;
    StatusEffectManager statusEffectManager;
    RelicManager relicManager;
    SaveManager saveManager;
    GameVFXManager vfxManager;
    PlayerManager playerManager;
    PopupNotificationManager popupNotificationManager;
    ScreenManager screenManager;
    GameStateManager gameStateManager;
    CardStatistics cardStatistics;
    ReplayManager replayManager;

    /// <summary>
    /// OnDestroy kills the DOTween tweens on the transform of each object still alive in this list.
    /// </summary>
    private List<GameObject> projectileTweenGameObjects = new List<GameObject>(); // To kill when destroyed
    private TweenList tweenList = new TweenList();
    private CombatFtue combatFtue = new CombatFtue();

    Dictionary<CharacterState, CharacterState.ComparableStats> previewCardPlayStats = new Dictionary<CharacterState, CharacterState.ComparableStats>();
    /// <summary>
    /// Non-null means a battle is running, per GetIsRunningCombat; set at the end of StartCombat
    /// and nulled by StopCombatLoop and ForceStopBattleCoroutine.
    /// </summary>
    CoroutineController mainCombatLoop;
    private bool battlePreviewStopped = false;
    Phase combatPhase;
    /// <summary>
    /// Dispatched by SetCombatPhase and directly by StopCombat for EndOfCombat; OnDestroy removes
    /// all its listeners.
    /// </summary>
    public Signal<Phase> combatPhaseSignal = new Signal<Phase>();
    private List<CharacterState> cannotAttackOrHealCharacters = new List<CharacterState>();
    private List<CharacterState> cannotFireTriggersCharacters = new List<CharacterState>();
    /// <summary>
    /// StartCombat dispatches it as turn counter, turn count modifier, total waves and whether the
    /// spawn pattern loops.
    /// </summary>
    public Signal<int, int, int, bool> turnCountSignal { get; } = new Signal<int, int, int, bool>();
    public Signal<bool> monsterTurnPlayerHasControlSignal = new Signal<bool>();
    bool monsterTurnPlayerHasControl;
    CharacterState lastAttackedCharacter;
    CharacterState lastAbilityActivatorCharacter;
    private CharacterState lastAbilityActivatorCharacterPreview;
    /// <summary>
    /// Static, so both event sets are shared by every CombatManager; StartCombat reinitializes
    /// battleTriggeredEvents through a ref at the start of each battle.
    /// </summary>
    private static BattleTriggeredEvents battleTriggeredEvents;
    private static BattleTriggeredEvents battleTriggeredEventsPreview;
    int modifiedEnergyNextTurn;
    int modifiedEnergyEveryTurn;
    public Signal combatFinishedSignal = new Signal();
    public Signal killCamEnabledSignal = new Signal();
    public Signal killCamFinishedSignal = new Signal();
    HandUI handUI;
    public Signal<int, CharacterState.ApplyDamageParams> characterDamageSignal = new Signal<int, CharacterState.ApplyDamageParams>();
    public Signal<CharacterState> characterRemovedSignal = new Signal<CharacterState>();
    public Signal<int> pyreArmorChangedSignal { get; } = new Signal<int>();

    public Signal<BattleResourceIncreaseDisplay.Data> energyNextTurnChangedSignal { get; } = new Signal<BattleResourceIncreaseDisplay.Data>();
    public Signal<BattleResourceIncreaseDisplay.Data> cardDrawNextTurnChangedSignal { get; } = new Signal<BattleResourceIncreaseDisplay.Data>();

    public Signal<CharacterState> characterAbilityChangedSignal = new Signal<CharacterState>();
    public Signal<CharacterState> characterAbilityAvailableSignal = new Signal<CharacterState>();
    public Signal<CharacterState> characterAbilityUnavailableSignal = new Signal<CharacterState>();
    public Signal pyreAbilityChangedSignal = new Signal();

    /// <summary>
    /// StopCombat clears the delayed and every-turn action collections; ProcessEffectsQueue drains
    /// effectsQueue.
    /// </summary>
    private Queue<Action> delayedActionsQueue = new Queue<Action>(5);
    private List<Action> everyTurnActionsList = new List<Action>(5);
    private Queue<EffectQueueData> effectsQueue = new Queue<EffectQueueData>(10);

    /// <summary>
    /// The two trigger queues are chosen between by the TriggerQueue property.
    /// </summary>
    private Queue<TriggerQueueData> _primaryTriggerQueue = new Queue<TriggerQueueData>(10);
    private Queue<TriggerQueueData> _temporaryTriggerQueue = new Queue<TriggerQueueData>(10);

    /// <summary>
    /// Cleared at StartCombat and while ProcessEffectsQueue applies each effect; set true again
    /// once the effect queue is empty.
    /// </summary>
    private bool _allowExternalInput = true;
    private int cheatShakeLevel = -1;
    private List<CharacterState> updateCharacterStates = new List<CharacterState>();

    private List<CharacterState> unitCombatAttackerCharacters = new List<CharacterState>();
    private List<CharacterState> unitCombatTargetCharacters = new List<CharacterState>();
    private List<CharacterState> toPreviewCharacters = new List<CharacterState>();
    private List<CharacterState> unitCombatMonsters = new List<CharacterState>();
    private List<CharacterState> unitCombatHeroes = new List<CharacterState>();
    private List<CharacterState> movingCharacterBuffer = new List<CharacterState>();
    private List<List<CharacterState>> applyCardTriggersCharactersPoolAvailable = new List<List<CharacterState>>(2);
    private List<CharacterState> unitsInTower = new List<CharacterState>();
    private List<CharacterState> skipCharacters = new List<CharacterState>(7);
    private HashSet<CharacterState> uniqueTargetCharacters = new HashSet<CharacterState>();

    private List<CharacterState> killedTargets = new List<CharacterState>();
    private CardTriggerEventParams triggerEffectParams = new CardTriggerEventParams();
    private TargetHelper.AttackInfo attackInfo = new TargetHelper.AttackInfo();

    private EnumeratorStack battlePreviewCoroutine = new EnumeratorStack();
    private EnumeratorStack cardPlayPreviewCoroutine = new EnumeratorStack();

    /// <summary>
    /// Starts at 0 for each battle; IsPlacementPhase is turn 0 and IsOpeningDrawPhase is turn 1.
    /// </summary>
    int turnCounter;
    public int GetTurnCount() { return turnCounter; }
    /// <summary>
    /// Subtracted from turnCounter when StopCombat computes waves cleared.
    /// </summary>
    int turnsRemainingWhenRelentlessTriggeredEarly = 0;
    bool isKillCamActivated = false;
    /// <summary>
    /// Adds the room hand-size modifiers to the saved base count and clamps at zero: a base of 5
    /// with room modifiers totalling -7 gives -2, returned as 0; with includeTemporaryEffects false
    /// the same call returns 5.
    /// </summary>
    public int GetStartOfTurnCards(bool includeTemporaryEffects = true)
    {
        int cardsToDraw = saveManager.GetStartOfTurnCards();
        if (includeTemporaryEffects)
        {
            cardsToDraw += GetRoomStateHandSizeModification();
        }
        return Mathf.Max(cardsToDraw, 0);
    }

    public Phase GetCombatPhase()
    {
        return combatPhase;
    }

    /// <summary>
    /// Reset by StartCombat and sent as the second argument of turnCountSignal.
    /// </summary>
    int turnCountModifier = 0;

    int totalWaves;
    CombatDelayRecorders combatDelayRecorders = new CombatDelayRecorders();

    /// <summary>
    /// Set after each effect in ProcessEffectsQueue and by ToggleCombatPreviewFromExternalSource to
    /// mark the preview as stale.
    /// </summary>
    bool combatStateChanged = false;
    bool combatStateChangedPreviewSuppressed = false;

    /// <summary>
    /// Captured from the hero manager only when a battle is lost, then read back through
    /// GetBossHPAtGameLoss.
    /// </summary>
    int bossHPAtGameLoss = 0;
    int bossMaxHPAtGameLoss = 0;

    /// <summary>
    /// Field initializers run before this body, so the check records whether characterRemovedSignal
    /// already existed at construction; the counters feed the error message logged in Awake.
    /// </summary>
    public CombatManager()
    {
        _debugNumCtorCalls++;
        _debugWasSignalInitializedInCtor = (characterRemovedSignal != null);
        if (_debugWasSignalInitializedInCtor)
        {
            _debugNumSignalInitializedInCtor++;
        }
    }

    /// <summary>
    /// Reports an error if the removed-character signal is missing, initializes the first-time-user
    /// combat flow, registers for character notifications and attaches to card manager signals. The
    /// moon-phase listener is attached here only if a PlayerManager is already mapped;
    /// NewProviderAvailable attaches it when the mapping happens.
    /// </summary>
    void Awake()
    {
        Log.Info(LogGroups.Engine, "CombatManager.Awake() - characterRemovedSignal is " + (characterRemovedSignal?.ToString()));
        if (characterRemovedSignal == null)
        {
            Log.Error(LogGroups.Engine, $"CombatManager.Awake(): characterRemovedSignal isn't set. Was set in ctor: {_debugNumSignalInitializedInCtor}. Num Ctor calls: {_debugNumCtorCalls}.  Num times it was set in ctor: {_debugNumSignalInitializedInCtor}.");
        }

        combatFtue.Initialize();

        heroManager?.AddCharactersNotification(this);

        monsterManager?.AddCharactersNotification(this);

        cardManager?.DrawCountModifierChangedSignal.AddListener(DispatchCardDrawNextTurnSignal);
        cardManager?.cardPilesChangedSignal.AddListener(OnCardPileChanged);

        if (playerManager != null)
        {
            playerManager.moonPhaseChangedSignal.AddListener(HandleMoonPhaseChanged);
        }

        if (cardManager != null)
        {
            cardManager.OnCardEffectResolving += OnCardEffectResolveChange;
        }
    }

    /// <summary>
    /// The new moon phase value is ignored; a change only re-dispatches the next-turn energy
    /// signal.
    /// </summary>
    private void HandleMoonPhaseChanged(PlayerManager.MoonPhase obj)
    {
        DispatchEnergyNextTurnSignal();
    }


    /// <summary>
    /// Registers as a provider so clients can map this manager. The music driver is built from
    /// whatever roomManager, statusEffectManager and saveManager references exist at this point.
    /// </summary>
    void Start()
    {
        Log.Info(LogGroups.Engine, "CombatManager.Start() - characterRemovedSignal is " + (characterRemovedSignal?.ToString()));
        DepInjector.AddProvider(this);
        adaptiveMusic = new AdaptiveCombatMusicDriver(roomManager, statusEffectManager, saveManager);
    }

    /// <summary>
    /// Unregisters as a provider first, then detaches listeners, kills tweens, clears the kill-cam
    /// time scale and shuts down the FTUE flow; cardManager is nulled last, after its handler is
    /// removed.
    /// </summary>
    void OnDestroy()
    {
        Log.Info(LogGroups.Engine, "CombatManager.OnDestroy()");

        DepInjector.Remove<CombatManager>(this);

        combatPhaseSignal?.RemoveAllListeners();
        // Unity's implicit bool test also treats a destroyed SaveManager as absent, unlike the ?.
        // checks nearby.
        if (saveManager)
        {
            saveManager.pyreHPChangedSignal.RemoveListener(HandleTowerHPChanged);
            saveManager.gameSequenceChangedSignal.RemoveListener(HandleGameSequenceChange);
            saveManager.PreviewMode = false;
        }
        screenManager?.screenChangedSignal.RemoveListener(HandleScreenChanged);
        handUI?.BehaviorStateChangedSignal.RemoveListener(HandleCardSelectionStateChanged);

        // Destroyed or null entries compare equal to null in Unity and are skipped instead of
        // having their tweens killed.
        for (int i = projectileTweenGameObjects.Count - 1; i >= 0; i--)
        {
            var obj = projectileTweenGameObjects[i];
            if (obj == null)
            {
                continue;
            }

            obj.transform.DOKill();
        }
        tweenList.KillAll();

        soundManager?.ResetDuplicateIgnore();
        adaptiveMusic.ClearMemory();

        (allGameManagers)?.GetTimeScaleManager()?.ClearTimeScale(TimeScaleType.KillCam);

        combatFtue.OnDestroy();

        if (playerManager != null)
        {
            playerManager.moonPhaseChangedSignal.RemoveListener(HandleMoonPhaseChanged);
        }
        TargetHelper.Clear();
        heroManager?.RemoveCharactersNotification(this);
        monsterManager?.RemoveCharactersNotification(this);
        cardManager?.DrawCountModifierChangedSignal.RemoveListener(DispatchCardDrawNextTurnSignal);
        cardManager?.cardPilesChangedSignal.RemoveListener(OnCardPileChanged);
        if (cardManager != null)
        {
            cardManager.OnCardEffectResolving -= OnCardEffectResolveChange;
        }
        cardManager = null;
    }

    /// <summary>
    /// Called once per newly available provider. MapProvider returns true only when it assigned
    /// that type from this provider, and only then are the matching signal listeners attached. On
    /// mapping the SaveManager, PreviewMode is forced off.
    /// </summary>
    public void NewProviderAvailable(IProvider provider)
    {
        DepInjector.MapProvider<AllGameManagers>(provider, ref allGameManagers);
        DepInjector.MapProvider<SoundManager>(provider, ref soundManager);
        DepInjector.MapProvider<RelicManager>(provider, ref relicManager);
        DepInjector.MapProvider<StatusEffectManager>(provider, ref statusEffectManager);
        if (DepInjector.MapProvider<PlayerManager>(provider, ref playerManager))
        {
            playerManager.moonPhaseChangedSignal.AddListener(HandleMoonPhaseChanged);
        }
        DepInjector.MapProvider<PopupNotificationManager>(provider, ref popupNotificationManager);
        DepInjector.MapProvider<GameStateManager>(provider, ref gameStateManager);
        DepInjector.MapProvider<CardStatistics>(provider, ref cardStatistics);
        DepInjector.MapProvider<ReplayManager>(provider, ref replayManager);
        if (DepInjector.MapProvider<ScreenManager>(provider, ref screenManager))
        {
            screenManager.screenChangedSignal.AddListener(HandleScreenChanged);
        }
        if (DepInjector.MapProvider<HandUI>(provider, ref handUI))
        {
            handUI.BehaviorStateChangedSignal.AddListener(HandleCardSelectionStateChanged);
        }

        if (DepInjector.MapProvider(provider, ref vfxManager))
        {
            Log.Info(LogGroups.Engine, $"GameVFXManager active VFX: {vfxManager.GetActiveVfxDump(Environment.NewLine)}");
        }

        if (DepInjector.MapProvider(provider, ref saveManager))
        {
            saveManager.pyreHPChangedSignal.AddListener(HandleTowerHPChanged);
            saveManager.gameSequenceChangedSignal.AddListener(HandleGameSequenceChange);
            saveManager.PreviewMode = false;
        }
    }

    public void NewProviderFullyInstalled(IProvider provider)
    {
    }

    /// <summary>
    /// Drops every reference supplied by the removed provider; listener removal is left to
    /// OnDestroy.
    /// </summary>
    public void ProviderRemoved(IProvider provider)
    {
        DepInjector.UnmapProvider<AllGameManagers>(provider, ref allGameManagers);
        DepInjector.UnmapProvider<SoundManager>(provider, ref soundManager);
        DepInjector.UnmapProvider<RelicManager>(provider, ref relicManager);
        DepInjector.UnmapProvider<HandUI>(provider, ref handUI);
        DepInjector.UnmapProvider<StatusEffectManager>(provider, ref statusEffectManager);
        DepInjector.UnmapProvider<PlayerManager>(provider, ref playerManager);
        DepInjector.UnmapProvider<PopupNotificationManager>(provider, ref popupNotificationManager);
        DepInjector.UnmapProvider<GameStateManager>(provider, ref gameStateManager);
        DepInjector.UnmapProvider<ScreenManager>(provider, ref screenManager);
        DepInjector.UnmapProvider(provider, ref vfxManager);
        DepInjector.UnmapProvider<SaveManager>(provider, ref saveManager);
        DepInjector.UnmapProvider<CardStatistics>(provider, ref cardStatistics);
        DepInjector.UnmapProvider<ReplayManager>(provider, ref replayManager);
    }

    /// <summary>
    /// Dereferences saveManager directly, unlike the per-floor queries, so a SaveManager must be
    /// mapped before this is read.
    /// </summary>
    public BalanceData.TimingData ActiveTiming
    {
        get
        {
            return saveManager.GetActiveTiming();
        }
    }

    public BalanceData GetBalanceData()
    {
        return allGameData.GetBalanceData();
    }

    public CombatDelayRecorders CombatDelayRecorders
    {
        get
        {
            return combatDelayRecorders;
        }
    }

    /// <summary>
    /// When either the SaveManager or the GameStateManager is missing, nothing runs, including the
    /// callback.
    /// </summary>
    public void ShowPostBattleUnlocks(Action callback)
    {
        if (saveManager != null && gameStateManager != null)
        {
            saveManager.CheckForNewUnlocks();

            gameStateManager.TryShowPendingUnlocks(
                callback,
                new List<MetagameSaveData.UnlockedFeature>
                {
                    MetagameSaveData.UnlockedFeature.Class,
                    MetagameSaveData.UnlockedFeature.PyreHeart,
                    MetagameSaveData.UnlockedFeature.Room,
                    MetagameSaveData.UnlockedFeature.MasteryCardFrame,
                    MetagameSaveData.UnlockedFeature.Soul
                }
            );
        }
    }

    /// <summary>
    /// Sums the modifier from every room; a room can contribute a negative value, which
    /// GetStartOfTurnCards later clamps.
    /// </summary>
    private int GetRoomStateHandSizeModification()
    {
        int handSizeModification = 0;
        for (int i = 0; i < roomManager.GetNumRooms(); i++)
        {
            RoomState roomState = roomManager.GetRoom(i);
            handSizeModification += roomState.GetRoomStateModifiedHandSize(heroManager, monsterManager, roomManager);
        }
        return handSizeModification;
    }

    public bool IsPlacementPhase
    {
        get
        {
            return GetTurnCount() == 0;
        }
    }

    public bool IsOpeningDrawPhase
    {
        get
        {
            return GetTurnCount() == 1;
        }
    }

    int turnCardsNotYetDrawn = 0;

    /// <summary>
    /// StartCombat sets both values to 0, so this is false until turnCardsNotYetDrawn exceeds
    /// turnCounter.
    /// </summary>
    public bool HaveCardsBeenDrawnForCurrentTurn()
    {
        return turnCounter < turnCardsNotYetDrawn;
    }

    public UnitAbilityCommonData GetUnitAbilityCommonData()
    {
        return unitAbilityCommonData;
    }

    /// <summary>
    /// Raised by StopCombatLoop while it waits for a resolving card effect; TestBattleOver counts
    /// this as a win.
    /// </summary>
    bool isWaitingToStopCombatLoop = false;
    bool temporaryTriggerQueueEnabled = false;
    /// <summary>
    /// StopCombatLoop will not stop the loop while this is true.
    /// </summary>
    bool cardEffectResolving = false;
    bool allowHandUiInputOutsidePlayerActionPhase = false;

    /// <summary>
    /// Scenario data, background and wave count are set before the already-running check, so a
    /// rejected call still changes them. After the check it resets input flags and turn counters,
    /// attaches QueueEffect to played cards, starts the music, dispatches turn 0 and the Start
    /// phase, and finally stores the coroutine, so GetIsRunningCombat turns true only on the last
    /// line.
    /// </summary>
    public void StartCombat(ScenarioData data)
    {
        Log.Info(LogGroups.Gameflow, $"Entered Battle {data.name} (trial enabled: {saveManager.GetTrialEnabled()} - {saveManager.GetTrialData()?.name ?? "None"})");
        currentScenarioData = data;
        backgroundManager.SetBackground(data.GetBackgroundData(), soundManager);
        totalWaves = data.GetSpawnPattern().GetNumGroups(saveManager);

        if (GetIsRunningCombat())
        {
            Log.Error(LogGroups.Gameplay, "Cannot start combat because combat already is running.");
            return;
        }

        _allowExternalInput = false;
        allowHandUiInputOutsidePlayerActionPhase = false;

        turnCounter = 0;
        turnCountModifier = 0;
        turnCardsNotYetDrawn = 0;
        saveManager.AnalyticsSetBattleStartTime();
        saveManager.SetActiveTimingLudacrisMode(false);
        cardManager.OnCardPlayedCallback += QueueEffect;
        adaptiveMusic.StartBattle(data.GetBattleTrackNameData());
        InitializeBattleTriggerEvents(ref battleTriggeredEvents);
        turnCountSignal.Dispatch(turnCounter, turnCountModifier, totalWaves, data.GetSpawnPattern().GetIsLoopingScenario());
        heroManager.StartCombat();

        SetCombatPhase(Phase.Start);

        mainCombatLoop = this.StartCoroutineController(RunCombat());
    }

    /// <summary>
    /// Stops the loop immediately, without waiting for a resolving card effect as StopCombatLoop
    /// does.
    /// </summary>
    private void ForceStopBattleCoroutine()
    {
        mainCombatLoop?.Stop();
        mainCombatLoop = null;
    }

    /// <summary>
    /// Does nothing unless a battle is running. Player control and the kill-cam time scale are
    /// released and the music finished before the loop stops. EndOfCombat is dispatched directly
    /// rather than through SetCombatPhase, so no music toggle or log entry is made.
    /// End-of-encounter effects then run before the per-battle action lists are cleared.
    /// </summary>
    public IEnumerator StopCombat(bool combatWon = false)
    {
        Log.Info(LogGroups.Gameplay, $"Stopping combat - combatWon: {combatWon}, runningCombat: {GetIsRunningCombat()}");

        if (GetIsRunningCombat())
        {
            monsterTurnPlayerHasControl = false;
            monsterTurnPlayerHasControlSignal.Dispatch(monsterTurnPlayerHasControl);
            allGameManagers.GetTimeScaleManager().ClearTimeScale(TimeScaleType.KillCam);
            adaptiveMusic.FinishBattle(combatWon, saveManager.GetRunType());
            soundManager.StopAllSfxByTag("RoomTargetLoop");
            yield return StopCombatLoop();
            combatPhase = Phase.EndOfCombat;
            combatPhaseSignal.Dispatch(combatPhase);
            yield return monsterManager.DoEncounterCompleteEffects();
            yield return playerManager.OnCombatEnd();
            replayManager.OnStopCombatEnd();
            delayedActionsQueue.Clear();
            everyTurnActionsList.Clear();
            heroManager?.StopCombat();
            roomUI.ClearSelectedRoom();

            // Example: turnCounter 8 with 3 turns remaining when relentless triggered early gives
            // 5; if rooms 0, 1 and 2 are all disabled it becomes 6. The clamp at 0 is applied
            // before that bonus.
            int wavesCleared = turnCounter;
            wavesCleared = Mathf.Max(0, wavesCleared - turnsRemainingWhenRelentlessTriggeredEarly);

            if (!roomManager.GetRoomEnabled(0) && !roomManager.GetRoomEnabled(1) && !roomManager.GetRoomEnabled(2))
            {
                wavesCleared += 1;
            }
            // Normally the scenario's waves plus the balance bonus; a true final boss replaces
            // that total outright with the hellforged wave count.
            int scenarioWaves = totalWaves + GetBalanceData().GetScoringBonusWaves();
            if (heroManager.GetOuterTrainBossCharacter()?.IsTrueFinalBoss() == true)
            {
                scenarioWaves = GetBalanceData().GetScoringHellforgedBossWaves();
            }
            saveManager.SetWavesCleared(wavesCleared, scenarioWaves);

            saveManager.AnalyticsTrackBattleEnd(combatWon);
            saveManager.IncrementTrackedValueBattleFinished(combatWon);
            if (combatWon == true)
            {
                saveManager.GetReplayData().FinalizeBattleReplayEntries();
            }

            // On a loss the boss HP is saved first, then the pyre destruction sequence runs and
            // ends the game from its callback; with no GameStateManager mapped, EndGame is not
            // called.
            if (!combatWon)
            {
                heroManager.GetBossHP(out bossHPAtGameLoss, out bossMaxHPAtGameLoss);
                PyreRoomState pyreRoom = roomManager.GetPyreRoom();
                StartCoroutine(pyreRoom.ShowPyreDestruction(gameCamera,
                    roomManager,
                    () =>
                    {
                        // On Pyre Heart destroyed, end the game
                        gameStateManager?.EndGame(GameStateManager.EndGameReason.Defeat);
                    }));
            }
        }
    }

    public bool IsWaitingToStopCombatLoop()
    {
        return isWaitingToStopCombatLoop;
    }

    /// <summary>
    /// The battle is over once the pyre has fallen, or once the combat loop is stopping or has
    /// stopped; combatWon is true only in the second case.
    /// </summary>
    public bool TestBattleOver(out bool combatWon)
    {
        combatWon = false;
        // The pyre check comes first, so a destroyed pyre reports combatWon as false even while
        // the loop is stopping.
        if (saveManager.GetTowerHP() <= 0)
        {
            return true;
        }
        combatWon = isWaitingToStopCombatLoop || !GetIsRunningCombat();
        return combatWon;
    }

    /// <summary>
    /// While it waits, IsWaitingToStopCombatLoop and TestBattleOver report the loop as stopping;
    /// the coroutine is stopped only after cardEffectResolving becomes false.
    /// </summary>
    IEnumerator StopCombatLoop()
    {
        replayManager.OnStopCombatBegin();

        isWaitingToStopCombatLoop = true;

        if (cardEffectResolving)
        {
            yield return new WaitWhile(() => cardEffectResolving);
        }

        isWaitingToStopCombatLoop = false;

        mainCombatLoop?.Stop();
        mainCombatLoop = null;
    }

    // Used to get boss HP after combat, so it can be reset upon game loss
    public void GetBossHPAtGameLoss(out int hp, out int maxHP)
    {
        hp = bossHPAtGameLoss;
        maxHP = bossMaxHPAtGameLoss;
    }

    /// <summary>
    /// Runs once per activation: it returns early if the ediface or this manager already has a kill
    /// cam active. It halves time speed, disables room selection and waits for the camera to arrive
    /// before holding on the kill.
    /// </summary>
    public IEnumerator ShowKillCam(CharacterState killedCharacter)
    {
        // When the killed character has a linked state, the kill cam focuses on that linked
        // character instead.
        if (killedCharacter.GetLinkedCharacterState())
        {
            killedCharacter = killedCharacter.GetLinkedCharacterState();
        }

        if (roomManager.GetEdiface().IsKillCamActivated() || isKillCamActivated)
        {
            yield break;
        }

        isKillCamActivated = true;
        killCamEnabledSignal.Dispatch();

        cardManager.ClearCards();

        roomManager.ClearRelentlessVFX();

        bool cameraReachedPoint = false;
        allGameManagers.GetTimeScaleManager().SetTimeScale(TimeScaleType.KillCam, 0.5f);

        roomManager.EnableRoomSelection(false, RoomState.SelectionMode.Normal);
        roomManager.GetEdiface().ActivateKillCam(killedCharacter, heroManager);

        soundManager.PlaySfx("CameraZoom");

        // AddOnce fires the listener a single time, so the wait below ends on the first camera
        // arrival after this point.
        LansaLix.CoreSignals.CameraArrivedAtDestination.AddOnce(() =>
        {
            cameraReachedPoint = true;
        });
        yield return new WaitUntil(() => cameraReachedPoint);

        // Trigger killcam music
        adaptiveMusic.FinalKill();

        gameCamera.DoDamageShake(saveManager.GetCameraShakeEnabled(), CharacterState.DamageShake.Boss);

        // The pyre heart duration replaces the default, and a true final boss duration replaces
        // both. Example: a true final boss hold of 4 with a low-performance adjustment of -5 gives
        // -1, which the clamp below turns into 0.
        float waitDuration = saveManager.GetBalanceData().GetAnimationTimingData().killCamHoldDuration;
        if (killedCharacter.IsPyreHeart())
        {
            waitDuration = saveManager.GetBalanceData().GetAnimationTimingData().pyrekillCamHoldDuration;
        }
        if (killedCharacter.IsTrueFinalBoss())
        {
            waitDuration = saveManager.GetBalanceData().GetAnimationTimingData().killCamTrueFinalBossHoldDuration;
            Ediface ediface = roomManager.GetEdiface();
            if (ediface != null && ediface.UseLowPerformanceTFBOutro())
            {
                waitDuration += roomManager.GetEdiface().LowPerformanceTFBTimingAdjustment();
            }
        }

        waitDuration = Mathf.Max(0f, waitDuration);

        // The callback restores time scale and deactivates the kill cam. Room selection is
        // re-enabled except after a true final boss, which gets its defeated VFX instead, and a
        // pyre heart kill selects the last room.
        StartCoroutine(roomManager.GetEdiface().TransitionKillCamera(killedCharacter, waitDuration,
            () =>
            {
                allGameManagers?.GetTimeScaleManager().ClearTimeScale(TimeScaleType.KillCam);

                roomManager.GetEdiface()?.DeactivateKillCam();
                if (killedCharacter.IsTrueFinalBoss())
                {
                    roomManager.GetEdiface().SetTrueFinalBossDefeatedVfxActive(true);
                }
                if (!killedCharacter.IsTrueFinalBoss())
                {
                    roomManager?.EnableRoomSelection(true, RoomState.SelectionMode.Normal);
                }
                if (roomManager != null && killedCharacter.IsPyreHeart())
                {
                    roomUI.SetSelectedRoom(roomManager.GetNumRooms() - 1, false);
                }
                killCamFinishedSignal.Dispatch();
            }));
    }

    /// <summary>
    /// True as soon as the controller reference exists, even if the coroutine has finished;
    /// IsCombatCoroutineExecuting also requires it to report running.
    /// </summary>
    public bool GetIsRunningCombat()
    {
        return (mainCombatLoop != null);
    }
    public bool IsCombatCoroutineExecuting()
    {
        return (mainCombatLoop != null && mainCombatLoop.IsRunning());
    }

    /// <summary>
    /// Adaptive music treats every phase except MonsterTurn as active combat.
    /// </summary>
    private void SetCombatPhase(Phase newPhase)
    {
        Log.Info(LogGroups.Gameplay, $"Setting combat phase to {newPhase}");
        if (newPhase == Phase.MonsterTurn)
        {
            adaptiveMusic.SetCombatActive(false);
        }
        else
        {
            adaptiveMusic.SetCombatActive(true);
        }
        combatPhase = newPhase;
        combatPhaseSignal.Dispatch(newPhase);
    }

    /// <summary>
    /// Each queued effect is applied and dead characters removed before the next one, with external
    /// input blocked and the preview marked stale. Input is re-enabled once the queue is empty; the
    /// default card is refocused only if input had been blocked. Even on an empty queue, a final
    /// dead-character sweep and one-frame yield still run.
    /// </summary>
    IEnumerator ProcessEffectsQueue()
    {
        while (!effectsQueue.IsNullOrEmpty())
        {
            _allowExternalInput = false;

            EffectQueueData data = effectsQueue.Dequeue();
            yield return ApplyEffects(data);

            yield return RemoveDeadCharacters(null, false, false);
            combatStateChanged = true;
        }

        bool _reEnableHandUiInput = (_allowExternalInput == false);
        _allowExternalInput = true;
        if (_reEnableHandUiInput && handUI != null)
        {
            handUI.GetSelectionBehaviour().FocusDefaultCard(cardRemoved: true);
        }

        yield return RemoveDeadCharacters(null, false, false);
        yield return null;
    }

    /// <summary>
    /// Only marks the preview as stale; it does not flip any on/off state.
    /// </summary>
    public void ToggleCombatPreviewFromExternalSource()
    {
        combatStateChanged = true;
    }

    /// <summary>
    /// Entering Calculating clears the true final boss HP change before the state is pushed to the
    /// monster, hero and room managers in that order.
    /// </summary>
    private void SetCharacterPreviewState(CharacterState.CombatPreviewState previewState)
    {
        CombatPreviewState = previewState;
        if (previewState == CharacterState.CombatPreviewState.Calculating)
        {
            TrueFinalBossBattlePreviewHpChange = 0;
        }

        monsterManager.SetCharacterPreviewState(previewState);
        heroManager.SetCharacterPreviewState(previewState);
        roomManager.SetPreviewState(previewState);
    }

    /// <summary>
    /// Clears the last-action damage markers on both monsters and heroes.
    /// </summary>
    public void ClearCharacterWasDamagedByLastAction()
    {
        monsterManager.ClearCharacterWasDamagedByLastAction();
        heroManager.ClearCharacterWasDamagedByLastAction();
    }
}
