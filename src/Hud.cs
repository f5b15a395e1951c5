/*
 * Drives the in-game HUD screen: stat widgets, relic containers, boss targets, the soul equip bar
 * and the speed, settings and minimap buttons. Managers arrive through NewProviderAvailable, which
 * subscribes to their signals and pushes save data into the widgets, and OnDestroy removes those
 * subscriptions. RefreshState turns the screen manager's requested HUD state into Normal, Minimal
 * or Hidden and then refreshes the widgets. RefreshLocalizedUI rebuilds the relic and run panels
 * after Initialize, on each screen change and on each language change. ApplyScreenInput tries the
 * HUD buttons in a fixed order and then handles mapped controls, including entering and leaving a
 * HUD navigation mode that pulls selection away from the game screen.
 */
#define LANSALIX_LOGGING_ENABLED

using System.Collections.Generic;
using DG.Tweening;
using I2.Loc;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Implements IRelicNotifications so the relic manager can call back into the HUD. Only
/// RelicAddedNotification does any work.
/// </summary>
public sealed class Hud : UIScreen, IRelicNotifications
{
    /// <summary>
    /// Visibility states for the HUD. The field holding the current state starts at NONE, the first
    /// member and so the enum's default, so the first SetState with a real state always applies.
    /// </summary>
    public enum State
    {
        /// <summary>
        /// Sentinel meaning "no preference". GetAppropriateState maps it to Hidden, and this screen
        /// reports it for itself through GetHudState.
        /// </summary>
        NONE,
        /// <summary>
        /// The only state that activates gameplayHudRoot, which also triggers a reload of save data
        /// into the stat widgets.
        /// </summary>
        Normal,
        Minimal,
        Hidden
    }

    /// <summary>
    /// Active only in the Normal state. Its active flag also decides settings button visibility
    /// under gamepad input.
    /// </summary>
    [SerializeField]
    private GameObject                         gameplayHudRoot;
    [SerializeField]
    private UIElementTooltipManager            tooltipManager;
    /// <summary>
    /// Shows cardTrailRenderTexture. It is enabled only once HandleResolutionChanged has created
    /// that texture.
    /// </summary>
    [SerializeField]
    private RawImage                           renderTextureImage;
    /// <summary>
    /// SetState resets its alpha and interactable flag on every real state change.
    /// DisableForTrueFinalBossOutro fades its alpha.
    /// </summary>
    [SerializeField]
    private CanvasGroup                        hudCanvasGroup;
    [Header("Player Stats")]
    [SerializeField]
    private TowerHPUI                          towerHPUI;
    [SerializeField]
    private GoldUI                             goldUI;
    /// <summary>
    /// Its GameUISelectableButton component is fetched on first input and cached in
    /// deckButtonComponent.
    /// </summary>
    [SerializeField]
    private DeckCountUI                        deckButton;
    [SerializeField]
    private DragonsHoardUI                     dragonsHoardUI;
    /// <summary>
    /// Either this or the shortcut button below opens the Dragons Hoard screen in ApplyScreenInput.
    /// </summary>
    [SerializeField]
    private GameUISelectableButton             dragonsHoardButton;
    [SerializeField]
    private GameUISelectableButton             dragonsHoardShortcutButton;
    [SerializeField]
    private LunaCovenUI                        lunaCovenUI;
    [SerializeField]
    private PyreAttackUI                       pyreAttackUI;
    [SerializeField]
    private PyreArmorUI                        pyreArmorUI;
    [SerializeField]
    private TrainStatsUI                       trainStatsUI;
    [SerializeField]
    private UnitAbilityUI                      unitAbilityUI;
    [SerializeField]
    private ForgePointsUI                      forgePointsUI;
    [Header("Top-Right Icons")]
    [SerializeField]
    private ChosenClassesUI                    classesUI;
    [SerializeField]
    private DifficultyTierUI                   difficultyTierUI;
    [SerializeField]
    private ChallengeCovenantUI                covenantUI;
    /// <summary>
    /// Relics that grant pyre armor. RefreshPyreArmorUI sums the first status effect count of each
    /// owned one into the baseline armor.
    /// </summary>
    [SerializeField]
    List<RelicData>                            pyreArmorRelicDatas = new List<RelicData>();
    [SerializeField]
    RunDistanceDisplay                         runDistanceUI;
    [SerializeField]
    EndlessRunDistanceDisplay                  endlessRunDistanceUI;
    /// <summary>
    /// Boss target slots used in region runs. The list length caps how many bosses are shown.
    /// </summary>
    [SerializeField]
    private List<BossTargetUI>                 soulSaviorBossTargetUis;
    /// <summary>
    /// Boss target slots used in all other runs. The list length caps how many bosses are shown.
    /// </summary>
    [SerializeField]
    List<BossTargetUI>                         bossTargetUis = new List<BossTargetUI>();
    [SerializeField]
    private GameUISelectableButton             minimapButton;
    /// <summary>
    /// Hidden in region runs and shown otherwise, whenever the run has a positive length.
    /// </summary>
    [SerializeField]
    private GameObject                         minimapButtonRoot;
    [SerializeField]
    private GameSpeedUI                        gameSpeedUI;
    [SerializeField]
    private GameUISelectableButton             settingsButton;
    /// <summary>
    /// Switched to its alternative dimensions for region runs and back to the default for other
    /// runs.
    /// </summary>
    [SerializeField]
    private TransformResizer                   runInfoBgResizer;
    [Header("Battle Information")]
    [SerializeField]
    private BattleInfoUI                       battleInfoUI;
    [SerializeField]
    private BattleTurnCounter                  battleTurnCounter;
    [Header("Multiplayer")]
    [SerializeField]
    private TransformResizer                   notificationRepositioner;
    [SerializeField]
    private ChallengeInfoUI                    challengeInfoUI;
    [Header("Relic Containers")]
    [SerializeField]
    private PaginatedRelicCollectionUI         blessingCollectionUI;
    [SerializeField]
    private DelayedDisplayRelicCollectionUI    sinCollectionUI;
    [SerializeField]
    private DelayedDisplayRelicCollectionUI    mutatorCollectionUI;
    [SerializeField]
    private DelayedDisplayRelicCollectionUI    tfbUnlockCollectionUI;
    [Header("Souls Equip")]
    [SerializeField]
    private SoulEquipUI                        soulEquipUI;
    [Header("Navigation")]
    [SerializeField]
    List<GameObject>                           toggleWhenFocused = new List<GameObject>();

    // Controllers/Managers
    private SaveManager                        saveManager;
    /// <summary>
    /// These manager fields are filled by NewProviderAvailable and cleared by ProviderRemoved. They
    /// may still be null when a handler runs, so many methods check them before use.
    /// </summary>
    private CombatManager                      combatManager;
    private RelicManager                       relicManager;
    private HeroManager                        heroManager;
    private FloatingRewardManager              floatingRewardManager;
    private StatusEffectManager                statusEffectManager;
    private CardStatistics                     cardStatistics;
    private PreferencesManager                 preferencesManager;
    private GameStateManager                   gameStateManager;
    private GraphicsSettingsManager            graphicsManager;
    private GameVFXManager                     gameVFXManager;
    private PlayerManager                      playerManager;
    private CardManager                        cardManager;
    private RoomManager                        roomManager;
    
