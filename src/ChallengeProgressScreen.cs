/*
 * Runs the challenge selection screen, which has two challenge sets, Standard and Echoes, each
 * with its own selection grid, and a details-and-launch sidebar. SaveManager and GameStateManager
 * arrive through provider injection, and initialization waits until both are present. Initialize
 * wires both grids and the sidebar to the same handlers and picks the starting set, choosing
 * Echoes when it has a challenge in progress. It also starts two coroutines: one starts the music
 * after loading, and one shows a one-time prompt. Selection signals push the chosen node into the
 * sidebar. The start and resume signals either build StartingConditions for a new MalickaChallenge
 * run or continue the saved one. A new run asks for confirmation first when an unfinished run
 * exists. Input is offered to the child panels first and then to the screen's own buttons.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using Loading = LansaLix.Loading;

public sealed class ChallengeProgressScreen : UIScreen
{
    /// <summary>
    /// The next and previous buttons cycle through these values in the order of challengeSetOrder,
    /// not in declaration order.
    /// </summary>
    public enum ChallengeSet
    {
        Standard,
        Echoes,
    }

    [SerializeField, AssertNotNull]
    private GameUISelectableButton backButton;
    [SerializeField, AssertNotNull]
    private GameUISelectableButton challengeDetailsButton;
    [SerializeField, AssertNotNull]
    private TextMeshProUGUI challengeSetTitleLabel;
    [SerializeField, AssertNotNull]
    private GameUISelectableButton nextButton;
    [SerializeField, AssertNotNull]
    private GameUISelectableButton previousButton;
    /// <summary>
    /// Next and previous wrap around this list. With [Standard, Echoes], next from Echoes gives (1
    /// + 1) % 2 = 0, which is Standard, and previous from Standard gives (0 - 1 + 2) % 2 = 1, which
    /// is Echoes.
    /// </summary>
    [SerializeField, AssertNotNull]
    private List<ChallengeSet> challengeSetOrder = new List<ChallengeSet>();

    [SerializeField, AssertNotNull]
    private RectTransform challengeSetNavigationTransform;

    [SerializeField, AssertNotNull]
    private ChallengeSelectionUI challengeSelectionUI;
    [SerializeField, AssertNotNull]
    private ChallengeSelectionUI challengeSelectionUIEchoes;
    [SerializeField, AssertNotNull]
    private ChallengeDetailsAndLaunchUI challengeDetailsAndLaunchUI;
    [SerializeField, AssertNotNull]
    private FocusableNavigationLayer defaultNavLayer;
    [SerializeField, AssertNotNull]
    private FocusableNavigationLayer sidebarNavLayer;

    [SerializeField, Space, LocalizedTextKey]
    private string newRunConfirmationLoc = string.Empty;

    [SerializeField]
    [LocalizedTextKey]
    private string standardChallengeSetTitleLocKey = string.Empty;

    [SerializeField]
    [LocalizedTextKey]
    private string echoesChallengeSetTitleLocKey = string.Empty;

    private SaveManager saveManager;
    private GameStateManager gameStateManager;

    /// <summary>
    /// Holds a FocusChallenge request made before initialization; Initialize applies it once and
    /// then clears it.
    /// </summary>
    private SpChallengeData challengeToFocus;

    private ChallengeSet currentChallengeSet;

    /// <summary>
    /// These handles let Initialize restart the coroutines and let OnDestroy stop them.
    /// </summary>
    private CoroutineController _demoChallengeSetNavigationCoroutine;
    private CoroutineController _startMusicCoroutine;
    /// <summary>
    /// Set by the loading screen's transition-starting signal and read by WaitAndStartMusic.
    /// </summary>
    private bool fadingInAfterLoadingComplete = false;

    public override ScreenName GetScreenName()
    {
        return ScreenName.ChallengeProgress;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.Hidden;
    }

    /// <summary>
    /// The sidebar's default selectable wins when it offers one; the sidebar is told whether it has
    /// focus. Otherwise the visible set's grid supplies the default.
    /// </summary>
    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        IGameUIComponent challengeDetailsDefault = challengeDetailsAndLaunchUI.GetDefaultGameUISelectable(sidebarNavLayer.Focused);
        if (challengeDetailsDefault != null)
        {
            return challengeDetailsDefault;
        }

        IGameUIComponent challengeSelectionDefault;
        if (currentChallengeSet == ChallengeSet.Echoes)
        {
            challengeSelectionDefault = challengeSelectionUIEchoes.GetDefaultGameUISelectable();
        }
        else
        {
            challengeSelectionDefault = challengeSelectionUI.GetDefaultGameUISelectable();
        }

        return challengeSelectionDefault;
    }

    protected override bool CanInitialize()
    {
        // Keeps Initialize from running until both injected managers have been mapped in
        // NewProviderAvailable.
        return base.CanInitialize() && saveManager != null && gameStateManager != null;
    }

    protected override void Initialize()
    {
        Log.Info(LogGroups.Gameflow, "Entered Challenge Progress and Select");
        base.Initialize();

        if (saveManager == null)
        {
            Log.Error(LogGroups.Gameflow, "Save manager should not be null");
            return;
        }

        if (screenManager == null)
        {
            Log.Error(LogGroups.Gameflow, "Screen manager should not be null");
            return;
        }

        // Any earlier music coroutine is stopped first, so a repeated Initialize never runs two of
        // them.
        _startMusicCoroutine?.Stop();
        _startMusicCoroutine = this.StartCoroutineController(WaitAndStartMusic());

        soundManager.StopAllSfxByTag("TrainLoop");
        soundManager.PlayAllSfxByTag("OutpostLoop");

        // Both grids feed the same handlers, so the sidebar shows whichever node was selected last
        // in either set.
        challengeSelectionUI.Initialize(saveManager);
        challengeSelectionUI.ChallengeSelectedSignal.AddListener(HandleChallengeSelectedSignal);
        challengeSelectionUI.NavInputChallengeSelectedSignal.AddListener(HandleNavInputChallengeSelectedSignal);

        challengeSelectionUIEchoes.Initialize(saveManager);
        challengeSelectionUIEchoes.ChallengeSelectedSignal.AddListener(HandleChallengeSelectedSignal);
        challengeSelectionUIEchoes.NavInputChallengeSelectedSignal.AddListener(HandleNavInputChallengeSelectedSignal);

        challengeDetailsAndLaunchUI.Initialize(saveManager, screenManager);
        challengeDetailsAndLaunchUI.ChallengeStartedSignal.AddListener(HandleChallengeStartedSignal);
        challengeDetailsAndLaunchUI.ChallengeResumedSignal.AddListener(HandleChallengeResumedSignal);

        if (challengeSelectionUIEchoes.HasChallengeInProgress(saveManager))
        {
            //NOTE: It's possible there are challenges in progress in both clan tabs
            //but for these cases we go to the echoes by default, since those are the newest (although never legacy)
            currentChallengeSet = ChallengeSet.Echoes;
            challengeDetailsAndLaunchUI.SetChallenge(challengeSelectionUIEchoes.CurrentChallenge);
        }
        else
        {
            currentChallengeSet = ChallengeSet.Standard;
            challengeDetailsAndLaunchUI.SetChallenge(challengeSelectionUI.CurrentChallenge);
        }

        // Shows only the chosen set's grid and sets the title to match.
        RefreshChallengeSetVisibility();

        _demoChallengeSetNavigationCoroutine?.Stop();
        // This runs on GlobalMonoBehavior.Inst rather than on this screen, so it is stopped
        // explicitly here and in OnDestroy.
        _demoChallengeSetNavigationCoroutine = GlobalMonoBehavior.Inst.StartCoroutineController(TryDemoChallengeSetNavigationCoroutine());

        // A focus request is applied only after both grids are initialized, because FocusChallenge
        // asks them whether they contain the challenge.
        if (challengeToFocus != null)
        {
            FocusChallenge(challengeToFocus);
            challengeToFocus = null; //Doesn't matter where if it was found, it's reset to null
        }
    }

    protected override void Start()
    {
        base.Start();
        // Paired with the RemoveListener call in OnDestroy.
        Loading.LoadingScreen.TransitionStartingSignal.AddListener(FadingInAfterLoadingComplete);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        _demoChallengeSetNavigationCoroutine?.Stop();
        _startMusicCoroutine?.Stop();

        // The null-conditional call tolerates a sound manager that was never mapped.
        soundManager?.StopAllSfxByTag("OutpostLoop");

        Loading.LoadingScreen.TransitionStartingSignal.RemoveListener(FadingInAfterLoadingComplete);
    }

    /// <summary>
    /// The details button is shown only in navigation mode, while the grid has focus, the rewards
    /// panel is closed and the current challenge is unlocked. A missing current challenge counts as
    /// locked because of ?? true.
    /// </summary>
    public void Update()
    {
        bool usingNavInputMode = InputManager.Inst.currentInputModeUsesNavigation;
        bool sidebarFocused = sidebarNavLayer.Focused;
        bool rewardsShown = challengeDetailsAndLaunchUI.GetChallengeRewardsUI().gameObject.activeSelf;
        bool challengeLocked = currentChallengeSet == ChallengeSet.Echoes ? (challengeSelectionUIEchoes.CurrentChallenge?.IsLocked ?? true) : (challengeSelectionUI.CurrentChallenge?.IsLocked ?? true);
        challengeDetailsButton.gameObject.SetActive(usingNavInputMode && !sidebarFocused && !rewardsShown && !challengeLocked);
    }

    public override void SetScreenActive(bool active)
    {
        base.SetScreenActive(active);
        // Every activation change gives focus back to the default layer, so the sidebar never
        // keeps focus across a hide and show.
        defaultNavLayer.SetFocused(true);

        if (!active)
        {
            Loading.LoadingScreen.AddTask(new Loading.UnloadClassSelectionAssets(AssetLoadingManager.LoadLayer.ChallengeProgress), true);
        }
    }

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        // Each call fills the field only when the provider supplies that type; CanInitialize
        // depends on both fields being set.
        DepInjector.MapProvider<SaveManager>(newProvider, ref saveManager);
        DepInjector.MapProvider<GameStateManager>(newProvider, ref gameStateManager);
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);
        DepInjector.UnmapProvider<SaveManager>(removeProvider, ref saveManager);
        DepInjector.UnmapProvider<GameStateManager>(removeProvider, ref gameStateManager);
    }

    void HandleChallengeSelectedSignal(ChallengeNode newChallenge, ChallengeNode previousChallenge)
    {
        challengeDetailsAndLaunchUI.SetChallenge(newChallenge);
    }

    /// <summary>
    /// Navigation selection moves focus to the sidebar for an unlocked challenge and keeps it on
    /// the grid for a locked one. The check uses the current set's CurrentChallenge, not the
    /// parameter.
    /// </summary>
    private void HandleNavInputChallengeSelectedSignal(ChallengeNode selectedChallenge)
    {
        bool challengeLocked = currentChallengeSet == ChallengeSet.Echoes ? (challengeSelectionUIEchoes.CurrentChallenge?.IsLocked ?? true) : (challengeSelectionUI.CurrentChallenge?.IsLocked ?? true);
        sidebarNavLayer.SetFocused(!challengeLocked);
    }

    private void HandleChallengeStartedSignal(SpChallengeData challengeData)
    {
        if (saveManager == null)
        {
            Log.Error(LogGroups.UI, "SaveManager should not be null");
            return;
        }

        var challengeSaveData = saveManager.GetMalickaChallengeSaveData();
        // Confirmation is needed only when the save holds a MalickaChallenge run that is not at
        // GameOver and has a challenge id. Otherwise the run starts at once.
        if (saveManager.HasRun(RunType.MalickaChallenge) &&
            challengeSaveData != null &&
            challengeSaveData.GetGameSequence() != SaveData.GameSequence.GameOver &&
            !string.IsNullOrEmpty(challengeSaveData.GetSpChallengeId()))
        {
            if (screenManager == null)
            {
                Log.Error(LogGroups.UI, "ScreenManager should not be null.");
                return;
            }

            // The lambda captures challengeData, so the run starts only if the dialog calls it
            // back.
            screenManager.ShowConfirmationDialog(newRunConfirmationLoc.Localize(), ()=>OnConfirmNewRun(challengeData));
        }
        else
        {
            OnConfirmNewRun(challengeData);
        }
    }

    /// <summary>
    /// The managers are checked again because this may run later, from the confirmation dialog.
    /// </summary>
    private void OnConfirmNewRun(SpChallengeData challengeData)
    {
        if (gameStateManager == null)
        {
            Log.Error(LogGroups.UI, "GameStateManager should not be null");
            return;
        }

        if (saveManager == null)
        {
            Log.Error(LogGroups.UI, "SaveManager should not be null");
            return;
        }

        StartingConditions conditions = GetStartingConditions(challengeData, saveManager);
        // The last argument is the negation of GetHasSeenFtueScenario.
        gameStateManager.StartRun(RunType.MalickaChallenge, null, conditions, !saveManager.GetHasSeenFtueScenario());
    }

    private void HandleChallengeResumedSignal(SpChallengeData challengeData)
    {
        if (saveManager == null)
        {
            Log.Error(LogGroups.Gameflow, "Game state manager should not be null");
            return;
        }

        // This continues whatever MalickaChallenge run the save holds, through a replay.
        saveManager.ContinueRunWithReplay(RunType.MalickaChallenge);
    }

    /// <summary>
    /// Builds a run from the challenge data: main and allied clan ids with their champion indices,
    /// covenant level as ascension level, challenge id and pyre character. Class levels and enabled
    /// DLCs come from the save.
    /// </summary>
    private static StartingConditions GetStartingConditions(SpChallengeData challengeData, SaveManager saveManager)
    {
        string mainClassId = challengeData.GetMainClan().GetID();
        string subClassId = challengeData.GetAlliedClan().GetID();

        var launchConditions = new StartingConditions();
        launchConditions.SetMainClass(mainClassId, challengeData.GetMainChampionIndex());
        launchConditions.SetSubClass(subClassId, challengeData.GetAlliedChampionIndex());
        launchConditions.SetClassLevelsAndUnlocks(saveManager.CreateStartingConditionClassLevelsForMalickaChallenge());
        launchConditions.SetAscensionLevel(challengeData.GetCovenantLevel());
        launchConditions.SetSpChallengeId(challengeData.GetID());
        launchConditions.SetPyreCharacterId(challengeData.GetPyreHeartCharacterData().GetID());
        launchConditions.SetEnabledDlcs(saveManager.GetInstalledAndMetagameEnabledDLCs());

        return launchConditions;
    }

    /// <summary>
    /// Used by Initialize and FocusChallenge; the overload below also passes the direction of a
    /// next or previous press to SetVisible.
    /// </summary>
    private void RefreshChallengeSetVisibility()
    {
        if (saveManager != null)
        {
            challengeSelectionUI.SetVisible(currentChallengeSet == ChallengeSet.Standard, saveManager);
            challengeSelectionUIEchoes.SetVisible(currentChallengeSet == ChallengeSet.Echoes, saveManager);

            // Showing any non-Standard set counts as visiting the Echoes tab, which ends
            // TryDemoChallengeSetNavigationCoroutine at its next check.
            if (currentChallengeSet != ChallengeSet.Standard)
            {
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.VisitEchoesTabPage);
            }
        }
        
        TextMeshProHelper.SetLocKey(challengeSetTitleLabel, currentChallengeSet == ChallengeSet.Echoes ? echoesChallengeSetTitleLocKey : standardChallengeSetTitleLocKey);
    }

    /// <summary>
    /// Same as the overload above, except that it forwards isNextButton, which is true for next and
    /// false for previous.
    /// </summary>
    private void RefreshChallengeSetVisibility(bool isNextButton)
    {
        if (saveManager != null)
        {
            challengeSelectionUI.SetVisible(currentChallengeSet == ChallengeSet.Standard, isNextButton, saveManager);
            challengeSelectionUIEchoes.SetVisible(currentChallengeSet == ChallengeSet.Echoes, isNextButton, saveManager);

            if (currentChallengeSet != ChallengeSet.Standard)
            {
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.VisitEchoesTabPage);
            }
        }
        
        TextMeshProHelper.SetLocKey(challengeSetTitleLabel, currentChallengeSet == ChallengeSet.Echoes ? echoesChallengeSetTitleLocKey : standardChallengeSetTitleLocKey);
    }
    
    /// <summary>
    /// Polls every half second until the save manager exists, and exits once the Echoes one-time
    /// message has been seen. After three completed challenges, it waits for no screen that holds
    /// back tutorial prompts to be active. It then shows the prompt with a cutout around the set
    /// navigation.
    /// </summary>
    public IEnumerator TryDemoChallengeSetNavigationCoroutine()
    {
        while (true)
        {
            if (saveManager == null)
            {
                yield return CoreUtil.WaitForSecondsOrBreak(0.5f);
                continue;
            }

            if (saveManager.HasSeenOneTimeMessage(OneTimeMessage.VisitEchoesTabPage))
            {
                yield break;
            }
            
            if (saveManager.GetMetagameSave().GetCompletedSpChallengeCount() >= 3)
            {
                yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
                // The message is marked before the dialog opens, so a later Initialize exits at
                // the seen check instead of showing the prompt twice.
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.VisitEchoesTabPage);
                
                var dialogData = new Dialog.Data()
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.VisitEchoesTabPage),
                    anchor = Dialog.Anchor.Center,
                    showOverlay = false,
                    overlayBlocksInteraction = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                var cutoutData = new CutoutOverlay.Data()
                {
                    targetRectTransform = challengeSetNavigationTransform,
                    shape = CutoutOverlay.Shape.Rectangle,
                    outline = true,
                    pulse = true
                };
                yield return screenManager.WaitForDialog(dialogData, cutoutData, false);
                yield break;
            }
            
            yield return CoreUtil.WaitForSecondsOrBreak(0.5f);
        }
    }
    
    private void FadingInAfterLoadingComplete()
    {
        fadingInAfterLoadingComplete = true;
    }
    
    private IEnumerator WaitAndStartMusic()
    {
        // Music waits for the loading transition to start or for the loading screen to be idle,
        // whichever comes first.
        yield return new WaitUntil(()=>fadingInAfterLoadingComplete || !Loading.LoadingScreen.IsWorking());
        var balanceData = saveManager?.GetBalanceData();
        // Without save or balance data the music never starts, and the handle stays set until the
        // next Initialize or OnDestroy stops it.
        if (balanceData == null) yield break;

        yield return CoroutineHelper.DelayForTimeOrFrameEquivalent(balanceData.GetMusicStartAfterLoadScreenDelayTimeLongSecs());
        soundManager.PlayMusic("Outpost", balanceData.GetMusicStartAfterLoadScreenCrossFadeTimeSecs(), 0f);
        soundManager.TransitionToSnapshot("Base");
        // The coroutine clears its own handle once the music is running.
        _startMusicCoroutine = null;
    }

    public void CloseDialogs()
    {
        // Only the rewards panel is closed here, and only when it is open.
        if (this.challengeDetailsAndLaunchUI.GetChallengeRewardsUI().IsOpen)
        {
            this.challengeDetailsAndLaunchUI.GetChallengeRewardsUI().Close();
        }
    }

    /// <summary>
    /// The handlers are checked in order: both grids, the sidebar panel, the sidebar nav layer,
    /// back or close, next, then previous. The first handler that returns true consumes the input.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (challengeSelectionUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            challengeSelectionUIEchoes.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            challengeDetailsAndLaunchUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (sidebarNavLayer.ApplyScreenInput(triggeredMappingID))
        {
            return true;
        }

        // Either the back button or any close input leaves for the main menu. Music is muted first
        // only on platforms that report MuteMusicOnTransitions.
        if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) || InputHelper.IsCloseInput(triggeredMappingID))
        {
            screenTransition.SetActive(false);
            if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
            {
                soundManager.TransitionToSnapshot("Mute");
            }
            screenManager.ReturnToMainMenu();
            return true;
        }

        if (nextButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            int currentIndex = challengeSetOrder.IndexOf(currentChallengeSet);
            int targetIndex = (currentIndex + 1) % challengeSetOrder.Count;
            currentChallengeSet = challengeSetOrder[targetIndex];
            RefreshChallengeSetVisibility(true);
            return true;
        }

        if (previousButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            int currentIndex = challengeSetOrder.IndexOf(currentChallengeSet);
            int targetIndex = (currentIndex - 1 + challengeSetOrder.Count) % challengeSetOrder.Count;
            currentChallengeSet = challengeSetOrder[targetIndex];
            RefreshChallengeSetVisibility(false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Before initialization the request is stored for Initialize to apply. After it, Standard is
    /// searched before Echoes, and a challenge in neither set changes nothing.
    /// </summary>
    public void FocusChallenge(SpChallengeData challengeData)
    {
        if (!initialized)
        {
            challengeToFocus = challengeData;
            return;
        }

        if (challengeSelectionUI.ContainsChallenge(challengeData))
        {
            currentChallengeSet = ChallengeSet.Standard;
            RefreshChallengeSetVisibility();
            challengeSelectionUI.SelectChallenge(challengeData);
            return;
        }

        if (challengeSelectionUIEchoes.ContainsChallenge(challengeData))
        {
            currentChallengeSet = ChallengeSet.Echoes;
            RefreshChallengeSetVisibility();
            challengeSelectionUIEchoes.SelectChallenge(challengeData);
        }
    }
}
