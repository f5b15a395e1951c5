/*
 * Runs the challenge overview screen: two tabbed challenge lists, a join-by-share-code dialog,
 * create and back buttons, and music that starts after loading. The save manager arrives through
 * NewProviderAvailable and gates CanInitialize. Initialize then wires both sections' selection
 * callback to the details screen, selects the Featured tab and starts the music coroutine.
 * SetChallengeData hands one array to both sections, and each keeps its own category.
 * ApplyScreenInput routes input in priority order: the dialog first, then tabs, the bottom
 * buttons, and finally the visible section.
 */
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChallengeOverviewScreen : UIScreen {

    public enum Tab {
        Featured,
        Recent
    }

    [Header("ChallengeOverviewScreen")]
    [SerializeField, AssertNotNull] private GameUISelectableButton featuredChallengesButton;
    [SerializeField, AssertNotNull] private GameUISelectableButton recentlyViewedButton;
    [SerializeField, AssertNotNull] private Image featuredChallengeButtonBg;
    [SerializeField, AssertNotNull] private Image recentlyViewedButtonBg;
    [SerializeField, AssertNotNull] private ChallengesSection featuredChallengesSection;
    [SerializeField, AssertNotNull] private ChallengesSection recentChallengesSection;

    [Header("Bottom Buttons")]
    [SerializeField, AssertNotNull] private GameUISelectableButton backButton;
    [SerializeField, AssertNotNull] private GameUISelectableButton createChallengeButton;
    [SerializeField, AssertNotNull] private GameUISelectableButton joinChallengeButton;

    [Header("Join Popup")]
    [SerializeField, AssertNotNull] private EnterSharecodeDialog enterSharecodeDialog;

    private SaveManager saveManager;
    private Dialog waitingDialog;
    private CoroutineController startMusicCoroutine;

    public override ScreenName GetScreenName() {
        return ScreenName.ChallengeOverview;
    }

    public override Hud.State GetHudState() {
        return Hud.State.Hidden;
    }

    /// <summary>
    /// Takes the default selection from whichever section is visible, and returns null when neither
    /// is active.
    /// </summary>
    public override IGameUIComponent GetDefaultGameUISelectable() {
        IGameUIComponent defaultComponent = null;
        if (featuredChallengesSection.gameObject.activeSelf) {
            defaultComponent = featuredChallengesSection.GetDefaultGameUISelectable();
        } else if (recentChallengesSection.gameObject.activeSelf) {
            defaultComponent = recentChallengesSection.GetDefaultGameUISelectable();
        }
        return defaultComponent;
    }

    /// <summary>
    /// The loading-screen signal sets the flag that WaitAndStartMusic polls. OnDestroy removes the
    /// listener and stops a pending music coroutine.
    /// </summary>
    protected override void Start() {
        base.Start();
        LoadingScreen.TransitionStartingSignal.AddListener(FadingInAfterLoadingComplete);
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        startMusicCoroutine?.Stop();
        LoadingScreen.TransitionStartingSignal.RemoveListener(FadingInAfterLoadingComplete);
    }

    /// <summary>
    /// Initialization waits until a save manager has been mapped from a provider.
    /// </summary>
    protected override bool CanInitialize() {
        return base.CanInitialize()
               && saveManager != null;
    }

    protected override void Initialize() {
        Log.Info(LogGroups.Gameflow, $"Entered Challenge Overview");

        // Missing managers are only logged; the calls below still run and depend on both.
        if (saveManager == null || screenManager == null) {
            Log.Error(LogGroups.UI,
                $"Managers not fully available for {nameof(ChallengeOverviewScreen)}: " +
                $"saveManager? {saveManager != null} screenManager? {screenManager != null}");
        }
        base.Initialize();

        featuredChallengesSection.OnChallengeEntrySelected = OnChallengeEntrySelected;
        recentChallengesSection.OnChallengeEntrySelected = OnChallengeEntrySelected;
        enterSharecodeDialog.Initialize(screenManager, saveManager);
        saveManager.SetCustomChallengesLastSeen();
        SelectTab(Tab.Featured);

        // Stops any earlier music coroutine so that initializing again doesn't start a second one.
        startMusicCoroutine?.Stop();
        startMusicCoroutine = this.StartCoroutineController(WaitAndStartMusic());
    }

    /// <summary>
    /// Maps the provider onto saveManager; CanInitialize stays false until this has produced a
    /// non-null save manager.
    /// </summary>
    public override void NewProviderAvailable(IProvider newProvider) {
        base.NewProviderAvailable(newProvider);
        DepInjector.MapProvider(newProvider, ref saveManager);
    }

    private void FadingInAfterLoadingComplete() {
        fadingInAfterLoadingComplete = true;
    }

    private bool fadingInAfterLoadingComplete;
    
    private IEnumerator WaitAndStartMusic() {
        // Music waits for either the transition signal or the loading screen to stop working. It
        // then waits a delay from balance data before cross-fading into the outpost track.
        yield return new WaitUntil(() => fadingInAfterLoadingComplete || !LoadingScreen.IsWorking());

        BalanceData balanceData = saveManager.GetBalanceData();
        yield return CoroutineHelper.DelayForTimeOrFrameEquivalent(balanceData.GetMusicStartAfterLoadScreenDelayTimeLongSecs());
        soundManager.PlayMusic("Outpost", balanceData.GetMusicStartAfterLoadScreenCrossFadeTimeSecs());
        soundManager.TransitionToSnapshot("Base");

        // Clearing the field marks the coroutine as finished, so OnDestroy and Initialize have
        // nothing to stop.
        startMusicCoroutine = null;
    }

    /// <summary>
    /// Both sections receive the full array and filter it by their own category.
    /// </summary>
    public void SetChallengeData(ChallengeData[] challengeDatas) {
        featuredChallengesSection.SetChallenges(ChallengeData.Category.Featured, challengeDatas, saveManager,
            screenManager);
        recentChallengesSection.SetChallenges(ChallengeData.Category.Recent, challengeDatas, saveManager,
            screenManager);
    }

    private void ShowLoadingCustomChallengeDialog() {
        var dialogData = new Dialog.Data {
            content = "Message_CustomChallenge_Loading".Localize(),
            button1Text = "Cancel".Localize(),
            allowKeyToClose = false,
            dialogInstantiated = dialog => { waitingDialog = dialog; },
            callback1 = () => {
            },
        };

        screenManager.ShowDialog(dialogData);
    }

    /// <summary>
    /// Mutes music where the platform asks for it, shows a waiting dialog and opens the chosen
    /// challenge read-only (editable false).
    /// </summary>
    private void OnChallengeEntrySelected(ChallengeData challengeData) {
        if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions)) {
            soundManager.TransitionToSnapshot("Mute");
        }

        ShowLoadingCustomChallengeDialog();
        ViewChallengeDetails(challengeData, false);
    }

    private void ViewChallengeDetails(ChallengeData challengeData, bool editable) {
        screenManager.ShowChallengeDetailsScreen(screen => (screen as ChallengeDetailsScreen).SetChallenge(RunType.Share, challengeData, editable));
    }

    /// <summary>
    /// A new challenge starts from fresh starting conditions at ascension level 1 with all
    /// installed DLC enabled. The details screen opens it as editable.
    /// </summary>
    public void ShowChallengeCreationScreen(SaveManager saveManager, ScreenManager screenManager) {
        StartingConditions startingConditions = new StartingConditions();
        startingConditions.SetAscensionLevel(1);
        startingConditions.EnableAllInstalledDlc(saveManager);
        screenManager.ShowChallengeDetailsScreen(screen => (screen as ChallengeDetailsScreen).SetChallenge(RunType.Share, new ChallengeData(startingConditions), true));
    }

    /// <summary>
    /// Exactly one section is visible. Its tab button is made non-interactable so only the other
    /// tab can be pressed. The default selection is then refreshed for the list now shown.
    /// </summary>
    private void SelectTab(Tab tab) {
        featuredChallengesSection.gameObject.SetActive(tab == Tab.Featured);
        featuredChallengesButton.interactable = tab != Tab.Featured;
        recentChallengesSection.gameObject.SetActive(tab == Tab.Recent);
        recentlyViewedButton.interactable = tab != Tab.Recent;
        screenManager.SelectDefaultGameObject();
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID) {
        // The share-code dialog gets input first, so it takes the input while it is open.
        if (enterSharecodeDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            return true;

        // With two tabs, either direction toggles: Featured visible moves to Recent, and anything
        // else moves to Featured.
        if (triggeredMappingID == InputManager.Controls.TabLeft || triggeredMappingID == InputManager.Controls.TabRight) {
            Tab tab = Tab.Featured;
            if (featuredChallengesSection.gameObject.activeSelf) {
                tab = Tab.Recent;
            }

            SelectTab(tab);
            return true;
        }

        if (featuredChallengesButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            SelectTab(Tab.Featured);
            return true;
        }

        if (recentlyViewedButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            SelectTab(Tab.Recent);
            return true;
        }

        // The back button or any close input returns to the main menu after clearing the active
        // multiplayer run type.
        if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) ||
            InputHelper.IsCloseInput(triggeredMappingID)) {
            if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions)) {
                soundManager.TransitionToSnapshot("Mute");
            }
            AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
            screenManager.ShowScreen(ScreenName.MainMenu);

            return true;
        }

        if (joinChallengeButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            enterSharecodeDialog.Open();
            return true;
        }

        if (createChallengeButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions)) {
                soundManager.TransitionToSnapshot("Mute");
            }

            ShowChallengeCreationScreen(saveManager, screenManager);

            return true;
        }

        // Only the visible section handles input, so rows in the hidden tab can't be triggered.
        if (featuredChallengesSection.gameObject.activeSelf &&
            featuredChallengesSection.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            return true;

        if (recentChallengesSection.gameObject.activeSelf &&
            recentChallengesSection.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            return true;

        // Returning false leaves the input to the caller.
        return false;
    }
}