    /// <summary>
    /// Owned by the HUD. It is recreated when the resolution changes, and the previous texture is
    /// released first.
    /// </summary>
    private RenderTexture                      cardTrailRenderTexture;
    /// <summary>
    /// Cached on first use in ApplyScreenInput to avoid repeated GetComponent calls.
    /// </summary>
    private GameUISelectableButton             deckButtonComponent;
    /// <summary>
    /// Cached on first use by GetHudScreenHeight.
    /// </summary>
    private RectTransform                      gameplayRectTransform;
    private State                              state;
    /// <summary>
    /// True while the HUD owns controller navigation. It makes DoesBlockInteractions report true
    /// and is required by AllowUINavigation.
    /// </summary>
    private bool                               navigationEnabled;
    private SelectablesCollection              selectablesCollection;
    /// <summary>
    /// The game screen's selection, saved when HUD navigation turns on and reselected when it turns
    /// off, if it can still be selected.
    /// </summary>
    private IGameUIComponent                   gameScreenPreviouslyCachedComponent;
    public  UIElementTooltipManager            TooltipManager => tooltipManager;
    public  bool                               IsHudNavigationEnabled() => navigationEnabled;
    /// <summary>
    /// RefreshState runs here, again in Initialize, and on every screen change, so the visible
    /// state follows the screen manager.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        RefreshState();
    }

    /// <summary>
    /// Undoes the subscriptions made in NewProviderAvailable and Initialize. Each group is guarded
    /// because its manager may never have arrived or may already have been unmapped.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (saveManager != null)
        {
            saveManager.RemoveDeckNotifications(deckButton);
            saveManager.goldChangedSignal.RemoveListener(goldUI.HandleGoldChanged);
            saveManager.pyreHPChangedSignal.RemoveListener(HandleHPChanged);
            saveManager.pyreActivatedSignal.RemoveListener(HandlePyreActivated);
            saveManager.pyreAttackChangedSignal.RemoveListener(HandlePyreAttackChanged);
            saveManager.cardAddedSignal.RemoveListener(HandleCardAdded);
            saveManager.cardRemovedSignal.RemoveListener(HandleCardRemoved);
        }

        if (relicManager != null)
        {
            relicManager.RemoveRelicNotifications(this);
            relicManager.RemoveRelicNotifications(blessingCollectionUI);
            relicManager.RemoveRelicNotifications(sinCollectionUI);
            relicManager.RemoveRelicNotifications(mutatorCollectionUI);
            // RelicAdded is reached through the type rather than the instance, so the listener is
            // removed by name regardless of which manager instance raised it.
            RelicManager.RelicAdded.RemoveListener(HandleRelicAdded);
        }

        if (combatManager != null)
        {
            combatManager.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
            combatManager.combatFinishedSignal.RemoveListener(HandleCombatFinishedSignal);
            combatManager.pyreArmorChangedSignal.RemoveListener(HandlePyreArmorChanged);
            combatManager.turnCountSignal.RemoveListener(HandleCombatTurnSignal);
            combatManager.pyreAbilityChangedSignal.RemoveListener(RefreshPyreAbilityUI);
            combatManager.cardDrawNextTurnChangedSignal.RemoveListener(RefreshTrainStats);
        }

        screenManager?.screenChangedSignal.RemoveListener(HandleScreenChanged);
        saveManager?.gameSpeedChangedSignal.RemoveListener(HandleGameSpeedChangedSignal);
        CoreSignals.LanguageChanged.RemoveListener(HandleLanguageChanged);
        graphicsManager?.screenSettingsChangedSignal.RemoveListener(HandleResolutionChanged);
        saveManager?.dragonsHoardChangedSignal.RemoveListener(HandleDragonsHoardChanged);
        saveManager?.forgePointsChangedSignal.RemoveListener(HandleForgePointsChanged);
        saveManager?.gameSequenceChangedSignal.RemoveListener(HandleGameSequenceChanged);
        playerManager?.moonPhaseChangedSignal.RemoveListener(HandleMoonPhaseChanged);
        cardManager?.cardPilesChangedSignal.RemoveListener(HandCardPilesChanged);
        // Also reached through the type, and removed unconditionally because Initialize added it
        // without depending on any manager field.
        RelicManager.DelayedDisplayRequest.RemoveListener(HandleRelicDelayedDisplayRequest);

        // The Unity object bool conversion is used here, so a destroyed manager is skipped as well
        // as a null one.
        if (floatingRewardManager)
        {
            floatingRewardManager.UnregisterReceiver(goldUI);
            floatingRewardManager.UnregisterReceiver(towerHPUI);
            floatingRewardManager.UnregisterReceiver(dragonsHoardUI);
            floatingRewardManager.UnregisterReceiver(deckButton);
            floatingRewardManager.UnregisterReceiver(blessingCollectionUI);
            floatingRewardManager.UnregisterReceiver(sinCollectionUI);
            floatingRewardManager.UnregisterReceiver(mutatorCollectionUI);
            floatingRewardManager.UnregisterReceiver(tfbUnlockCollectionUI);
            floatingRewardManager.UnregisterReceiver(soulEquipUI);
        }
    }
    /// <summary>
    /// The removed card's id is ignored. The blessing container is simply rebuilt from the full
    /// collected relic list.
    /// </summary>
    private void HandleCardRemoved(string obj) 
    {
        if (saveManager != null && blessingCollectionUI)
        {
            blessingCollectionUI.Set(saveManager.GetCollectedRelics());
        }
    }

    /// <summary>
    /// The added card is ignored. The blessing container is rebuilt from the collected relic list,
    /// the same as on removal.
    /// </summary>
    private void HandleCardAdded(CardState obj)
    {
        if (saveManager != null && blessingCollectionUI)
        {
            blessingCollectionUI.Set(saveManager.GetCollectedRelics());
        }
    }

    /// <summary>
    /// Readiness requires the base check plus the relic, save, status effect and preferences
    /// managers. Initialize and its helpers use all four without null checks.
    /// </summary>
    protected override bool CanInitialize()
    {
        return base.CanInitialize() &&
               relicManager != null &&
               saveManager != null &&
               statusEffectManager != null &&
               preferencesManager != null;
    }

    /// <summary>
    /// The unlock relic list must be built before RefreshLocalizedUI, because
    /// RefreshTfbUnlockCollectionUI only reveals a count of relics from the set created there.
    /// </summary>
    protected override void Initialize()
    {
        base.Initialize();
        RefreshState();
        
        InitTfbUnlockCollectionUI();
        RefreshLocalizedUI();
        
        RelicManager.DelayedDisplayRequest.AddListener(HandleRelicDelayedDisplayRequest);
        CoreSignals.LanguageChanged.AddListener(HandleLanguageChanged);

        // One SelectablesCollection is created and shared by all four relic containers and the
        // soul equip bar. GetSelectablesCollection returns the same instance.
        selectablesCollection = new SelectablesCollection(transform);
        selectablesCollection.SetDebugRootTransform(transform);

        blessingCollectionUI.SelectablesCollection  = selectablesCollection;
        sinCollectionUI.SelectablesCollection       = selectablesCollection;
        mutatorCollectionUI.SelectablesCollection   = selectablesCollection;
        tfbUnlockCollectionUI.SelectablesCollection = selectablesCollection;
        
        soulEquipUI.SelectablesCollection = selectablesCollection;
    }

    public override SelectablesCollection GetSelectablesCollection()
    {
        return selectablesCollection;
    }
    
    /// <summary>
    /// Runs after Initialize and on every screen or language change. It re-registers relic
    /// notifications, reloads relics and mutators, and refreshes the challenge, boss target, speed,
    /// class and difficulty displays.
    /// </summary>
    private void RefreshLocalizedUI()
    {
        relicManager.AddRelicNotifications(blessingCollectionUI);
        blessingCollectionUI.Set(saveManager.GetCollectedRelics());
        blessingCollectionUI.SetStatusEffectManager(statusEffectManager);
        
        relicManager.AddRelicNotifications(sinCollectionUI);
        sinCollectionUI.SetStatusEffectManager(statusEffectManager);

        relicManager.AddRelicNotifications(mutatorCollectionUI);
        mutatorCollectionUI.SetMutators(saveManager.GetMutators());
        mutatorCollectionUI.SetStatusEffectManager(statusEffectManager);

        RefreshTfbUnlockCollectionUI();
        
        challengeInfoUI.Refresh(saveManager);

        RefreshBossTargetUIs();

        InnerGameSpeedChange();
        classesUI.Initialize(saveManager);
        // Region runs show the difficulty tier icon and other runs show the covenant icon. Exactly
        // one of the two is active after this branch.
        if (saveManager.IsRegionRun)
        {
            difficultyTierUI.gameObject.SetActive(true);
            covenantUI.gameObject.SetActive(false);
            difficultyTierUI.Refresh(saveManager);
        }
        else
        {
            difficultyTierUI.gameObject.SetActive(false);
            covenantUI.gameObject.SetActive(true);
            covenantUI.Refresh(saveManager);
        }

        RefreshDragonsHoardUI();
        RefreshForgePointsUI();
        RefreshLunaCovenUI();

        if (saveManager != null)
        {
            RefreshSoulEquipUI(saveManager.GetGameSequence());
        }

        // When the save has no pyre character, the pyre sprite, activation VFX and tooltip keep
        // whatever they held before.
        CharacterData pyreCharacter = saveManager.GetActiveSavePyreCharacterData();
        if (pyreCharacter != null)
        {
            towerHPUI.SetPyreSprite(pyreCharacter.GetPyreHeartData().GetHudSprite());
            towerHPUI.SetActivatedVfx(pyreCharacter.GetPyreHeartData().GetVfxActivatedHudPrefab());
            // The tooltip title is the localized character name. The body is the description of
            // the pyre heart's artifact.
            TooltipContent tooltipContent = new TooltipContent(pyreCharacter.GetNameKey().Localize(), pyreCharacter.GetPyreHeartData().GetPyreArtifact().GetDescription());
            towerHPUI.SetAdditionalTooltip(tooltipContent);
        }
    }

    /// <summary>
    /// Pushes current deck, gold, HP, hoard, forge, speed and pyre attack values into the widgets.
    /// It runs when the save manager arrives and whenever SetState activates the gameplay root.
    /// </summary>
    private void RefreshDataFromSave()
    {
        deckButton.Set(saveManager.GetVisibleDeckCount());
        goldUI.Set(saveManager.GetGold());
        towerHPUI.SetHP(saveManager.GetTowerHP(), saveManager.GetMaxTowerHP());
        dragonsHoardUI.SetDragonsHoard(saveManager.GetDragonsHoardAmount(), saveManager.GetDragonsHoardCap(), saveManager);
        forgePointsUI.SetForgePoints(saveManager.GetForgePoints(), saveManager);
        InnerGameSpeedChange();
        HandlePyreAttackChanged(saveManager.GetDisplayedPyreAttack(), saveManager.GetDisplayedPyreNumAttacks());
    }

    /// <summary>
    /// State is refreshed before the localized panels. The train stats panel then gets its own
    /// screen change call last.
    /// </summary>
    private void HandleScreenChanged()
    {
        RefreshState();
        RefreshLocalizedUI();
        trainStatsUI.HandleScreenChanged();
    }

    /// <summary>
    /// Requires both preferences and save managers. It re-hovers the selected speed control through
    /// the tooltip manager before updating the speed display. Combat end and the Ludacris input
    /// also call it.
    /// </summary>
    private void HandleGameSpeedChangedSignal()
    {
        if (preferencesManager == null || saveManager == null)
        {
            return;
        }       

        tooltipManager.RehoverSelectedObject(gameSpeedUI, inputManager);

        InnerGameSpeedChange();
    }

    /// <summary>
    /// Does nothing unless both managers are set. Otherwise it shows the save's active speed
    /// together with the preferred speed mode.
    /// </summary>
    private void InnerGameSpeedChange()
    {
        if (preferencesManager == null || saveManager == null)
        {
            return;
        }

        gameSpeedUI.Set(saveManager.GetActiveGameSpeed(), preferencesManager.GameSpeedMode);
    }

    /// <summary>
    /// For each listed relic the save owns, adds the count of the first status effect from its
    /// first add-on-spawn effect. Example: owning two listed relics with counts 2 and 3 gives
    /// baseline 5 and hasArmorRelic true. Owning none gives 0 and false.
    /// </summary>
    private void RefreshPyreArmorUI()
    {
        int armorFromRelics = 0;
        bool hasArmorRelic = false;
        foreach (var relicData in pyreArmorRelicDatas)
        {
            if (saveManager.GetHasRelic(relicData))
            {
                hasArmorRelic = true;
                armorFromRelics += relicData.GetFirstRelicEffectData<RelicEffectAddStatusEffectOnSpawn>().GetParamStatusEffects()[0].count;
            }
        }

        pyreArmorUI.SetData(new PyreArmorUI.Parameters
        {
            hasArmorRelic = hasArmorRelic,
            isInBattle    = this.saveManager.IsInBattle(),
            baselineArmor = armorFromRelics
        });
    }

    /// <summary>
    /// Endless is checked before region, so a save reporting both takes the endless path. Region
    /// runs hide both distance displays.
    /// </summary>
    void RefreshProgressInfo()
    {
        if (saveManager.IsEndlessRun)
        {
            runDistanceUI.gameObject.SetActive(false);
            endlessRunDistanceUI.gameObject.SetActive(true);
            endlessRunDistanceUI.Refresh(saveManager);
        }
        else if (saveManager.IsRegionRun)
        {
            runDistanceUI.gameObject.SetActive(false);
            endlessRunDistanceUI.gameObject.SetActive(false);
        }
        else
        {
            endlessRunDistanceUI.gameObject.SetActive(false);
            runDistanceUI.gameObject.SetActive(true);
            runDistanceUI.Refresh(saveManager);
        }

        RefreshPyreArmorUI();

        if (saveManager.IsInBattle())
        {
            // The displayed distance becomes a scenario index by subtracting one, so a distance of
            // 3 reads scenario 2. A null scenario hides the battle info.
            int currentBattle = saveManager.GetDisplayDistance();
            ScenarioData currentBattleScenario = saveManager.GetScenarioData(currentBattle - 1);
            if (currentBattleScenario != null)
            {
                battleInfoUI.Show(currentBattleScenario);
            }
            else
            {
                battleInfoUI.Hide();
            }
        }
        else
        {
            battleInfoUI.Hide();
        }
    }

    /// <summary>
    /// Applies the state first so that widgets checking activeInHierarchy, such as train stats, see
    /// the new root visibility before refreshing.
    /// </summary>
    private void RefreshState()
    {
        State newState = GetAppropriateState();
        SetState(newState);
        RefreshProgressInfo();
        
        RefreshTrainStats();
        RefreshDragonsHoardUI();
        RefreshForgePointsUI();
        RefreshLunaCovenUI();
        RefreshPyreAbilityUI();
    }

    /// <summary>
    /// Without a screen manager, or when the screen manager reports NONE, the HUD is Hidden. Any
    /// other state from the screen manager is used as is.
    /// </summary>
    private State GetAppropriateState()
    {
        if (screenManager == null)
            return State.Hidden;

        State newStateFromScreen = screenManager.GetHudState();
        if (newStateFromScreen != State.NONE)
        {
            return newStateFromScreen;
        }

        return State.Hidden;
    }

    /// <summary>
    /// Returns early when the state is unchanged, so repeated calls do not reload data, reset alpha
    /// or cancel navigation.
    /// </summary>
    private void SetState(State newState)
    {
        if (state == newState)
            return;

        state = newState;

        gameplayHudRoot.SetActive(state == State.Normal);

        // Save data is reloaded only when entering Normal, since the stat widgets live under the
        // gameplay root.
        if (gameplayHudRoot.activeSelf)
        {
            RefreshDataFromSave();
        }

        RefreshSettingsButton();

        // Uses the state's name as the dimension key, for example "Minimal". When that lookup
        // returns false, the alternative dimensions with false are applied instead.
        if (notificationRepositioner && !notificationRepositioner.ApplyDimensions(state.ToString(), 0, Ease.Unset, 0))
        {
            notificationRepositioner.ApplyAlternativeDimensions(false, 0, Ease.Unset, 0);
        }

        // Restores full opacity and interaction on each real state change, including the Hidden
        // change that ends the outro fade.
        hudCanvasGroup.alpha         = 1.0f;
        hudCanvasGroup.interactable  = true;

        // Every state change leaves HUD navigation mode.
        ToggleHudNavigation(false);
    }

    /// <summary>
    /// With mouse or keyboard, the button shows in any state but Hidden. With a gamepad, it shows
    /// only while the gameplay root is active. Example: Minimal shows it for a mouse and hides it
    /// for a gamepad.
    /// </summary>
    private void RefreshSettingsButton()
    {
        bool active = state != State.Hidden;

        if (inputManager.currentInputDeviceMode == InputDeviceType.Gamepad)
        {
            active = gameplayHudRoot.activeSelf;
        }
        
        settingsButton.gameObject.SetActive(active);
    }
    
    /// <summary>
    /// Adapter so the card-draw signal can reuse the parameterless refresh. The data is ignored.
    /// </summary>
    private void RefreshTrainStats(BattleResourceIncreaseDisplay.Data data)
    {
        RefreshTrainStats();
    }
    
    /// <summary>
    /// Train stats update only while that panel is active in the hierarchy and both managers exist.
    /// Each stat pairs the balance baseline with the current value.
    /// </summary>
    private void RefreshTrainStats()
    {
        if (trainStatsUI != null && trainStatsUI.gameObject.activeInHierarchy && saveManager != null && relicManager != null)
        {
            trainStatsUI.SetCardsPerTurn(saveManager.GetBalanceData().GetStartOfTurnCards(), saveManager.GetStartOfTurnCards());

            // Conserving energy makes the turn baseline 0. Example: balance 3 with modification +1
            // shows 3 and 4 normally, and 0 and 1 when conserving.
            int startOfTurnEnergy = relicManager.ShouldConserveEnergyStartOfTurn() ? 0 : saveManager.GetBalanceData().GetStartOfTurnEnergy();
            int startOfDeploymentEnergy = saveManager.GetBalanceData().GetStartOfDeploymentPhaseEnergy();

            int startOfTurnEnergyModification = relicManager.GetEnergyPerTurnModification();
            int startOfDeploymentEnergyModification = relicManager.GetEnergyPerDeploymentPhaseModification();

            trainStatsUI.SetEnergyPerTurn(startOfTurnEnergy, startOfTurnEnergy + startOfTurnEnergyModification);
            trainStatsUI.SetDeploymentPhaseEnergyPerTurn(startOfDeploymentEnergy, startOfDeploymentEnergy + startOfDeploymentEnergyModification);

            trainStatsUI.SetCapacityPerFloor(saveManager.GetBalanceData().GetCharacterCapacityPerFloor(), saveManager.GetCharacterCapacityPerFloor());
        }

        if (towerHPUI != null && towerHPUI.gameObject.activeInHierarchy)
        {
            // The tower shows as fragile when the pyre has at least one "fragile" status stack.
            bool isTowerFragile = relicManager.GetPyreStatusEffectCount("fragile") > 0;
            towerHPUI.SetFragile(isTowerFragile);
        }
    }

    /// <summary>
    /// Visibility is decided by the widget's own ShouldShowUI. When shown, the amount, cap and
    /// redeem availability are all refreshed together.
    /// </summary>
    private void RefreshDragonsHoardUI()
    {
        if (dragonsHoardUI.ShouldShowUI(saveManager, playerManager, screenManager))
        {
            dragonsHoardUI.gameObject.SetActive(true);
            dragonsHoardUI.SetDragonsHoard(saveManager.GetDragonsHoardAmount(), saveManager.GetDragonsHoardCap(), saveManager);
            dragonsHoardUI.RefreshAvailableToRedeem(saveManager, playerManager, screenManager);
        }
        else
        {
            dragonsHoardUI.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Like the hoard, visibility comes from ShouldShowUI. The forging toggle mirrors the save's
    /// toggle flag.
    /// </summary>
    private void RefreshForgePointsUI()
    {
        if (forgePointsUI.ShouldShowUI(saveManager, playerManager, screenManager))
        {
            forgePointsUI.gameObject.SetActive(true);
            forgePointsUI.SetForgePoints(saveManager.GetForgePoints(), saveManager);
            forgePointsUI.SetStateForgingActive(saveManager.IsForgeToggleActive());
        }
        else
        {
            forgePointsUI.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Hidden while the map is open, even if the widget would otherwise show.
    /// </summary>
    private void RefreshLunaCovenUI()
    {
        if (!screenManager.IsMapOpen() && lunaCovenUI.ShouldShowUI(saveManager, playerManager))
        {
            lunaCovenUI.gameObject.SetActive(true);
            lunaCovenUI.Refresh(saveManager, playerManager, cardManager);
        }
        else
        {
            lunaCovenUI.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Non-region runs hide the soul bar and stop. Otherwise the bar is shown, and the equip check
    /// for the given sequence decides whether the item layout or the dropdown is shown.
    /// </summary>
    private void RefreshSoulEquipUI(SaveData.GameSequence gameSequence)
    {
        bool isValidSaveManager = saveManager != null;
        if (isValidSaveManager && saveManager.GetRunType() != RunType.RegionRun)
        {
            SetActiveSoulEquipUI(false);
            return;
        }

        SetActiveSoulEquipUI(true);
        bool shouldShowDropdownArrow = soulEquipUI.ShouldShowEquipUI(gameSequence, screenManager);
        RefreshSoulEquipUI(shouldShowDropdownArrow);
    }
    
    private void SetActiveSoulEquipUI(bool visible)
    {
        soulEquipUI.gameObject.SetActive(visible);
    }

    /// <summary>
    /// When the flag is true, the item layout shows and the dropdown hides. When false, the
    /// reverse. Souls are always reloaded from the save first.
    /// </summary>
    private void RefreshSoulEquipUI(bool asSoulEquipUI)
    {
        soulEquipUI.SetSoulEquipUI(saveManager.GetSelectedSouls(), saveManager);

        IReadOnlyList<SoulHudItemUI> soulHudItems = soulEquipUI.GetSoulHudItems();

        // When there are no items, the layout and dropdown are left as they were.
        if (soulHudItems.IsNullOrEmpty())
        {
            return;
        }

        soulEquipUI.GetSoulHudItemsLayout().gameObject.SetActive(asSoulEquipUI);
        soulEquipUI.GetDropdownButton().gameObject.SetActive(!asSoulEquipUI);

        foreach (SoulHudItemUI item in soulHudItems)
        {
            SoulState soulState = item.GetSoulState();

            bool canEquipSoul = SoulHelper.CanPlayerAttachSoulEffect(soulState, saveManager);
            bool isSoulAttached = SoulHelper.GetIsSoulEffectAttached(soulState, saveManager, out _);
            bool isValidCardSoul = soulState.GetSoulType() == SoulData.SoulType.Unit || soulState.GetSoulType() == SoulData.SoulType.Spell;

            // Only Unit and Spell souls in equip mode can show the equip prompt, and only when
            // they are attachable and not yet attached. Pressing is disabled whenever the soul
            // cannot be attached. Every other case shows no prompt and disables pressing.
            if (asSoulEquipUI)
            {
                if (isValidCardSoul)
                {
                    item.ShowPromptToEquipSoul(!isSoulAttached && canEquipSoul);
                    item.GetSoulItemButton().SetDisablePressed(!canEquipSoul);
                }
                else
                {
                    item.ShowPromptToEquipSoul(false);
                    item.GetSoulItemButton().SetDisablePressed(true);
                }
            }
            else
            {
                item.ShowPromptToEquipSoul(false);
                item.GetSoulItemButton().SetDisablePressed(true);
            }
        }
    }

    /// <summary>
    /// Both slot sets are cleared first, so slots beyond the number of bosses found stay empty. A
    /// run length of 0 leaves them cleared and does not touch the minimap button or the resizer.
    /// </summary>
    private void RefreshBossTargetUIs()
    {
        foreach (BossTargetUI bossTargetUi in bossTargetUis)
        {
            bossTargetUi.Clear();
        }

        foreach (BossTargetUI bossTargetUi in soulSaviorBossTargetUis)
        {
            bossTargetUi.Clear();
        }

        int runLength = saveManager.GetRunLengthWithoutTrueFinalBoss();
        if (runLength > 0)
        {
            int uiSetNum = 0; // The scenario list returns all scenarios, and we want to use empty scenarios if we have fewer than 3 target bosses
            if (saveManager.IsRegionRun)
            {
                // Scans scenarios in order and fills slots with boss scenarios until the slots run
                // out. Example: with bosses at indices 2, 5 and 9 and three slots, all three are
                // filled. With two slots, the scan stops after index 5.
                for (int i = 0; i < runLength && uiSetNum < soulSaviorBossTargetUis.Count; i++)
                {
                    ScenarioData scenario = saveManager.GetScenarioData(i);
                    if (scenario != null && scenario.GetDifficulty() == ScenarioDifficulty.Boss)
                    {
                        soulSaviorBossTargetUis[uiSetNum].Set(scenario, saveManager.IsTitanTrialEnabled());
                        uiSetNum++;
                    }
                }
                minimapButtonRoot.SetActive(false);
                runInfoBgResizer.ApplyAlternativeDimensions(true, 0, Ease.Unset, 0);
            }
            else
            {
                for (int i = 0; i < runLength && uiSetNum < bossTargetUis.Count; i++)
                {
                    ScenarioData scenario = saveManager.GetScenarioData(i);
                    if (scenario != null && scenario.GetDifficulty() == ScenarioDifficulty.Boss)
                    {
                        bossTargetUis[uiSetNum].Set(scenario, saveManager.IsTitanTrialEnabled());
                        uiSetNum++;
                    }
                }
                minimapButtonRoot.SetActive(true);
                runInfoBgResizer.ApplyAlternativeDimensions(false, 0, Ease.Unset, 0);
            }
        }
    }

    /// <summary>
    /// Creates a relic state for each unlock entry whose reward has an unlock relic and skips the
    /// rest. A warning is logged when the count is not three, except in demo builds. All relics
    /// start hidden.
    /// </summary>
    private void InitTfbUnlockCollectionUI()
    {
        List<RelicState> relics = new List<RelicState>();
        foreach (BalanceData.TrueFinalBossUnlockInfo info in saveManager.GetBalanceData().GetTrueFinalBossUnlockInfos())
        {
            if (info.Reward != null && info.Reward.GetTfbUnlockRelicData() != null)
            {
                relics.Add(new RelicState(info.Reward.GetTfbUnlockRelicData()));
            }
        }
        
        Log.AssertWarning(relics.Count == 3 || CoreUtil.IsDemoBuild(), LogGroups.UI, $"We expect 3 TFB unlock relics, but found [DDI] {relics.Count}");
        
        tfbUnlockCollectionUI.Set(relics);
        tfbUnlockCollectionUI.SetStatusEffectManager(statusEffectManager);
        tfbUnlockCollectionUI.HideRelics();
    }

    /// <summary>
    /// Visible only when the true final boss is unlocked, the run type allows it, and at least one
    /// Titan Trial is won. One relic is withheld while the game screen's victory UI holds a Titan
    /// Trial reward. Example: 2 wins with that reward pending shows 1.
    /// </summary>
    private void RefreshTfbUnlockCollectionUI()
    {
        int numAvailableRelics = saveManager.GetNumTitanTrialsWon();
        tfbUnlockCollectionUI.gameObject.SetActive(saveManager.IsTrueFinalBossUnlocked() && RunTypeUtil.AllowTrueFinalBoss(saveManager.GetRunType()) && numAvailableRelics > 0);
        if (tfbUnlockCollectionUI.gameObject.activeSelf)
        {
            if (screenManager != null && screenManager.GetScreenActive(ScreenName.Game) && screenManager.GetScreen(ScreenName.Game) is GameScreen gameScreen
                                      && gameScreen.GetVictoryUI().HasReward<TitanTrialRewardData>())
            {
                numAvailableRelics--;
            }
            tfbUnlockCollectionUI.ShowRelics(numAvailableRelics);
        }
    }

    /// <summary>
    /// Called once for each provider. Each manager that MapProvider reports as matched gets its
    /// signals wired and its dependent widgets fed.
    /// </summary>
    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);

        if (DepInjector.MapProvider(newProvider, ref saveManager))
        {
            saveManager.AddDeckNotifications(deckButton);
            saveManager.goldChangedSignal.AddListener(goldUI.HandleGoldChanged);
            saveManager.pyreHPChangedSignal.AddListener(HandleHPChanged);
            saveManager.pyreActivatedSignal.AddListener(HandlePyreActivated);
            saveManager.gameSpeedChangedSignal.AddListener(HandleGameSpeedChangedSignal);
            saveManager.pyreAttackChangedSignal.AddListener(HandlePyreAttackChanged);
            saveManager.dragonsHoardChangedSignal.AddListener(HandleDragonsHoardChanged);
            saveManager.forgePointsChangedSignal.AddListener(HandleForgePointsChanged);
            saveManager.gameSequenceChangedSignal.AddListener(HandleGameSequenceChanged);
            blessingCollectionUI.SetSaveManager(saveManager);
            saveManager.cardAddedSignal.AddListener(HandleCardAdded);
            saveManager.cardRemovedSignal.AddListener(HandleCardRemoved);
            // Fills the stat widgets as soon as the save manager arrives, without waiting for a
            // state change.
            RefreshDataFromSave();
        }

        if (DepInjector.MapProvider(newProvider, ref screenManager))
        {
            screenManager.screenChangedSignal.AddListener(HandleScreenChanged);
        }

        if (DepInjector.MapProvider(newProvider, ref combatManager))
        {
            combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);
            combatManager.combatFinishedSignal.AddListener(HandleCombatFinishedSignal);
            combatManager.pyreArmorChangedSignal.AddListener(HandlePyreArmorChanged);
            combatManager.turnCountSignal.AddListener(HandleCombatTurnSignal);
            combatManager.pyreAbilityChangedSignal.AddListener(RefreshPyreAbilityUI);
            combatManager.cardDrawNextTurnChangedSignal.AddListener(RefreshTrainStats);
            
            blessingCollectionUI.SetCombatManager(combatManager);
        }

        if (DepInjector.MapProvider(newProvider, ref relicManager))
        {
            relicManager.AddRelicNotifications(this);
            RelicManager.RelicAdded.AddListener(HandleRelicAdded);
        }

        if (DepInjector.MapProvider(newProvider, ref heroManager))
        {
            sinCollectionUI.Set(heroManager.GetHeroBlessings());
        }

        DepInjector.MapProvider(newProvider, ref statusEffectManager);

        if (DepInjector.MapProvider(newProvider, ref cardStatistics))
        {
            blessingCollectionUI.SetCardStatistics(cardStatistics);
            sinCollectionUI.SetCardStatistics(cardStatistics);
        }

        if (DepInjector.MapProvider(newProvider, ref floatingRewardManager))
        {
            floatingRewardManager.RegisterReceiver(goldUI);
            floatingRewardManager.RegisterReceiver(towerHPUI);
            floatingRewardManager.RegisterReceiver(dragonsHoardUI);
            floatingRewardManager.RegisterReceiver(deckButton);
            floatingRewardManager.RegisterReceiver(blessingCollectionUI);
            floatingRewardManager.RegisterReceiver(sinCollectionUI);
            floatingRewardManager.RegisterReceiver(mutatorCollectionUI);
            floatingRewardManager.RegisterReceiver(tfbUnlockCollectionUI);
            floatingRewardManager.RegisterReceiver(soulEquipUI);
        }

        DepInjector.MapProvider(newProvider, ref preferencesManager);
        DepInjector.MapProvider(newProvider, ref gameStateManager);
        DepInjector.MapProvider(newProvider, ref graphicsManager);
        DepInjector.MapProvider(newProvider, ref gameVFXManager);
        DepInjector.MapProvider(newProvider, ref roomManager);

        if (DepInjector.MapProvider(newProvider, ref playerManager))
        {
            playerManager.moonPhaseChangedSignal.AddListener(HandleMoonPhaseChanged);
        }
        
        if (DepInjector.MapProvider(newProvider, ref cardManager))
        {
            cardManager.cardPilesChangedSignal.AddListener(HandCardPilesChanged);
        }

        // Runs whenever both managers are set after a provider arrives. The direct call creates
        // the card trail texture for the current screen settings.
        if (graphicsManager != null && gameVFXManager != null)
        {
            graphicsManager.screenSettingsChangedSignal.AddListener(HandleResolutionChanged);
            HandleResolutionChanged(graphicsManager.CurrentScreenSettings);
        }
    }

    /// <summary>
    /// Passes every manager field to UnmapProvider with the removed provider. Listeners are not
    /// removed here.
    /// </summary>
    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);

        DepInjector.UnmapProvider(removeProvider, ref saveManager);
        DepInjector.UnmapProvider(removeProvider, ref screenManager);
        DepInjector.UnmapProvider(removeProvider, ref combatManager);
        DepInjector.UnmapProvider(removeProvider, ref relicManager);
        DepInjector.UnmapProvider(removeProvider, ref heroManager);
        DepInjector.UnmapProvider(removeProvider, ref statusEffectManager);
        DepInjector.UnmapProvider(removeProvider, ref cardStatistics);
        DepInjector.UnmapProvider(removeProvider, ref floatingRewardManager);
        DepInjector.UnmapProvider(removeProvider, ref preferencesManager);
        DepInjector.UnmapProvider(removeProvider, ref gameStateManager);
        DepInjector.UnmapProvider(removeProvider, ref graphicsManager);
        DepInjector.UnmapProvider(removeProvider, ref gameVFXManager);
        DepInjector.UnmapProvider(removeProvider, ref playerManager);
        DepInjector.UnmapProvider(removeProvider, ref cardManager);
        DepInjector.UnmapProvider(removeProvider, ref roomManager);
    }

    /// <summary>
    /// The shown wave is the current wave plus its modifier, so wave 2 with modifier 1 shows 3.
    /// OrNull skips a missing or destroyed counter.
    /// </summary>
    private void HandleCombatTurnSignal(int currentWave, int currentWaveModifier, int totalWaves, bool showCurrentWaveOnly)
    {
        var displayedWave = currentWave + currentWaveModifier;

        battleTurnCounter.OrNull()?.Set(displayedWave, totalWaves, showCurrentWaveOnly);
    }

    /// <summary>
    /// Tooltips are cleared at the start of the hero turn. The pyre ability display refreshes when
    /// combat begins and ends.
    /// </summary>
    private void HandleCombatPhaseSignal(CombatManager.Phase phase)
    {
        if (phase == CombatManager.Phase.HeroTurn)
        {
            tooltipManager.ClearTooltips();
        }

        if (phase == CombatManager.Phase.PreCombat || phase == CombatManager.Phase.EndOfCombat)
        {
            RefreshPyreAbilityUI();
        }
    }

    /// <summary>
    /// Ludacris timing is switched off when combat finishes, then the speed display is refreshed
    /// through the same path as a speed change.
    /// </summary>
    private void HandleCombatFinishedSignal()
    {
        saveManager.SetActiveTimingLudacrisMode(false);
        HandleGameSpeedChangedSignal();
    }

    private void HandleLanguageChanged()
    {
        RefreshLocalizedUI();
    }

    /// <summary>
    /// An enemy relic request hides the sin relics and a mutator request hides the mutators. Any
    /// other reward type is ignored.
    /// </summary>
    private void HandleRelicDelayedDisplayRequest(RewardType rewardType)
    {
        switch (rewardType)
        {
            case RewardType.EnemyRelic:
                sinCollectionUI.HideRelics();
                break;
            case RewardType.Mutator:
                mutatorCollectionUI.HideRelics();
                break;
            default:
                break;
        }
    }

    public override ScreenName GetScreenName() => ScreenName.Hud;

    public override State GetHudState() => State.NONE;

    /// <summary>
    /// While navigation mode is on, the HUD reports that it blocks interactions.
    /// </summary>
    public override bool DoesBlockInteractions() => navigationEnabled;

    public override bool AllowUINavigation() => base.AllowUINavigation() && navigationEnabled;

    public override bool HandleBaseScreenChange() => true;

    /// <summary>
    /// Uses the blessing container's default selectable, or the class icons when that is null.
    /// </summary>
    public override IGameUIComponent GetDefaultGameUISelectable() => blessingCollectionUI.GetDefaultGameUISelectable() ?? classesUI.SelectableUI;

    public override ScreenManager.ScreenPriority GetScreenPriority()
    {
        return ScreenManager.ScreenPriority.Hud;
    }

    /// <summary>
    /// Input is offered to the blessing container, the train stats, the deck button, then the
    /// remaining buttons in order. The first handler that accepts it wins, and soul items and
    /// mapped controls come after those.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (blessingCollectionUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID, navigationEnabled))
        {
            return true;
        }
        
        if (trainStatsUI.ApplyScreenInput(triggeredUI, triggeredMappingID))
        {
            return true;
        }

        deckButtonComponent = deckButtonComponent ?? deckButton.GetComponent<GameUISelectableButton>();
        if (deckButtonComponent.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            soundManager.PlaySfx("UI_Click");

            screenManager.SetScreenActive(ScreenName.Deck, true, (screen) =>
            {
                (screen as DeckScreen).Setup(new DeckScreen.Params { mode = DeckScreen.Mode.Deck });
            });

            return true;
        }
        
        // During an FTUE sequence, a minimap trigger is not consumed. The input then continues to
        // the soul items and the control switch.
        if (minimapButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            if (!GameStateManager.IsFtueSequenceActive)
            {
                screenManager.ShowScreen(ScreenName.Minimap, null);
                return true;
            }
        }
        else if (settingsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            screenManager.TryHandleSettingsInput(InputManager.Controls.Settings);
            return true;
        }
        else if (gameSpeedUI.gameUISelectable is GameUISelectableButton && ((GameUISelectableButton)gameSpeedUI.gameUISelectable).TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            saveManager.ToggleGameSpeed();
            return true;
        }
        else if (dragonsHoardButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) || dragonsHoardShortcutButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            screenManager.ShowScreen(ScreenName.DragonsHoard);
            dragonsHoardUI.SetHovered(false, saveManager, playerManager, screenManager);
            ToggleHudNavigation(false);
            return true;
        }
        else if (forgePointsUI.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            saveManager.ToggleForgeActive();
            forgePointsUI.SetStateForgingActive(saveManager.IsForgeToggleActive());
            soundManager.PlaySfx(saveManager.IsForgeToggleActive() ? "UI_ForgePoints_ToggleOn" : "UI_ForgePoints_ToggleOff");
            return true;
        }
        else if (towerHPUI.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            ActivatePyreAbility();
            return true;
        }
        else if (soulEquipUI.GetDropdownButton().TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            ToggleSoulEquipUIDropdown();
            return true;
        }
        
        // Attaching requires both an attachable soul and a visible equip UI. An already attached
        // soul that can change instead opens the deck screen. Only the attach path plays the click
        // sound, and every other path plays the invalid sound.
        foreach (SoulHudItemUI soulHudItem in soulEquipUI.GetSoulHudItems())
        {
            if (soulHudItem.GetSoulItemButton().TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                bool canPlayerAttachSoulEffect = SoulHelper.CanPlayerAttachSoulEffect(soulHudItem.GetSoulState(), saveManager) && soulEquipUI.ShouldShowEquipUI(saveManager.GetGameSequence(), screenManager);
                bool isSoulAttachedCanChange = SoulHelper.GetIsSoulEffectAttached(soulHudItem.GetSoulState(), saveManager, out _) && SoulHelper.CanPlayerAttachSoulEffect(soulHudItem.GetSoulState(), saveManager);
                if (canPlayerAttachSoulEffect)
                {
                    SoulHelper.AttachSoulEffect(soulHudItem.GetSoulState(), true, relicManager, saveManager);
                }
                else if (isSoulAttachedCanChange)
                {
                    screenManager.SetScreenActive(ScreenName.Deck, true, (screen) =>
                    {
                        (screen as DeckScreen).Setup(new DeckScreen.Params { mode = DeckScreen.Mode.Deck });
                    });
                }
                
                if (canPlayerAttachSoulEffect)
                {
                    soundManager.PlaySfx("UI_Click");
                }
                else
                {
                    soundManager.PlaySfx("UI_PlayInvalidCard");
                }
                
                return true;
            }
        }

        switch (triggeredMappingID)
        {
            // Works only in the Normal state with navigation-based input. The sound is picked
            // before toggling, so entering plays the light click and leaving plays the cancel
            // sound.
            case InputManager.Controls.AccessHud:
                if (state == State.Normal && inputManager.currentInputModeUsesNavigation)
                {
                    soundManager.PlaySfx(!navigationEnabled ? "UI_ClickLight" : "UI_CancelLight");
                    ToggleHudNavigation(!navigationEnabled);
                    if (soulEquipUI.gameObject.activeSelf)
                    {
                        bool shouldShowEquipUI = soulEquipUI.ShouldShowEquipUI(saveManager.GetGameSequence(), screenManager);
                        RefreshSoulEquipUI(shouldShowEquipUI);
                    
                        int soulHudItemsCount = soulEquipUI.GetSoulHudItems().Count;
                        LayoutGroup soulHudItemsLayout = soulEquipUI.GetSoulHudItemsLayout();
                        // Entering navigation forces the soul list open when items exist. Leaving
                        // closes it unless the equip UI should stay shown.
                        if (navigationEnabled)
                        {
                            if (!soulHudItemsLayout.gameObject.activeSelf && soulHudItemsCount > 0)
                            {
                                soulHudItemsLayout.gameObject.SetActive(true);
                            }
                        }
                        else if (soulHudItemsLayout.gameObject.activeSelf && !shouldShowEquipUI)
                        {
                            soulHudItemsLayout.gameObject.SetActive(false);
                        }
                    }
                    return true;
                }
                break;
            // Close is consumed only while navigation is on, and turns it off.
            case InputManager.Controls.Close:
                if (navigationEnabled)
                {
                    ToggleHudNavigation(false);
                    return true;
                }
                break;
            case InputManager.Controls.PointerEnter:
                if (triggeredUI != null)
                {
                    RelicIconUI relicIcon = triggeredUI.GetUISubComponent<RelicIconUI>();
                    if (relicIcon != null)
                    {
                        // The containers are tried in order, and the first that accepts the icon
                        // stops the chain.
                        if (blessingCollectionUI.SetSelectedRelic(relicIcon)
                            || sinCollectionUI.SetSelectedRelic(relicIcon)
                            || mutatorCollectionUI.SetSelectedRelic(relicIcon)
                            || tfbUnlockCollectionUI.SetSelectedRelic(relicIcon))
                        {
                            return true;
                        }
                    }

                    // This local and the hoard local below shadow the fields of the same names, so
                    // these lines act on the hovered component.
                    TowerHPUI towerHPUI = triggeredUI.GetUISubComponent<TowerHPUI>();
                    if (towerHPUI != null)
                    {
                        towerHPUI.SetHovered(true);
                        return true;
                    }

                    DragonsHoardUI dragonsHoardUI = triggeredUI.GetUISubComponent<DragonsHoardUI>();
                    // The hoard widget is not highlighted while the hoard screen is on top.
                    if (dragonsHoardUI != null && screenManager.GetTopScreen() != ScreenName.DragonsHoard)
                    {
                        SoundManager.PlaySfxSignal.Dispatch("UI_HighlightVeryLight");
                        dragonsHoardUI.SetHovered(true, saveManager, playerManager, screenManager);
                        return true;
                    }
                }
                break;
            case InputManager.Controls.PointerExit:
                // Any pointer exit clears relic selection in every container and the tower and
                // hoard hovers, whichever element was left.
                if (triggeredUI != null)
                {
                    blessingCollectionUI.SetSelectedRelic(null);
                    sinCollectionUI.SetSelectedRelic(null);
                    mutatorCollectionUI.SetSelectedRelic(null);
                    tfbUnlockCollectionUI.SetSelectedRelic(null);

                    towerHPUI.SetHovered(false);

                    dragonsHoardUI.SetHovered(false, saveManager, playerManager, screenManager);
                }
                break;
            case InputManager.Controls.LudacrisMode:
                // Only in battle. Pressing turns Ludacris timing on and any other gesture turns it
                // off, then the speed display refreshes.
                if (this.saveManager.GetGameSequence() == SaveData.GameSequence.InBattle)
                {
                    this.saveManager.SetActiveTimingLudacrisMode(mapping.gestureID == InputGesture.Pressed);
                    HandleGameSpeedChangedSignal();
                    return true;
                }
                break;
            case InputManager.Controls.Minimap:
                // Jumps controller focus to the soul bar. An empty bar returns false so the input
                // goes unhandled.
                if (soulEquipUI.gameObject.activeSelf && state == State.Normal && inputManager.currentInputModeUsesNavigation)
                {
                    IReadOnlyList<SoulHudItemUI> soulItems = soulEquipUI.GetSoulHudItems();

                    if (soulItems.IsNullOrEmpty())
                    {
                        return false;
                    }
                    
                    int soulItemsCount = soulItems.Count;
                    LayoutGroup soulItemsLayout = soulEquipUI.GetSoulHudItemsLayout();
                    // When navigation is already on, focus moves to the first soul if it is
                    // elsewhere. If focus is already on a soul, navigation ends and the bar
                    // returns to its equip state.
                    if (navigationEnabled)
                    {
                        IGameUIComponent selectedUIComponent = InputManager.Inst.GetSelectedGameUIComponent();
                        List<GameUISelectableButton> soulItemButtons = new List<GameUISelectableButton>();
                        
                        foreach (SoulHudItemUI soulItem in soulItems)
                        {
                            soulItemButtons.Add(soulItem.GetSoulItemButton());
                        }
                        
                        if (!soulItemButtons.Contains(selectedUIComponent))
                        {
                            if (!soulItemsLayout.gameObject.activeSelf)
                            {
                                soulItemsLayout.gameObject.SetActive(true);
                            }

                            soundManager.PlaySfx("UI_ClickLight");
                            InputManager.Inst.SelectGameUIComponent(soulItems[0].GetSoulItemButton());
                        }
                        else
                        {
                            soundManager.PlaySfx("UI_CancelLight");
                            ToggleHudNavigation(false);
                            
                            bool shouldShowEquipUI = soulEquipUI.ShouldShowEquipUI(saveManager.GetGameSequence(), screenManager);
                            RefreshSoulEquipUI(shouldShowEquipUI);
                        }

                        return true;
                    }
                    
                    // When navigation is off, it is turned on and the first soul is selected, with
                    // the list opened if needed.
                    soundManager.PlaySfx(!navigationEnabled ? "UI_ClickLight" : "UI_CancelLight");
                    ToggleHudNavigation(!navigationEnabled);

                    if (soulItemsCount > 0)
                    {
                        if (!soulItemsLayout.gameObject.activeSelf)
                        {
                            soulItemsLayout.gameObject.SetActive(true);
                        }
                    
                        InputManager.Inst.SelectGameUIComponent(soulItems[0].GetSoulItemButton());
                    }
                    
                    return true;
                }
                break;
        }

        return false;
    }

    /// <summary>
    /// Temporarily enable all HUD selectables.
    /// </summary>
    private void ToggleHudNavigation(bool enabled)
    {
        // The game screen is looked up first because enabling saves its selection, and disabling
        // restores it.
        GameScreen gameScreen = screenManager.GetScreen(ScreenName.Game) as GameScreen;

        navigationEnabled = enabled;
        // Clears the base screen's remembered selection on each toggle, in either direction.
        PreviouslySelectedUI = null;
        toggleWhenFocused.ForEach(x => x.SetActive(enabled));

        // The game screen's selection is saved only when enabling and that screen exists.
        if (gameScreen != null && navigationEnabled)
        {
            gameScreenPreviouslyCachedComponent = InputManager.Inst.GetSelectedGameUIComponent();
        }

        screenManager.UpdateInteractable(false);
        
        if (gameScreen != null)
        {
            // Entering navigation drops the hand selection and exits character view on the game
            // screen.
            if (enabled)
            {
                gameScreen.DropHandUISelect();
                gameScreen.ExitViewCharactersMode();
            }

            // On disabling, the saved selection is reselected only if it can still be selected.
            // The cache is then cleared either way.
            if (gameScreenPreviouslyCachedComponent != null && !navigationEnabled)
            {
                if (gameScreenPreviouslyCachedComponent.CanBeSelected())
                {
                    InputManager.Inst.SelectGameUIComponent(gameScreenPreviouslyCachedComponent);
                }

                gameScreenPreviouslyCachedComponent = null;
            }
        }
    }

    /// <summary>
    /// Flips the soul list's visibility, but only while the dropdown button is showing.
    /// </summary>
    private void ToggleSoulEquipUIDropdown()
    {
        Button dropdownButton = soulEquipUI.GetDropdownButton();
        if (dropdownButton.gameObject.activeSelf)
        {
            LayoutGroup soulItemsLayout = soulEquipUI.GetSoulHudItemsLayout();
            bool shouldView = soulItemsLayout.gameObject.activeSelf;
            soulItemsLayout.gameObject.SetActive(!shouldView);
        }
    }

    private void HandleHPChanged(SaveManager.PyreHPChangedSignalData data)
    {
        towerHPUI.HandleHPChanged(data);
    }

    private void HandlePyreActivated()
    {
        towerHPUI.HandlePyreActivated();
    }

    private void HandlePyreAttackChanged(int value, int numAttacks)
    {
        pyreAttackUI.ChangeCount(value, numAttacks);
    }

    private void HandlePyreArmorChanged(int value)
    {
        pyreArmorUI.ChangeCount(value);
    }

    /// <summary>
    /// Only relics added to the Monsters team refresh the armor display. Other teams are ignored.
    /// </summary>
    private void HandleRelicAdded(IReadOnlyList<RelicState> allRelics, RelicState newRelic, Team.Type team, bool updateTrackedValuesForUnlocks)
    {
        if (team != Team.Type.Monsters)
        {
            return;
        }
        RefreshPyreArmorUI();
    }

    /// <summary>
    /// An unchanged size keeps the existing texture. Otherwise the old one is released and a new
    /// one of the new size with no depth buffer is created. Example: going from 1920x1080 to
    /// 2560x1440 recreates it.
    /// </summary>
    private void HandleResolutionChanged(GraphicsSettingsManager.ScreenSettings screenSettings)
    {
        int width  = screenSettings.resolution.width;
        int height = screenSettings.resolution.height;

        if (cardTrailRenderTexture != null)
        {
            if (cardTrailRenderTexture.width == width && cardTrailRenderTexture.height == height)
            {
                return;
            }

            cardTrailRenderTexture.Release();
        }

        cardTrailRenderTexture = new RenderTexture(width, height, 0);
        cardTrailRenderTexture.Create();
        // The new texture goes both to the card trail manager and to the displayed image, which
        // becomes visible from here on.
        gameVFXManager.CardTrailManager.SetRenderTexture(cardTrailRenderTexture);
        renderTextureImage.texture = cardTrailRenderTexture;
        renderTextureImage.enabled = true;
    }

    /// <summary>
    /// After the widget animates the change, redeem availability is recomputed from the new amount.
    /// </summary>
    private void HandleDragonsHoardChanged(SaveManager.DragonsHoardChangedSignalData data)
    {
        dragonsHoardUI.HandleDragonsHoardChanged(data);
        dragonsHoardUI.RefreshAvailableToRedeem(saveManager, playerManager, screenManager);
    }

    private void HandleForgePointsChanged(int newValue, int prevValue)
    {
        forgePointsUI.HandleForgedPointsChanged(newValue, prevValue);
    }

    /// <summary>
    /// The phase value is ignored, and the coven widget re-reads all its state from the managers.
    /// </summary>
    private void HandleMoonPhaseChanged(PlayerManager.MoonPhase phase)
    {
        this.lunaCovenUI.Refresh(this.saveManager, this.playerManager, this.cardManager);
    }

    /// <summary>
    /// Card pile changes refresh the coven widget the same way as moon phase changes.
    /// </summary>
    private void HandCardPilesChanged(CardManager.CardPileInformation cardPileInformation)
    {
        lunaCovenUI.Refresh(saveManager, playerManager, cardManager);
    }

    private void HandleGameSequenceChanged(SaveData.GameSequence gameSequence)
    {
        RefreshSoulEquipUI(gameSequence);
    }
    
    /// <summary>
    /// Settings visibility depends on the device, and any navigation mode is left on a device
    /// switch.
    /// </summary>
    public override void OnInputModeChanged(InputDeviceType newDeviceID, InputDeviceType previousDeviceID)
    {
        base.OnInputModeChanged(newDeviceID, previousDeviceID);
        RefreshSettingsButton();
        ToggleHudNavigation(false);
    }

    /// <summary>
    /// A new relic can change cards, energy or capacity per turn, so the train stats refresh.
    /// </summary>
    public void RelicAddedNotification(IReadOnlyList<RelicState> relics, RelicState newRelic, Team.Type team)
    {
        RefreshTrainStats();
    }

    /// <summary>
    /// No HUD action when a relic triggers.
    /// </summary>
    public void RelicTriggeredNotification(RelicState relic, IRelicEffect triggeredEffect)
    {
    }

    /// <summary>
    /// No HUD action when a relic attempts to trigger.
    /// </summary>
    public void RelicTriggerAttemptedNotification(RelicState relic, IRelicEffect triggeredEffect)
    {
    }

    /// <summary>
    /// Acts only in the monster turn with a pyre heart that can activate. During placement, a
    /// deployment phase error shows and false is returned. The coroutine runs on this component, so
    /// Unity stops it if the HUD is disabled or destroyed.
    /// </summary>
    private bool ActivatePyreAbility()
    {
        if (combatManager != null && combatManager.GetCombatPhase() == CombatManager.Phase.MonsterTurn)
        {
            CharacterState pyreHeart = roomManager.OrNull()?.GetPyreRoom().OrNull()?.GetPyreHeart().OrNull();
            if (pyreHeart != null && cardManager != null && pyreHeart.CanActivateUnitAbility())
            {
                if (!combatManager.IsPlacementPhase)
                {
                    StartCoroutine(pyreHeart.ActivateUnitAbilityCoroutine(cardManager));
                    return true;
                }
                else
                {
                    allGameManagers.OrNull()?.GetHandUI().OrNull()?.ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.DeploymentPhase);
                }
            }
        }
        
        return false;
    }

    private void RefreshPyreAbilityUI()
    {
        // The pyre heart is reached through the room chain, and OrNull turns a missing or
        // destroyed link into null.
        CharacterState pyreHeart = roomManager.OrNull()?.GetPyreRoom().OrNull()?.GetPyreHeart().OrNull();
        // The ability display shows at any phase except end of combat, as long as the pyre heart
        // and its character UI exist.
        if (combatManager != null && combatManager.GetCombatPhase() != CombatManager.Phase.EndOfCombat && pyreHeart != null && pyreHeart.GetCharacterUI() != null)
        {
            unitAbilityUI.Set(pyreHeart.GetCharacterUI().GetDisplayAbilityUIState());
        }
        else
        {
            unitAbilityUI.Hide();
        }
    }

    /// <summary>
    /// Example: world corner heights 0 and 200 give a result of 210.
    /// </summary>
    public float GetHudScreenHeight()
    {
        gameplayRectTransform = gameplayRectTransform ?? gameplayHudRoot.GetComponent<RectTransform>();
        Vector3[] corners = new Vector3[4];
        gameplayRectTransform.GetWorldCorners(corners);

        // the full height is corners[1].y - corners[0].y
        // then add a bit of headroom to ensure everything is comfortably off screen
        return (corners[1].y - corners[0].y) + 10f;
    }

    /// <summary>
    /// Public entry point for refreshing the coven widget's visibility and contents.
    /// </summary>
    public void ActivateLunaCovenUI()
    {
        RefreshLunaCovenUI();
    }

    public void ActivateDragonsHoardUI()
    {
        RefreshDragonsHoardUI();
    }

    public void ActivateForgePointsUI()
    {
        RefreshForgePointsUI();
    }

    /// <summary>
    /// Performs the same refresh as ActivateForgePointsUI.
    /// </summary>
    public void ForceRefreshForgePointsUI()
    {
        RefreshForgePointsUI();
    }

    /// <summary>
    /// Delegates the index and hash lookup to the soul equip bar.
    /// </summary>
    public bool TryFindSoulUISelectable(byte index, byte hash, out MonoBehaviour result)
    {
        return soulEquipUI.TryFindSoulUISelectable(index, hash, out result);
    }
    
    public RectTransform GetGameSpeedButtonTransform()
    {
        return gameSpeedUI.transform as RectTransform;
    }

    public RectTransform GetFirstVisibleBlessingTransform()
    {
        return blessingCollectionUI.GetFirstVisibleTransform();
    }

    public GameUISelectableButton GetDragonsHoardButton()
    {
        return dragonsHoardButton;
    }

    public GameUISelectableButton GetSettingsButton()
    {
        return settingsButton;
    }

    public RectTransform GetDragonsHoardTutorialRect()
    {
        return dragonsHoardUI.GetDragonsHoardTutorialRect();
    }

    public RectTransform GetSoulEquipTutorialRect()
    {
        return soulEquipUI.GetSoulEquipTutorialRect();
    }

    public GameUISelectableButton GetForgingToggleButton()
    {
        return forgePointsUI.GetForgingToggleButton();
    }

    public void SetForgingToggleActive(bool isActive)
    {
        forgePointsUI.SetStateForgingActive(isActive);
    }

    public RectTransform GetLunaCovenUITransform()
    {
        return lunaCovenUI.GetComponent<RectTransform>();
    }

    public RectTransform GetForgePointsUITransform()
    {
        return forgePointsUI.GetComponent<RectTransform>();
    }

    /// <summary>
    /// Fades the HUD to zero over half a second, then sets Hidden. That resets alpha to 1 with the
    /// gameplay root off. If the state is already Hidden, SetState returns early and alpha stays 0.
    /// </summary>
    public void DisableForTrueFinalBossOutro()
    {
        hudCanvasGroup.DOFade(0, 0.5f).onComplete = () =>
        {
            SetState(State.Hidden);
        };
    }
}
