/*
 * Runs the battle screen: it collects the hand, HUD, room, tooltip and victory UI, wires in
 * injected managers as they are mapped, and starts the saved scenario once the ScenarioManager is
 * fully installed. Input is offered first to the battle HUD, then the victory UI, tooltips, room
 * and hand, depending on combat phase. canAcceptInputs follows combat phase signals and the
 * victory UI. previouslySelectedComponent lets navigation jump to the tower and back. When the
 * last hero is gone, EndCombat stops combat and the scenario and shows rewards, then
 * ShowScreenAfterBattle picks the next screen or event. A small serializable holder for endless
 * baseline health and attack follows.
 */
using DG.Tweening;
using Febucci.UI;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Bottom-priority screen named Game that also registers as a provider, so other systems can map
/// it. Of its character notification handlers, only NoMoreHeroes does any work.
/// </summary>
public sealed class GameScreen : UIScreen, ICharacterNotifications, IProvider {
    [SerializeField]
    AllGameData allGameData;
    [SerializeField]
    [IgnoreForUnitTest]
    HandUI handUI;
    [SerializeField]
    CharacterTooltipContainer characterTooltipsUI;
    [SerializeField]
    RoomUI roomUI;
    [SerializeField]
    FaderUI faderUI;
    [SerializeField]
    Image bottomScreenFader;
    [SerializeField]
    MessageUI messageUI;
    [SerializeField]
    BattleHud battleHud;
    [SerializeField]
    VictoryUI victoryUI;
    [SerializeField]
    GameUISelectableWithNavigation towerSelectable;

    [Space]
    [SerializeField]
    HeroManager heroManager;
    [SerializeField]
    MonsterManager monsterManager;
    [SerializeField]
    CombatManager combatManager;

    [SerializeField]
    GrantableRewardData dragonsHoardCollectionRewardData;

    /// <summary>
    /// StartNewScenario stores these, and the loading tasks and scenario start callback read them
    /// later, because the scenario manager may not be mapped yet when they arrive.
    /// </summary>
    ScenarioData loadScenarioData;
    CharacterData loadBossCharacterData;

    /// <summary>
    /// These managers stay null until NewProviderAvailable maps them, and ProviderRemoved clears
    /// them again.
    /// </summary>
    ScenarioManager scenarioManager;
    SaveManager saveManager;
    GameVFXManager vfxManager;
    GameStateManager gameStateManager;
    PreferencesManager preferencesManager;

    /// <summary>
    /// Starts false, becomes true on the MonsterTurn phase or when the victory UI is shown, and
    /// goes false again on the Start phase. While false, GetUISelectableOnLayerChange returns null.
    /// </summary>
    bool canAcceptInputs;
    /// <summary>
    /// MoveNavigationToTower saves the selection here before jumping to the tower;
    /// MoveNavigationToHand restores it once and then clears it.
    /// </summary>
    IGameUIComponent previouslySelectedComponent;
    SelectablesCollection selectablesCollection;
    /// <summary>
    /// Set once EndCombat has been started. FinishScenario checks it, and nothing in this class
    /// resets it, so the end-of-combat sequence runs at most once per screen instance.
    /// </summary>
    Coroutine scenarioEndCoroutine;

    protected override void Start()
    {
        // CollectSelectables runs before base.Start, so GetSelectablesCollection and the victory
        // UI already hold the built collection when the base screen starts.
        CollectSelectables();

        base.Start();
       
        DepInjector.AddProvider(this);

        if (faderUI != null)
        {
            faderUI.FadeOff(true);
        }

        // Both listeners are removed again in OnDestroy.
        combatManager.killCamEnabledSignal.AddListener(HandleKillCamStarted);
        combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        DepInjector.Remove(this);
        combatManager.killCamEnabledSignal.RemoveListener(HandleKillCamStarted);
        combatManager.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);

