/*
 * Runs the pre-battle screen. It shows the scenario's name, description and enemy portraits, and a
 * toggle that controls one of two optional challenges. When the scenario carries enemy relics
 * ("boss sin"), the toggle switches a titan trial. Otherwise it switches the regular trial and
 * shows that trial's sin relic. Initialization waits until the save and relic managers are mapped
 * and the Minimap screen has preloaded. The animator's "Advance" and "Close" triggers frame the
 * screen. HandleOpenAnimationComplete unlocks the fight button and queues one-time tutorial
 * dialogs. HandleCloseAnimationComplete moves the save into battle and shows the Game screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Loading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LansaLix.Logging;

public sealed class BattleIntroScreen : UIScreen
{
    [SerializeField]
    private NavigationGroup rootNavGroup = null;
    
    [Header("Enemy Info")]
    [SerializeField]
    private TMP_Text battleNameLabel = null;

    [SerializeField]
    private MultilineTextFitter battleDescriptionLabel = null;
    
    [Header("Trial Info")]
    [SerializeField]
    private CanvasGroup trialCanvasGroup = null;

    [SerializeField]
    private TrialInfoUI trialInfoUI = null;

    [SerializeField]
    private GameUISelectableWithNavigation relicSelectable = null;

    [SerializeField]
    private GameUISelectableWithNavigation rewardSelectable = null;
    
    [SerializeField]
    private Transform enemyRelicContainer = null;

    [SerializeField]
    private GameUISelectableToggle trialToggleButton = null;

    /// <summary>
    /// Shown while the regular trial is toggled on; see RefreshTrialDisplay.
    /// </summary>
    [SerializeField]
    private List<GameObject> trialOnObjects = null;

    /// <summary>
    /// Shown whenever a regular trial sin relic exists, whether or not the trial is toggled on.
    /// </summary>
    [SerializeField]
    private List<GameObject> trialOnlyObjects = null;
    /// <summary>
    /// Active only when a relic effect forces the trial on and trial data exists, signalling that
    /// the toggle cannot be changed.
    /// </summary>
    [SerializeField]
    private GameObject trialLockedRoot = null;

    /// <summary>
    /// Rectangle cut out of the overlay when the trial intro dialog is shown.
    /// </summary>
    [SerializeField]
    private RectTransform tutorialHighlightRect = null;

    [SerializeField]
    private TextMeshProUGUI onLabel = null;
    [SerializeField]
    private TextMeshProUGUI offLabel = null;
    /// <summary>
    /// Toggle label keys for regular-trial mode; in boss-sin mode SetupScenarioTrial overwrites
    /// both labels with the titan keys.
    /// </summary>
    [SerializeField]
    [LocalizedTextKey]
    private string onKey = null;
    [SerializeField]
    [LocalizedTextKey]
    private string offKey = null;

    [Header("Titan Trial Info")]
    [SerializeField]
    [LocalizedTextKey]
    private string titanTrialRewardKey = null;
    [SerializeField]
    [LocalizedTextKey]
    private string titanTrialKey = null;
    [SerializeField]
    [LocalizedTextKey]
    private string titanTrialStandard = null;
    
    /// <summary>
    /// Shown while the titan trial is toggled on.
    /// </summary>
    [SerializeField]
    private List<GameObject> titanTrialOnObjects = null;

    /// <summary>
    /// Shown whenever the titan trial is available, regardless of the toggle.
    /// </summary>
    [SerializeField]
    private List<GameObject> titanTrialOnlyObjects = null;
    
    [Header("Fight Button")]
    [SerializeField]
    private GameUISelectableButton fightButton = null;
    
    [Header("Enemy Visuals")]
    [SerializeField]
    private List<BattleIntroEnemy> enemyDisplays = null;
    
    [SerializeField]
    private BattleIntroEnemy bigBossDisplay = null;
    
    /// <summary>
    /// Used in place of enemyDisplays when the spawn pattern's boss type is TrueFinalBoss.
    /// </summary>
    [SerializeField]
    private List<BattleIntroEnemy> trueFinalBossDisplays = null;
    
    [Header("Background")]
    [SerializeField]
    private Transform standardBackgroundContainer = null;

    [SerializeField]
    private Transform regionRunBackgroundContainer = null;

    private Animator animator;
    
    private SaveManager saveManager;
    private RelicManager relicManager;
    private StatusEffectManager statusEffectManager;
    /// <summary>
    /// Views built for the regular trial's sin; bossSinRelicInfoUIs holds the views built by
    /// RefreshTrialDisplay in boss-sin mode.
    /// </summary>
    private List<RelicInfoUI> relicInfoUIs;
    
    private TrialData trialData;
    private bool trialEnabled;
    
    /// <summary>
    /// Set by the Minimap preload callback; CanInitialize refuses to initialize until it is true.
    /// </summary>
    private bool loadingDone = false;
    
    /// <summary>
    /// Stays false until the open animation completes, so HandleFightButton ignores earlier
    /// presses.
    /// </summary>
    private bool isFightButtonAvailable = false;

    /// <summary>
    /// True when the scenario has enemy relic data; switches the toggle from regular trial to titan
    /// trial for the rest of this screen.
    /// </summary>
    private bool showBossSin;

    private bool showTitanTrial;
    private bool titanTrialEnabled;

    /// <summary>
    /// Both lists are built once in SetupScenarioTrial so toggling only swaps which one is
    /// displayed.
    /// </summary>
    private List<RelicState> bossSinRelicStates;
    private List<RelicState> titanTrialRelicStates;
    private List<RelicInfoUI> bossSinRelicInfoUIs;
    /// <summary>
    /// Chosen in Initialize and reused by every path that stops the ambience loop.
    /// </summary>
    private string audioAmbianceLoopTag;
    
    protected override void Start()
    {     
        base.Start();
        
        // Paired with the RemoveListener in OnDestroy so the handler does not outlive this screen.
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        
        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
    }

    public override ScreenName GetScreenName() => ScreenName.BattleIntro;

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        
        // Preloading starts only when this provider supplies the save manager, because the preload
        // callback goes on to initialization that needs it.
        if (DepInjector.MapProvider(newProvider, ref saveManager))
        {
            PreloadScenes();
        }
        
        DepInjector.MapProvider(newProvider, ref soundManager);
        DepInjector.MapProvider(newProvider, ref relicManager);
        // The status effect manager can arrive after relic views were built, so it is pushed to
        // any views that already exist.
        if (DepInjector.MapProvider(newProvider, ref statusEffectManager))
        {
            SetStatusEffectManagerOnRelicUIs();
        }

        // The VFX manager is not kept; it is only cleaned up when it becomes available.
        GameVFXManager vfxManager = null;
        if (DepInjector.MapProvider(newProvider, ref vfxManager))
        {
            vfxManager.CleanUp();
        }
    }

    public void PlaySound(string eventName)
    {
        soundManager.PlaySfx(eventName);
    }

    public void PlayCharacterAppearSound(int index)
    {
        // When an outer train boss exists, only one big boss portrait is shown, so appear sounds
        // for indices above 0 are skipped.
        if (index > 0 && saveManager.GetCurrentScenarioData().GetOuterTrainBoss(saveManager.GetSpecialCharacterEnabled(SpecialCharacterType.HarderOuterTrainBossCharacter)) != null)
        {
            return;
        }

        // Indices past the displayed enemies are silent; with 2 displayed enemies, indices 0 and 1
        // play and index 2 returns.
        if (index >= saveManager.GetCurrentScenarioData().GetDisplayedEnemies(saveManager).Count)
        {
            return;
        }
        soundManager.PlaySfx("UI_BattleIntroCharacterAppear");
    }
    
    private void PreloadScenes()
    {
        // Once the Minimap screen has preloaded, the callback sets loadingDone and retries
        // initialization, which succeeds only if the managers are also mapped.
        LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.Minimap, () =>
        {
            loadingDone = true;
                    
            TryInitialize();
        }));
    }
    
    protected override bool CanInitialize()
    {
        return base.CanInitialize()
               && saveManager != null
               && relicManager != null
               && loadingDone;
    }
    
    protected override void Initialize()
    {      
        Log.Info(LogGroups.Gameflow, "Entered Battle Intro");
        
        base.Initialize();
        
        // Scenario data is applied before the "Advance" trigger so labels and portraits are set
        // when the animation shows them.
        SetupScenarioInfo();
        
        audioAmbianceLoopTag = saveManager.IsRegionRun ? 
            "BattleIntroRegionRunLoop" : "BattleIntroLoop";

        standardBackgroundContainer.gameObject.SetActive(!saveManager.IsRegionRun);
        regionRunBackgroundContainer.gameObject.SetActive(saveManager.IsRegionRun);
            
        animator = animator ?? GetComponent<Animator>();
        animator.SetTrigger("Advance");

        soundManager.StopMusic(0.25f);
        soundManager.PlayAllSfxByTag(audioAmbianceLoopTag);
        
        // The ambience loop is stopped when this screen completes; Close and
        // HandleCloseAnimationComplete also stop it.
        screenManager.OnScreenCompleted(ScreenName.BattleIntro, screen => soundManager.StopAllSfxByTag(audioAmbianceLoopTag));

        string bossSpawnCue = saveManager.GetCurrentScenarioData().GetBossSpawnSFXCue();
        if (!string.IsNullOrEmpty(bossSpawnCue))
        {
            soundManager.PlaySfx(bossSpawnCue);
        }

        if (transform.parent.TryGetComponent<CanvasScaler>(out var canvasScaler))
        {
            // Wide screens blend width and height matching. For example, 2560x1080 is about 2.37,
            // so 0.5 is used, while 1920x1080 is about 1.78, so 0 (match width) is used.
            if ((float) Screen.width / Screen.height > 2.34f)
            {
                canvasScaler.matchWidthOrHeight = 0.5f;
            }
            else
            {
                canvasScaler.matchWidthOrHeight = 0f;
            }
        }
    }

    public override void Close()
    {
        base.Close();
        soundManager.StopAllSfxByTag(audioAmbianceLoopTag);
    }

    private void SetupScenarioInfo()
    {      
        ScenarioData currentScenario = saveManager.GetCurrentScenarioData();
        // Without a scenario, the labels, trial state and enemy displays are left as they were,
        // and RefreshTrialDisplay is not reached.
        if (currentScenario == null)
        {
            Log.Error(LogGroups.Gameplay, $"Can't initialize {nameof(BattleIntroScreen)} because there's no active scenario data!");
            return;
        }
        
        SetupScenarioTitleDescription(currentScenario);
        SetupScenarioTrial(currentScenario);        
        SetupScenarioEnemyDisplay(currentScenario);
    }
    
    private void SetupScenarioTitleDescription(ScenarioData currentScenario)
    {
        string battleName = currentScenario.GetBattleName();
        // Falls back to the scenario asset's name when no battle name is set.
        battleNameLabel?.SetTextSafe(string.IsNullOrEmpty(battleName) ? currentScenario.name : battleName);
        battleDescriptionLabel?.SetText(currentScenario.GetBattleDescription());
    }
    
    private void SetupScenarioTrial(ScenarioData currentScenario)
    {
        // Any enemy relic data puts the screen in boss-sin mode; the regular trial is only offered
        // when there is none.
        showBossSin = currentScenario.GetEnemyRelicData().Length > 0;
        if (!showBossSin)
        {
            bool forceTrialFromRelicEffect = IsForceTrialOnFromRelicEffect();
            if (forceTrialFromRelicEffect)
            {
                // A forced trial cannot be switched off, so the toggle is disabled.
                trialToggleButton.SetState(GameUISelectableButton.State.Disabled);
            }

            onLabel.SetTextSafe(onKey.Localize());
            offLabel.SetTextSafe(offKey.Localize());

            // A forced trial counts as enabled even if the saved preference is off.
            trialEnabled = saveManager.GetTrialEnabled() || forceTrialFromRelicEffect;
            trialData = saveManager.GetTrialData();
            trialLockedRoot.SetActive(forceTrialFromRelicEffect && trialData != null);

            // Holds at most the trial's sin; it stays empty without trial data, which hides the
            // relic container and the trial-only objects.
            List<RelicState> enemyRelics = new List<RelicState>();
            if (trialData != null)
            {
                RelicState sin = new RelicState(trialData.Sin);
                enemyRelics.Add(sin);

                TrialInfo activeTrialInfo = saveManager.GetCurrentActiveTrialInfo();
                // Only a reward of type GrantableRewardData is given the save manager; other
                // reward types pass through unchanged.
                if (trialData.GetGrantableReward(activeTrialInfo) is GrantableRewardData grantableRewardData)
                {
                    grantableRewardData.SetSaveManager(saveManager);
                }

                trialInfoUI.Set(trialData, activeTrialInfo, 0);
            }

            enemyRelicContainer.gameObject.SetActive(enemyRelics.Count > 0);
            // Rebuilds the relic views from the list, then gives the new views the status effect
            // manager if it is already mapped.
            relicInfoUIs = enemyRelicContainer.PopulateViewList<RelicState, RelicInfoUI>(enemyRelics);
            SetStatusEffectManagerOnRelicUIs();
            
            trialOnlyObjects.ForEach(o => o.SetActive(enemyRelics.Count > 0));

            // Writes back the effective value, so a forced trial is saved as enabled.
            saveManager.SetTrialEnabled(trialEnabled);
        }
        else
        {
            trialData = null;
            trialEnabled = false;
        }
        
        if (showBossSin)
        {
            // The titan trial is offered only when the save meets the true final boss criteria.
            // Its starting state comes from the player's preference and is saved immediately.
            showTitanTrial = saveManager.DoesMeetCriteriaForFacingTrueFinalBoss();
            titanTrialEnabled = showTitanTrial && PreferencesManager.Instance.TitanTrialDefault;
            saveManager.SetTitanTrialEnabled(titanTrialEnabled);
            
            titanTrialOnlyObjects.ForEach(o => o.SetActive(showTitanTrial));

            BalanceData.TrueFinalBossUnlockInfo unlockInfo =
                saveManager.GetBalanceData().GetTrueFinalBossUnlockInfo(saveManager.GetCurrentDistance());
            // The null-conditional chain leaves rewardRelicData null when there is no unlock info
            // for the current distance or the reward is not a TitanTrialRewardData.
            TfbUnlockRelicData rewardRelicData = unlockInfo?.Reward.OrNull<TitanTrialRewardData>()?.GetTfbUnlockRelicData();
            trialInfoUI.Set(rewardRelicData, titanTrialRewardKey.Localize());
            
            bossSinRelicStates = currentScenario.GetEnemyRelicData().Select(relicData => new RelicState(relicData)).ToList();
            titanTrialRelicStates = new List<RelicState>();
            // The titan list stays empty when the scenario has no titan trial sin, so enabling the
            // titan trial shows no relics.
            if (currentScenario.GetTitanTrialSin() != null)
            {
                titanTrialRelicStates.Add(new RelicState(currentScenario.GetTitanTrialSin()));
            }
            
            onLabel.SetTextSafe(titanTrialKey.Localize());
            offLabel.SetTextSafe(titanTrialStandard.Localize());
        }
        else
        {
            showTitanTrial = false;
            titanTrialEnabled = false;
        }
        
        // Applies the toggle state, relic views and on/off objects for whichever mode was chosen
        // above.
        RefreshTrialDisplay();
    }
    
    private void SetupScenarioEnemyDisplay(ScenarioData currentScenario)
    {
        List<CharacterData> enemies = currentScenario.GetDisplayedEnemies(saveManager);
        List<Vector2> enemyOffsets = currentScenario.GetDisplayedEnemyOffsets();

        // For a true final boss, every displayed enemy goes to trueFinalBossDisplays and the
        // regular displays receive an empty list; both sets read offsets by the same index.
        bool hasTrueFinalBossDisplay = currentScenario.GetSpawnPattern().GetBossType() == SpawnPatternData.BossType.TrueFinalBoss;
        List<CharacterData> displaysList = hasTrueFinalBossDisplay ? new List<CharacterData>(0) : enemies;
        List<CharacterData> trueFinalBossList = hasTrueFinalBossDisplay ? enemies : new List<CharacterData>(0);

        for(int i = 0; i < enemyDisplays.Count; i++)
        {
            // Each display slot takes the entry at its index, or GetValueOrDefault's fallback once
            // the index passes the list's end.
            enemyDisplays[i].Set(displaysList.GetValueOrDefault(i),
                enemyOffsets.GetValueOrDefault(i),
                allGameManagers);
        }

        for(int i = 0; i < trueFinalBossDisplays.Count; i++)
        {
            trueFinalBossDisplays[i].Set(trueFinalBossList.GetValueOrDefault(i),
                enemyOffsets.GetValueOrDefault(i),
                allGameManagers);
        }
        
        // With no displayed enemies, the big boss display shows the outer train boss at the first
        // offset; otherwise it is cleared. PlayCharacterAppearSound follows the same rule.
        if (enemies.IsNullOrEmpty())
        {
            CharacterData outertrainBoss = currentScenario.GetOuterTrainBoss(saveManager.GetSpecialCharacterEnabled(SpecialCharacterType.HarderOuterTrainBossCharacter));
            bigBossDisplay.Set(outertrainBoss, enemyOffsets.GetValueOrDefault(0),
                allGameManagers);
        }
        else
        {
            bigBossDisplay.Clear();
        }
    }
    
    /// <summary>
    /// Called both when the manager is mapped and after views are rebuilt; it does nothing for
    /// whichever side is still missing.
    /// </summary>
    private void SetStatusEffectManagerOnRelicUIs()
    {
        if (statusEffectManager != null && relicInfoUIs != null)
        {
            foreach (RelicInfoUI relicInfoUI in relicInfoUIs)
            {
                relicInfoUI.SetStatusEffectManager(statusEffectManager);
            }
        }
        
        if (statusEffectManager != null && bossSinRelicInfoUIs != null)
        {
            foreach (RelicInfoUI relicInfoUI in bossSinRelicInfoUIs)
            {
                relicInfoUI.SetStatusEffectManager(statusEffectManager);
            }
        }
    }

    /// <summary>
    /// Checks settings, then the fight button, then the navigation click fallback, then the trial
    /// toggle. It returns true in every case, so this screen consumes all input.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (screenManager.TryHandleSettingsInput(triggeredMappingID))
        {
            return true;
        }
        
        if (fightButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            HandleFightButton();
            return true;
        }

        if (triggeredMappingID.IsClickInput(mapping)
            && InputManager.Inst.currentInputModeUsesNavigation
            && fightButton.IsInteractable())
        {
            // Allow clicks on fight button if using the navigation.
            // We want to ignore the click if we're using the mouse (because the mouse has its own selector)
            // and we just clicked something somewhere other than the button to search the last item in navigation
            HandleFightButton();
            return true;
        }

        if (trialToggleButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            HandleTrialToggleButton();
            return true;
        }

        return true;
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return fightButton;
    }

    public GameUISelectableButton GetFightButton() => fightButton;

    /// <summary>
    /// Disables the fight button, which also makes HandleTrialToggleButton ignore further toggles.
    /// </summary>
    private void HandleFightButton()
    {
        // Going back to game at this point messes things up a lot, so we just ignore this input
        if (!isFightButtonAvailable)
        {
            return;
        }
        fightButton.interactable = false;
        soundManager.PlaySfx("UI_StartGame");
        saveManager.AnalyticsTrackBattleStart();

        // The started-runs counter is raised only at distance 0, and only if the FTUE scenario was
        // already seen or no run has been started yet.
        if (saveManager.GetCurrentDistance() == 0)
        {
            var metaGameSave = saveManager.GetMetagameSave();
            if (metaGameSave.GetHasSeenFtueScenario()
                || metaGameSave.GetTrackedValue(MetagameSaveData.TrackedValue.StartedRuns) == 0)
            {
                metaGameSave.IncrementTrackedValue(saveManager.GetRunType(), saveManager.IsFtueRun, MetagameSaveData.TrackedValue.StartedRuns);
            }
        }

        SoulHelper.ReplayRecordSoulReassignmentsPreBattleIfNecessary(saveManager, allGameManagers.GetReplayManager());

        // The replay records whether either challenge was active when the battle started.
        allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryStartBattle(trialEnabled || titanTrialEnabled));
        
        animator = animator ?? GetComponent<Animator>();
        // The "Close" animation leads into HandleCloseAnimationComplete, which switches to the
        // Game screen.
        animator.SetTrigger("Close");
    }

    /// <summary>
    /// Returns the ForceTrialActive value of the first modifying effect found across all saved
    /// relics; later matching effects are not checked.
    /// </summary>
    private bool IsForceTrialOnFromRelicEffect()
    {
        List<RelicState> enemyRelicStates = saveManager.GetAllRelics();
        foreach (var relicState in enemyRelicStates)
        {
            foreach (var effect in relicState.GetEffects())
            {
                if (effect is IModifyTrialRelicEffect modifyTrialRelicEffect)
                {
                    return modifyTrialRelicEffect.ForceTrialActive;
                }
            }
        }

        return false;
    }
    
    public GameUISelectableToggle GetTrialToggleButton() => trialToggleButton;
    
    /// <summary>
    /// In boss-sin mode, the toggle only acts when the titan trial is available; in regular mode,
    /// only when trial data exists.
    /// </summary>
    private void HandleTrialToggleButton()
    {
        if (!fightButton.interactable)
        {
            return;
        }

        if (showBossSin)
        {
            if (showTitanTrial)
            {
                titanTrialEnabled = trialToggleButton.Toggle();
                saveManager.SetTitanTrialEnabled(titanTrialEnabled);
                
                RefreshTrialDisplay();
            }
        }
        else if (trialData != null)
        {
            trialEnabled = trialToggleButton.Toggle();
            saveManager.SetTrialEnabled(trialEnabled);

            RefreshTrialDisplay();
        }
    }
    
    /// <summary>
    /// In boss-sin mode, the relic views are rebuilt from the titan or boss-sin list each time. In
    /// regular mode, only the toggle and the on-objects change.
    /// </summary>
    private void RefreshTrialDisplay()
    {
        if (showBossSin)
        {
            List<RelicState> relicStatesList = showTitanTrial && titanTrialEnabled
                ? titanTrialRelicStates
                : bossSinRelicStates;
            
            bossSinRelicInfoUIs = enemyRelicContainer.PopulateViewList<RelicState, RelicInfoUI>(relicStatesList);
            SetStatusEffectManagerOnRelicUIs();
            
            if ((rewardSelectable.IsCurrentlySelected() || rewardSelectable.IsCurrentlyHighlighted()) &&
                !trialToggleButton.isOn &&
                InputManager.Inst.currentInputModeUsesNavigation)
            {
                fightButton.Select();
            }
            
            trialToggleButton.isOn = titanTrialEnabled;
            titanTrialOnObjects.ForEach(o => o.SetActive(titanTrialEnabled));
        }
        else
        {
            trialToggleButton.isOn = trialEnabled;
            trialOnObjects.ForEach(o => o.SetActive(trialEnabled));
        }
    }

    /// <summary>
    /// Setting the game sequence before showing the Game screen means the save is already marked
    /// InBattle when the game starts.
    /// </summary>
    public void HandleCloseAnimationComplete()
    {
        saveManager.SetGameSequence(SaveData.GameSequence.InBattle);
        screenManager.ShowScreen(ScreenName.Game);
        soundManager.StopAllSfxByTag(audioAmbianceLoopTag);
    }

    public void HandleOpenAnimationComplete()
    {
        // From here the fight button responds, and navigation is rebuilt so the current selection
        // is valid.
        isFightButtonAvailable = true;
        rootNavGroup.OrNull()?.RefreshNavigation();
        inputManager.ReselectSelectedUI();
        
        // Shows at most one intro per opening, with the regular trial intro taking precedence.
        // Each message is marked seen as soon as its coroutine starts, not when the dialog closes.
        if (trialData != null && !saveManager.HasSeenOneTimeMessage(OneTimeMessage.TrialIntro))
        {
            StartCoroutine(ShowTrialInfoCoroutine(false));
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.TrialIntro);
        } 
        else if (showTitanTrial && !saveManager.HasSeenOneTimeMessage(OneTimeMessage.TitanTrialIntro))
        {
            StartCoroutine(ShowTrialInfoCoroutine(true));
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.TitanTrialIntro);
        }
    }
    

    /// <summary>
    /// Waits until no screen that delays tutorials is active, then shows a non-blocking
    /// top-anchored dialog that highlights tutorialHighlightRect, with the FTUE state held active
    /// until it closes.
    /// </summary>
    private IEnumerator ShowTrialInfoCoroutine(bool isTitanTrial)
    {
        yield return new WaitUntil(IsScreenCorrect);

        using (new GameStateManager.FtueSequenceActive().SetActive())
        {    
            yield return screenManager.WaitForDialog(
                new Dialog.Data
                {
                    content = isTitanTrial ? OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.TitanTrialIntro) : OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.TrialIntro),
                    anchor = Dialog.Anchor.Top,
                    showOverlay = false,
                    overlayBlocksInteraction = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                },
                new CutoutOverlay.Data
                {
                    targetRectTransform = tutorialHighlightRect,
                    shape = CutoutOverlay.Shape.Rectangle
                });
        }
    }
    
    private bool IsScreenCorrect()
    {
        return !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue();
    }
}