        // preferencesManager may never have been mapped, so the removal goes through OrNull and a
        // null-conditional call.
        GameObjectUtil.OrNull(preferencesManager)?.accessiblityColorModeChanged.RemoveListener(HandleAccessiblityColorModeChanged);
        soundManager?.StopMusic(0.25f);
    }

    public override void SetScreenActive(bool active)
    {
        base.SetScreenActive(active);

        // The battle HUD is hidden on every activation change. Only the scenario start callback in
        // ShowNewScenario turns it back on.
        battleHud.SetActive(false);
    }

    /// <summary>
    /// MapProvider fills the ref field when the provider fits its type and returns whether it did.
    /// That result is used to pass VFX and sound managers to both character managers and to
    /// subscribe to colour mode changes.
    /// </summary>
    public override void NewProviderAvailable(IProvider provider)
    {
        base.NewProviderAvailable(provider);

        DepInjector.MapProvider(provider, ref scenarioManager);
        DepInjector.MapProvider(provider, ref saveManager);
        DepInjector.MapProvider(provider, ref gameStateManager);
        if (DepInjector.MapProvider(provider, ref vfxManager))
        {
            heroManager.SetVFXManager(vfxManager);
            monsterManager.SetVFXManager(vfxManager);
        }
        if (DepInjector.MapProvider(provider, ref soundManager))
        {
            heroManager.SetSoundManager(soundManager);
            monsterManager.SetSoundManager(soundManager);
        }
        if (DepInjector.MapProvider(provider, ref preferencesManager))
        {
            preferencesManager.accessiblityColorModeChanged.AddListener(HandleAccessiblityColorModeChanged);
        }
    }

    protected override IGameUIComponent GetUISelectableOnLayerChange(bool restorePrevious)
    {
        if (!canAcceptInputs)
        {
            return null;
        }

	    return base.GetUISelectableOnLayerChange(restorePrevious);
    }

    public override void NewProviderFullyInstalled(IProvider provider)
    {
        base.NewProviderFullyInstalled(provider);

        if (provider is ScenarioManager)
        {
            // The scenario only starts once the ScenarioManager is fully installed. saveManager
            // must already be mapped here to supply the current scenario and boss.
            StartNewScenario(saveManager.GetCurrentScenarioData(), saveManager.GetCurrentScenarioBossCharacter());
        }
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);

        DepInjector.UnmapProvider(removeProvider, ref scenarioManager);
        DepInjector.UnmapProvider(removeProvider, ref saveManager);
        DepInjector.UnmapProvider(removeProvider, ref vfxManager);
        DepInjector.UnmapProvider(removeProvider, ref soundManager);
        DepInjector.UnmapProvider(removeProvider, ref gameStateManager);
        // The preferences unmap carries a cleanup action, so the colour mode listener is dropped
        // before the field is cleared.
        DepInjector.UnmapProvider(removeProvider, ref preferencesManager, preferencesManager => preferencesManager.accessiblityColorModeChanged.RemoveListener(HandleAccessiblityColorModeChanged));
    }

    protected override bool CanInitialize()
    {
        // Initialization waits until a GameStateManager has been mapped.
        return base.CanInitialize() && gameStateManager != null;
    }

    protected override void Initialize()
    {
        base.Initialize();

        characterTooltipsUI.Setup(inputManager);
    }

    public override ScreenName GetScreenName()
    {
        return ScreenName.Game;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority()
    {
        return ScreenManager.ScreenPriority.Bottom;
    }

    public override SelectablesCollection GetSelectablesCollection()
    {
        return selectablesCollection;
    }

    void CollectSelectables()
    {
        // The collection is rooted at this screen's transform and handed to victoryUI, so both
        // work from the same set of selectables.
        selectablesCollection = new SelectablesCollection(transform);
        selectablesCollection.SetDebugRootTransform(transform);

        victoryUI.SelectablesCollection = selectablesCollection;
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        // A default selectable exists only during MonsterTurn. It is the first hand card when one
        // exists; with a null or empty hand list it is the battle HUD's default. In any other
        // phase the result is null.
        if (combatManager.GetCombatPhase() == CombatManager.Phase.MonsterTurn)
        {
            var hasHandslectables = handUI.GetCardUIList()?.GetValueOrDefault(0)?.SelectableUI;
            if (hasHandslectables != null)
            {
                handUI.SetDefaultFocusedCardPosition();
                return hasHandslectables;
            }
            else
            {
                return battleHud.GetDefaultGameUISelectable();
            }
        }
        return null;
    }

    public override void SetScreenInteractable(bool setInteractable)
    {
        base.SetScreenInteractable(setInteractable);
        handUI.OnSetScreenInteractable(setInteractable);
    }

    public void DropHandUISelect()
    {
        // Deselecting first and then unfocusing leaves no hand card selected or focused.
        handUI.InputDeselect(null, null);
        handUI.GetSelectionBehaviour().UnFocusCard();
    }

    public void ExitViewCharactersMode()
    {
        handUI.GetSelectionBehaviour().ExitViewCharactersMode();
    }

    public void SelectHandUICardState(CardState cardState)
    {
        handUI.FocusCardFromHand(cardState);
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Every path returns true, so the screen reports every input as handled. The battle HUD
        // and victory UI can claim input first; tooltips always see it but never stop it.
        if (battleHud.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)) { return true; }
        if (victoryUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)) { return true; }
        characterTooltipsUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);

        if (combatManager.IsPlayerActionPhase() && combatManager.AllowExternalInput)
        {
            // Room UI only gets input while hand selection is inactive or hidden, so room and hand
            // never react to the same press.
            if (!handUI.IsHandSelectionActive() || handUI.IsHandSelectionHidden())
            {
                roomUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);

                // Switching between tower and hand by keyboard or controller only applies when no
                // hand, unit ability or room ability card is selected and the hand is hidden.
                if (InputManager.Inst.currentInputModeUsesNavigation &&
                    !handUI.GetSelectionBehaviour().IsCardSelected() &&
                    !handUI.GetUnitAbilitySelectionBehavior().IsCardSelected() &&
	                !handUI.GetRoomAbilitySelectionBehavior().IsCardSelected() &&
                    handUI.CurrentState == HandUI.HandState.Hidden)
                {
                    var isRoomUIHighlight = handUI.GetSelectionBehaviour().IsNavigatingTower() ||
                                            handUI.GetSelectionBehaviour().IsViewingRoomTooltips();
                    var hasHandSelection = handUI.GetSelectionBehaviour().IsNavigatingHandTopRow();

                    // Navigating the top row while not on the hand first resets the focused card
                    // position, so the later Up handling starts from a known card.
                    if (hasHandSelection && !handUI.GetSelectionBehaviour().IsNavigatingHand())
                    {
                        handUI.SetDefaultFocusedCardPosition();
                    }

                    var cardSelectBehaviour = handUI.GetSelectionBehaviour();
                    // Down while on the tower or room tooltips returns to the hand and consumes
                    // the input, except while viewing a train room attachment.
                    if (isRoomUIHighlight && triggeredMappingID == InputManager.Controls.Down && !cardSelectBehaviour.IsViewingTrainRoomAttachment())
                    {
                        MoveNavigationToHand();
                        return true;
                    }
                    else if (hasHandSelection && triggeredMappingID == InputManager.Controls.Up)
                    {
	                    // Up on the hand first raises the focused card. A second Up, with the card
	                    // already raised, jumps to the tower unless navigation is already on the
	                    // tower, tooltips or an attachment.
	                    if (cardSelectBehaviour.IsNavigatingHand(true) && !handUI.IsFocusedCardUp())
	                    {
		                    handUI.ShiftFocusedCardUp();
		                    return true;
	                    }
	                    else if (!cardSelectBehaviour.IsNavigatingTower() && !cardSelectBehaviour.IsViewingRoomTooltips() && !cardSelectBehaviour.IsViewingTrainRoomAttachment())
	                    {
		                    // The jump is skipped while the Hud screen has its own navigation
		                    // enabled. A missing Hud counts as disabled.
		                    var hud = screenManager.GetScreen(ScreenName.Hud) as Hud;
		                    if (hud == null || !hud.IsHudNavigationEnabled())
		                    {
			                    MoveNavigationToTower();
			                    return true;
		                    }
	                    }
                    }
                }

                // In navigation mode with nothing selected, the selection is restored to the hand
                // so focus is never lost.
                if (InputManager.Inst.currentInputModeUsesNavigation && InputManager.Inst.GetSelectedGameUIComponent() == null)
                {
                    MoveNavigationToHand();
                }

                if (triggeredUI != null)
                {
                    // Pointer enter and exit on stat selectables toggle their hover state; other
                    // controls leave it as it is.
                    if (triggeredUI is CharacterStatUISelectable characterStatSelectable)
                    {
                        if (triggeredMappingID == InputManager.Controls.PointerEnter)
                        {
                            characterStatSelectable.SetHovered(true);
                        }
                        else if (triggeredMappingID == InputManager.Controls.PointerExit)
                        {
                            characterStatSelectable.SetHovered(false);
                        }
                    }
                }
            }

            // In the player action phase the hand gets the input last, after room and navigation
            // handling.
            if (handUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)) { return true; }
        }
        else if (combatManager.AllowHandUiInputOutsidePlayerActionPhase)
        {
            // Outside the player action phase, the hand sees input only when the combat manager
            // allows it; other parts get nothing.
            if (handUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            {
                return true;
            }
        }

        // Inputs no part claimed are offered to the settings handler before returning true.
        screenManager.TryHandleSettingsInput(triggeredMappingID);

        return true;
    }

    public void MoveNavigationToHand()
    {
        // The saved selection is reused only if it can still be selected; otherwise the screen
        // manager picks its default.
        if (previouslySelectedComponent != null && previouslySelectedComponent.CanBeSelected())
        {
            InputManager.Inst.SelectGameUIComponent(previouslySelectedComponent);
        }
        else
        {
            screenManager.SelectDefaultGameObject();
        }
        // Cleared, so a later call without a new tower jump falls back to the default selection.
        previouslySelectedComponent = null;
    }

    public void MoveNavigationToTower()
    {
        previouslySelectedComponent = InputManager.Inst.GetSelectedGameUIComponent();
        InputManager.Inst.SelectGameUIComponent(towerSelectable);
    }

    void HandleCombatPhaseSignal(CombatManager.Phase newPhase)
    {
        // MonsterTurn turns input on, MonsterTurnQueueClear returns navigation to the hand, Start
        // turns input off, and the other phases change nothing.
        switch (newPhase)
        {
            case CombatManager.Phase.MonsterTurn: canAcceptInputs = true; break;
            case CombatManager.Phase.MonsterTurnQueueClear: MoveNavigationToHand(); break;
            case CombatManager.Phase.Start: canAcceptInputs = false; break;
            case CombatManager.Phase.UNUSED:
            case CombatManager.Phase.PreCombat: break;
        }
    }

    public void StartNewScenario(ScenarioData scenarioData, CharacterData bossCharacterData)
    {
        loadScenarioData = scenarioData;
        loadBossCharacterData = bossCharacterData;

        // Without a mapped scenario manager nothing shows yet. NewProviderFullyInstalled calls
        // this again with the save's scenario and boss once the ScenarioManager is installed.
        if (scenarioManager != null)
        {
            ShowNewScenario();
        }
    }

    void ShowNewScenario()
    {
        // Only the InBattle sequence loads and starts a scenario. Any other sequence sets up the
        // manager without a scenario and goes straight to the victory UI and the post-battle flow.
        if (saveManager.GetGameSequence() == SaveData.GameSequence.InBattle)
        {
            ShowLoadingScreenBeforeScenario(() =>
            {
                // The HUD intro waits for the active timing's pre-battle pause before the scenario
                // coroutine runs.
                battleHud?.SetActive(true, true, saveManager.GetActiveTiming().PreBattleHudAnimationPause);
                StartCoroutine(scenarioManager.StartNewScenario(loadScenarioData));
            });
        }
        else
        {
            ShowLoadingScreenBeforeVictoryUI(() =>
            {
                scenarioManager.SetupWithoutScenario();
                ShowVictoryUI(ShowScreenAfterBattle);
            });
        }
    }

    void ShowLoadingScreenBeforeScenario(Action callback)
    {
        // Victory UI assets are queued before the battle assets, with no callback, so the
        // end-of-battle screens are preloaded too. The scenario callback rides on
        // LoadScenarioAssets, which is queued last.
        ShowLoadingScreenBeforeVictoryUI(null);

        LoadingScreen.AddTask(new LoadClassAssets(), true);
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.Dialog, null), true);
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.Draft, null), true);

        // Check if we need to load the elixir screen due to upgrades or unit statuses
        bool shouldLoadElixirScreen = false;
        // The loop stops at the first card that needs the elixir screen: a Mix or CraftSpike
        // effect, a unit ability upgrade, or a spawned character whose initial unit ability has
        // Mix.
        foreach (CardState cardState in saveManager.GetDeckState())
        {
	        if (cardState.HasCardEffect<CardEffectMix>() || cardState.HasCardEffect<CardEffectCraftSpike>())
	        {
		        shouldLoadElixirScreen = true;
		        break;
	        }
	        if (cardState.HasUnitAbilityUpgrade())
	        {
		        shouldLoadElixirScreen = true;
		        break;
	        }

	        var characterData = cardState.GetSpawnCharacterData();
	        // Cards that spawn no character can only qualify through the two checks above.
	        if (characterData == null)
	        {
		        continue;
	        }

	        var cardData = CharacterState.GetInitialUnitAbility(characterData, cardState, out _);
	        if (cardData != null && cardData.HasCardEffect<CardEffectMix>())
	        {
		        shouldLoadElixirScreen = true;
		        break;
	        }
        }

        if (shouldLoadElixirScreen)
        {
	        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.Elixir), true);
        }

        LoadingScreen.AddTask(new LoadTrainAssets(), true);

        LoadingScreen.AddTask(new LoadScenarioAssets(loadScenarioData, loadBossCharacterData, doneCallback: callback), true);
    }

    void ShowLoadingScreenBeforeVictoryUI(Action callback)
    {
        // The callback is attached to the RelicChoice preload, which is the last task queued here.
        victoryUI.PreloadAssets();
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.Reward), true);
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.Draft), true);
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.Deck), true);
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.CardDetails), true);
        LoadingScreen.AddTask(new LoadTrainAssets(), true);
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.SoulChoice), true);
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.RelicChoice, callback), true);
    }

    IEnumerator FinishScenario()
    {
        // Infinite scenarios never end here. A second call while scenarioEndCoroutine is set does
        // nothing.
        if (saveManager.IsInfiniteScenario)
        {
            yield break;
        }

        if (scenarioEndCoroutine != null)
        {
            yield break;
        }

        Log.Info(LogGroups.Gameplay, "FinishScenario - Starting Coroutine");
        // EndCombat runs as its own coroutine, so a caller yielding on FinishScenario resumes
        // right away and does not wait for the end sequence.
        scenarioEndCoroutine = StartCoroutine(EndCombat());
    }

    IEnumerator EndCombat()
    {
        // Combat is stopped and dead characters removed before any screens close, so the scenario
        // is torn down from a settled board.
        yield return combatManager.StopCombat(true);
        yield return combatManager.RemoveDeadCharacters();
        
        Log.Info(LogGroups.Gameplay, "EndCombat - Combat No Longer Running");

        screenManager.SetScreenActive(ScreenName.Deck, false);
        screenManager.SetScreenActive(ScreenName.CardDetails, false);

        yield return CoreUtil.WaitForSecondsOrBreak(0.2f);

        if (heroManager.IsTrueFinalBoss)
        {
            // For the true final boss the Hud is switched to its outro state before the battle HUD
            // hides.
            if (screenManager.GetScreen(ScreenName.Hud) is Hud hud)
            {
                hud.DisableForTrueFinalBossOutro();
            }
        }

        battleHud?.SetActive(false, true);

        // Let everything settle.
        var pauseTime = heroManager.IsTrueFinalBoss ? saveManager.GetActiveTiming().PostTFBBattlePause : saveManager.GetActiveTiming().PostBattlePause;
        // The true final boss uses PostTFBBattlePause; every other battle uses PostBattlePause.
        yield return CoreUtil.WaitForSecondsOrBreak(pauseTime);

        yield return scenarioManager.StopScenario();

        // The battle is recorded as complete only after the scenario has stopped.
        saveManager.BattleComplete();

        // Test scenarios end with a dialog that returns to the main menu; no victory UI or rewards
        // are shown.
        if (saveManager.InTestScenario)
        {
            yield return screenManager.WaitForDialog(new Dialog.Data()
            {
                content = "End of Test Scenario.",
                anchor = Dialog.Anchor.Center,
                showOverlay = true,
                defaultIsButton1 = true,
                button1Text = "Back to Main Menu",
                callback1 = () =>
                {
                    AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
                    screenManager.ShowScreen(ScreenName.MainMenu);
                }
            });
        }
        else
        {
            ShowVictoryUI(ShowScreenAfterBattle);
        }
    }

    private void ShowVictoryUI(Action callback)
    {
        Log.Info(LogGroups.Gameplay, "Showing Victory UI");

        // display rewards
        var battleRecordIndex = saveManager.GetCurrentDistance() - 1;
        ScoringData scoringData = saveManager.GetBalanceData().GetScoringData();
        CompletedBattleRecord completedBattleRecord = saveManager.GetBattleRecord(battleRecordIndex);

        List<RewardState> rewards = new List<RewardState>();
        if (saveManager.IsEndlessRun || !saveManager.HaveAllBattlesBeenCompleted())
        {
            rewards = saveManager.GetPostBattleRewardsAtDistance(battleRecordIndex);

	        // clean any possible error or derps in save data
	        for (int i = rewards.Count - 1; i >= 0; i--)
	        {
		        // Walking backwards keeps unvisited indices valid as RemoveAt shifts later items
		        // down. For example, removing index 3 of 5 still leaves indices 0 to 2 to check.
		        if (rewards[i].RewardData is SoulDraftRewardData dr && !dr.CanBeGranted(saveManager))
		        {
			        rewards.RemoveAt(i);
		        }
	        }
	        
            // load the reward
            foreach (var reward in rewards)
            {
                // Each remaining reward loads its data from the save before the victory UI shows
                // it.
                reward.LoadRewardData(saveManager);
            }

            // The hoard collection reward is added only with a positive hoard and the Titan Trial
            // off. If its data asset isn't assigned, an error is logged instead.
            if (saveManager.GetDragonsHoardAmount() > 0 && !saveManager.IsTitanTrialEnabled())
            {
                if (dragonsHoardCollectionRewardData != null)
                {
                    var dragonsHoardReward = new RewardState(dragonsHoardCollectionRewardData, saveManager);
                    dragonsHoardReward.LoadRewardData(saveManager);
                    rewards.Add(dragonsHoardReward);
                }
                else
                {
                    Log.Error(LogGroups.Gameflow, "DragonHoardCollectionRewardData is null. Cannot add reward.");
                }
            }
        }

        victoryUI.Show(completedBattleRecord, rewards, scoringData, screenManager, soundManager, gameStateManager, saveManager, () =>
        {
            // we do not want to show the post battle unlock modals if we are on the true
            // final boss battle
            var outerTrainBoss = heroManager.GetOuterTrainBossCharacter();
            // With no outer train boss, or one that is not the true final boss, the post-battle
            // unlocks run first and then call callback.
            if (outerTrainBoss != null &&
                outerTrainBoss.IsTrueFinalBoss())
            {
                callback();
            }
            else
            {
                combatManager.ShowPostBattleUnlocks(callback);
            }
        });

        // Input is turned on before the victory layer is pushed, so from here
        // GetUISelectableOnLayerChange defers to the base screen.
        canAcceptInputs = true;
        PushNavigationLayer(victoryUI.GetComponent<INavigationLayer>());
    }

    void ShowScreenAfterBattle()
    {
        // Nothing follows a game over, or a battle left for the main menu.
        if (saveManager.GetGameSequence() == SaveData.GameSequence.GameOver)
        {
            return;
        }

        if (screenManager.GetScreenActive(ScreenName.MainMenu))
        {
            return;
        }

        saveManager.SetGameSequence(SaveData.GameSequence.LeavingBattle);

        // Show any followup events.
        if (saveManager.TryGetNextQueuedEvent(out FollowupEventState followup))
        {
            // Shows one queued followup event, marks it seen and saves when it finishes. When the
            // StoryEvent screen completes, the method runs again, so queued events play one at a
            // time before the run moves on.
            screenManager.ShowStoryEventScreen(
                followup.StoryEventData,
                saveManager.IsRegionRun,
                () =>
                {
                    followup.MarkSeen(saveManager);
                    saveManager.Save();
                }
            );

            screenManager.OnScreenCompleted(ScreenName.StoryEvent, screen => ShowScreenAfterBattle());
        }
        else if (saveManager.IsEndlessRun)
        {
            gameStateManager.ProgressEndlessRun();
        }
        else if (saveManager.IsRegionRun)
        {
            gameStateManager.ProgressRegionRun();
        }
        else if (CoreUtil.IsPaxDemoBuild() && saveManager.GetCurrentDistance() > 3)
        {
            // In the demo build, distances past 3 show the upsell screen instead of the map.
            screenManager.ShowScreen(ScreenName.DemoUpsell, screen =>
            {
                (screen as DemoUpsellScreen)?.Setup(() =>
                {
                });
            });
        }
        else
        {
            // Music fades out over the balance data's crossfade time before the map opens.
            soundManager.StopMusic(saveManager.GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
            screenManager.OpenMap(saveManager.IsRegionRun);
        }
    }

    public IEnumerator CharacterAdded(CharacterState character, CardState fromCard)
    {
        // Adding or removing characters needs no work on this screen, so these return empty
        // iterators.
        yield break;
    }

    public IEnumerator CharacterRemoved(CharacterState character, SpawnPoint usedPoint)
    {
        yield break;
    }

    public void CharacterSpawnPointChanged(CharacterState character, SpawnPoint prev, SpawnPoint current)
    {
    }

    public IEnumerator NoMoreHeroes()
    {
        // The scenario only finishes while combat is running.
        if (combatManager.GetIsRunningCombat())
        {
            yield return FinishScenario();
        }
    }

    public void CharacterStatusEffectApplied(CharacterState character, StatusEffectState statusEffect, bool spawnEffect)
    {
    }

    public Vector3 GetDiscardPileLocation(bool useScreenSpace = false)
    {
        // Pile positions come from the battle HUD in world space. When asked, they are turned into
        // screen pixels through the room's game camera.
        var point = battleHud.GetDiscardPileLocation();
        if (useScreenSpace)
        {
            return WorldToScreenPoint(point);
        }

        return point;
    }

    public Vector3 GetDrawPileLocation(bool useScreenSpace = false)
    {
        var point = battleHud.GetDrawPileLocation();
        if (useScreenSpace)
        {
            return WorldToScreenPoint(point);
        }

        return point;
    }

    public Vector3 GetConsumePileLocation(bool useScreenSpace = false, bool forCardAnimation = true)
    {
        var point = battleHud.GetConsumePileLocation(forCardAnimation);
        if (useScreenSpace)
        {
            return WorldToScreenPoint(point);
        }

        return point;
    }

    public Vector3 GetEatenPileLocation(bool useScreenSpace = false)
    {
        var point = battleHud.GetEatenPileLocation();
        if (useScreenSpace)
        {
            return WorldToScreenPoint(point);
        }

        return point;
    }

    Vector3 WorldToScreenPoint(Vector3 v)
    {
        // Unity's Camera.WorldToScreenPoint gives pixel x and y, with z set to the distance in
        // world units from the camera.
        return roomUI.GameCamera.mainCamera.WorldToScreenPoint(v);
    }

    void HandleKillCamStarted()
    {
        // The kill cam hides the battle HUD.
        battleHud?.KillCamHide();
    }

    public GameUISelectableButton GetEndTurnButton()
    {
        return battleHud.GetEndTurnButton();
    }
    
    public GameUISelectableButton GetUndoButton()
    {
        return battleHud.GetUndoTurnButton();
    }

    public VictoryUI GetVictoryUI()
    {
        return victoryUI;
    }

    public void HandleAccessiblityColorModeChanged(PreferencesManager.AccessibilityColorMode accessibilityColorMode)
    {
        // Both character managers rebuild their icons so they use the new colour mode.
        heroManager.RefreshCharacterIcons();
        monsterManager.RefreshCharacterIcons();
    }
    
    public void FadeOutBottomScreenFader()
    {
	    if (bottomScreenFader != null)
	    {
		    // Fades the image's alpha to zero over 0.2 seconds; without an assigned fader nothing
		    // happens.
		    bottomScreenFader.DOFade(0f, 0.2f);
	    }
    }
}

/// <summary>
/// Inspector-set endless baseline values. The Has methods treat zero or negative as absent, while
/// the Get methods return the raw number; e.g. health 0 gives HasHealth false and GetHealth 0.
/// </summary>
[Serializable]
public sealed class EndlessBaselineStats
{
	[SerializeField]
	int endlessHealth;
	[SerializeField]
	int endlessAttack;

	public bool HasHealth()
	{
		return endlessHealth > 0;
	}

	public int GetHealth()
	{
		return endlessHealth;
	}

	public bool HasAttack()
	{
		return endlessAttack > 0;
	}

	public int GetAttack()
	{
		return endlessAttack;
	}
}
