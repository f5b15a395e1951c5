/*
 * Runs the run-setup menu, where the player picks a main clan and a sub clan with their champions,
 * a pyre heart, a covenant level and optional mutators before starting a run. Initialize reads the
 * last saved choices from saveManager and loads them into the info panels and dialogs, then starts
 * the music and intro-dialog coroutines. Child dialogs report changes through signals. The
 * handlers update the info panels and redraw the derived widgets: character displays, covenant
 * rank, win streaks and mutator icons. ApplyScreenInput offers each input to open dialogs and
 * panels first, then to the buttons. Start and back build StartingConditions from the panels and
 * the mutator list and save them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// Reports itself as ScreenName.RunSetup with the HUD hidden. Managers arrive through provider
/// mapping, and CanInitialize adds the requirement that saveManager, statusEffectManager and
/// gameStateManager are present.
/// </summary>
public sealed class RunSetupScreen : UIScreen
{
    /// <summary>
    /// Used only by RefreshMutators, to turn stored mutator ids into mutator data.
    /// </summary>
    [Header("RunSetupScreen"), SerializeField, AssertNotNull]
    private AllGameData allGameData;

    /// <summary>
    /// Supplies the class list and the pyre heart list. Their order matters because Initialize
    /// falls back to positions 0 and 1 when nothing is saved.
    /// </summary>
    [SerializeField, AssertNotNull]
    private BalanceData balanceData;

    /// <summary>
    /// Shown only while TryShowDialogueCoroutine waits on the story dialogue screens.
    /// </summary>
    [SerializeField, AssertNotNull]
    private GameObject blackOverlay;

    [Header("Clans"), SerializeField, AssertNotNull]
    private RunSetupClassLevelInfoUI mainClassInfo;

    [SerializeField, AssertNotNull]
    private RunSetupClassLevelInfoUI subClassInfo;

    [SerializeField, AssertNotNull]
    private RunSetupClanSelectionUI clanSelectionDialog;

    /// <summary>
    /// Pointer enter and exit on this element switch the cursor style. A card-preview input on it
    /// shows the cards of both clans.
    /// </summary>
    [SerializeField, AssertNotNull]
    private GameUISelectableButton championDisplayInteractable;

    [SerializeField, AssertNotNull]
    private GameObject championNameRoot;

    [SerializeField, AssertNotNull]
    private TextMeshProUGUI championNameLabel;

    [Header("Pyre Heart"), SerializeField, AssertNotNull]
    private PyreHeartInfoUI pyreHeartInfo;

    [SerializeField, AssertNotNull]
    private RunSetupPyreHeartSelectionUI pyreHeartSelectionDialog;

    [Header("Covenant Rank"), SerializeField, AssertNotNull]
    private CovenantSelectionUI covenantSelectionUI;

    /// <summary>
    /// Shows the normal win streak for the current covenant level. The true-final-boss streak is
    /// shown next to it only under the conditions in RefreshWinStreak.
    /// </summary>
    [SerializeField, AssertNotNull]
    private WinStreakUI winStreakUI;

    [SerializeField, AssertNotNull]
    private WinStreakUI trueFinalBossWinStreakUI;

    [SerializeField, AssertNotNull]
    private ClanCovenantRankUI clanCovenantRankUI;

    /// <summary>
    /// Active only while the mutator list is empty; see RefreshProgressionUI.
    /// </summary>
    [SerializeField, AssertNotNull]
    private GameObject covenantEnabledRoot;

    /// <summary>
    /// Active only when there is no normal win streak for the current level.
    /// </summary>
    [SerializeField, AssertNotNull]
    private GameObject covenantDisabledRoot;

    [SerializeField]
    [AssertNotNull]
    private RunSetupCovenantInfoUI covenantInfoUI;

    /// <summary>
    /// Visible only while at least one mutator id is held.
    /// </summary>
    [Header("Mutators"), SerializeField, AssertNotNull]
    private Transform mutatorOptionsParent;

    /// <summary>
    /// Each of the three option buttons pairs with the relic icon of the same number.
    /// RefreshMutators hides a button when its slot shows a chosen mutator.
    /// </summary>
    [SerializeField, AssertNotNull]
    private GameUISelectableButton mutatorOption1;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton mutatorOption2;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton mutatorOption3;

    [SerializeField, AssertNotNull]
    private RelicIconUI relicIconUI1;

    [SerializeField, AssertNotNull]
    private RelicIconUI relicIconUI2;

    [SerializeField, AssertNotNull]
    private RelicIconUI relicIconUI3;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton toggleEnableMutatorsButton;

    [SerializeField, AssertNotNull]
    private TextMeshProUGUI toggleEnableMutatorsButtonLabel;

    [SerializeField, AssertNotNull]
    private GameObject mutatorPreviewRoot;

    /// <summary>
    /// Filled with every chosen mutator, so mutators past the third appear only here.
    /// </summary>
    [SerializeField, AssertNotNull]
    private Component mutatorPreviewListRoot;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton editMutatorsButton;

    [SerializeField, AssertNotNull]
    private MutatorSelectionDialog mutatorSelectionDialog;

    [Header("Buttons"), SerializeField, AssertNotNull]
    private GameUISelectableButton startButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton mainClassButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton mainClassSwapChampionButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton subClassButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton subClassSwapChampionButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton pyreHeartButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton covenantButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton settingsButton;

    [Header("Bottom Buttons and Hints"), SerializeField, AssertNotNull]
    private GameUISelectableButton backButton;

    /// <summary>
    /// A hint shown only in navigation input mode, while a selected class button has its
    /// swap-champion action available.
    /// </summary>
    [SerializeField, AssertNotNull]
    private GameUISelectableButton swapChampionButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton zoomButton;

    /// <summary>
    /// Drives the first-time covenant choice and takes input and default selection while it is
    /// consuming inputs.
    /// </summary>
    [Header("FTUE"), SerializeField]
    private RunSetupFtueCovenantSelectionUI ftueCovenantSelectionDialog;
    
    /// <summary>
    /// Label key used while mutators are off. The remove key below is used while they are on.
    /// </summary>
    [SerializeField, LocalizedTextKey(false, true)]
    private string addMutatorsButtonTextKey = string.Empty;
    
    [SerializeField, LocalizedTextKey(false, true)]
    private string removeMutatorsButtonTextKey = string.Empty;
    
    [Header("Character Display"), SerializeField]
    private GameObject characterDisplayRoot;
    
    /// <summary>
    /// These three, plus the inherited soundManager, are filled and cleared by provider mapping, so
    /// any of them can be null between those calls.
    /// </summary>
    private SaveManager saveManager;
    private StatusEffectManager statusEffectManager;
    private GameStateManager gameStateManager;

    /// <summary>
    /// Found on first use under characterDisplayRoot, inactive children included, and reused after
    /// that.
    /// </summary>
    private ClassSelectCharacterDisplay[] characterDisplays;
    /// <summary>
    /// The last main champion whose name and cue were applied. Comparing against it stops the cue
    /// replaying when the same champion is refreshed.
    /// </summary>
    private ChampionData currentlySelectedMainChampion;
    /// <summary>
    /// Set once a champion cue has played. WaitAndStartMusic plays the initial cue only while this
    /// is still false.
    /// </summary>
    private bool alreadyPlayedInitialMainChampion;

    /// <summary>
    /// Working list of the chosen mutator ids. Initialize and HandleMutatorDialogClosed keep
    /// areMutatorsEnabled equal to "list not empty". ToggleEnableMutators flips the flag instead.
    /// </summary>
    private readonly List<string> mutatorIds = new();
    private bool areMutatorsEnabled;

    /// <summary>
    /// Reused buffer, cleared at each card-preview input. The CardDetails callback reads this same
    /// list object.
    /// </summary>
    private List<CardState> cardsToPreview = new List<CardState>();

    private CoroutineController showIntroDialogsCoroutine;

    private CoroutineController startMusicCoroutine;
    /// <summary>
    /// Set by the loading screen's transition signal. It lets WaitAndStartMusic continue before the
    /// loading screen has fully stopped working.
    /// </summary>
    private bool fadingInAfterLoadingComplete;

    public override ScreenName GetScreenName()
    {
        return ScreenName.RunSetup;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.Hidden;
    }

    protected override void Start()
    {
        base.Start();
        // Both clan panels share the same handlers. The panel passes itself in, so the handler can
        // tell main from sub.
        mainClassInfo.EditButtonTriggeredSignal.AddListener(HandleClanSelectionDialogOpened);
        mainClassInfo.ChampionSwapSelectedSignal.AddListener(HandleChampionSwapSelected);

        subClassInfo.EditButtonTriggeredSignal.AddListener(HandleClanSelectionDialogOpened);
        subClassInfo.ChampionSwapSelectedSignal.AddListener(HandleChampionSwapSelected);

        pyreHeartInfo.EditButtonTriggeredSignal.AddListener(HandlePyreHeartSelectionDialogOpened);

        clanSelectionDialog.ClanOptionsSelected.AddListener(HandleClanOptionsSelected);
        pyreHeartSelectionDialog.PyreHeartSelected.AddListener(HandlePyreHeartSelected);
        covenantSelectionUI.AscensionLevelChanged.AddListener(HandleAscensionLevelChanged);
        mutatorSelectionDialog.DialogClosedSignal.AddListener(HandleMutatorDialogClosed);

        // Every navigable control reports its highlight and selection changes here, so the hint
        // and preview visibility is recomputed on each focus move.
        startButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        mainClassButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        mainClassSwapChampionButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        subClassButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        subClassSwapChampionButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        pyreHeartButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        covenantButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        covenantSelectionUI.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        editMutatorsButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);

        // Removed again in OnDestroy, so the static signal does not call back into a destroyed
        // screen.
        LoadingScreen.TransitionStartingSignal.AddListener(FadingInAfterLoadingComplete);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // soundManager may have been unmapped by the time the screen is destroyed, so music is
        // stopped only if it is still there.
        if (soundManager != null)
        {
            soundManager.StopMusic(0.25f);
        }

        mainClassInfo.EditButtonTriggeredSignal.RemoveListener(HandleClanSelectionDialogOpened);
        subClassInfo.EditButtonTriggeredSignal.RemoveListener(HandleClanSelectionDialogOpened);
        pyreHeartInfo.EditButtonTriggeredSignal.RemoveListener(HandlePyreHeartSelectionDialogOpened);
        clanSelectionDialog.ClanOptionsSelected.RemoveListener(HandleClanOptionsSelected);
        pyreHeartSelectionDialog.PyreHeartSelected.RemoveListener(HandlePyreHeartSelected);
        covenantSelectionUI.AscensionLevelChanged.RemoveListener(HandleAscensionLevelChanged);
        mutatorSelectionDialog.DialogClosedSignal.RemoveListener(HandleMutatorDialogClosed);
        startButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        mainClassButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        mainClassSwapChampionButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        subClassButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        subClassSwapChampionButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        pyreHeartButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        covenantButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        covenantSelectionUI.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        editMutatorsButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        // Stops a pending music start so it cannot play after the screen is gone.
        startMusicCoroutine?.Stop();

        LoadingScreen.TransitionStartingSignal.RemoveListener(FadingInAfterLoadingComplete);
    }

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        // Each call offers the new provider to one field. The same four fields are cleared in
        // ProviderRemoved.
        DepInjector.MapProvider(newProvider, ref saveManager);
        DepInjector.MapProvider(newProvider, ref soundManager);
        DepInjector.MapProvider(newProvider, ref gameStateManager);
        DepInjector.MapProvider(newProvider, ref statusEffectManager);
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);
        DepInjector.UnmapProvider(removeProvider, ref saveManager, null);
        DepInjector.UnmapProvider(removeProvider, ref soundManager, null);
        DepInjector.UnmapProvider(removeProvider, ref gameStateManager, null);
        DepInjector.UnmapProvider(removeProvider, ref statusEffectManager, null);
    }

    protected override bool CanInitialize()
    {
        // Initialization is held back until the three managers it reads are all mapped.
        return base.CanInitialize() && saveManager != null && statusEffectManager != null && gameStateManager != null;
    }

    protected override void Initialize()
    {
        Log.Info(LogGroups.Gameflow, "Entered Run Setup");
        base.Initialize();

        // Without these managers the screen stays unpopulated and no coroutines start.
        if (saveManager == null || gameStateManager == null)
        {
            return;
        }

        // Runs before any saved selection or class level is read.
        saveManager.CheckForNewUnlocks();

        var classDatas = balanceData.GetClassDatas();
        // With no saved choice, main defaults to the first class and sub to the second. The class
        // list therefore needs at least two entries.
        var mainClassId = saveManager.GetLastSelectedClass() ?? classDatas[0].GetID();
        var subClassId = saveManager.GetLastSelectedSubClass() ?? classDatas[1].GetID();
        int mainChampionIndex = saveManager.GetLastSelectedMainChampionIndex();
        int subChampionIndex = saveManager.GetLastSelectedSubChampionIndex();
        var mainClassLevel = saveManager.GetClassLevelInMetagame(mainClassId);
        var mainClassXP = saveManager.GetClassXP(mainClassId);
        var subClassLevel = saveManager.GetClassLevelInMetagame(subClassId);
        var subClassXP = saveManager.GetClassXP(subClassId);

        // Check for bad data (same class selected for both) and reset if needed
        if (mainClassId == subClassId && !mainClassId.StartsWith("random"))
        {
            // If same class is selected for both, select a different one for the main
            for (int i = 0; i < classDatas.Count; i++)
            {
                // Picks the first class whose id differs from the duplicate. Example: main and sub
                // are both "X" and the list is ["X","Y",…]; main becomes "Y" and sub stays "X".
                // Two random slots are allowed, so ids starting with "random" skip this.
                if (mainClassId != classDatas[i].GetID())
                {
                    mainClassId = classDatas[i].GetID();
                    break;
                }
            }
        }

        // Random ids, and ids missing from the list, are not found and fall back to index 0. For
        // random slots that index is only used for the character display.
        int mainClassIndex = classDatas.FindIndex(cd => cd.GetID() == mainClassId);
        if (mainClassIndex == -1) { mainClassIndex = 0; } // This handles random

        int subClassIndex = classDatas.FindIndex(cd => cd.GetID() == subClassId);
        if (subClassIndex == -1) { subClassIndex = 0; } // Handles random

        var pyreHeartCharacters = balanceData.GetPyreHeartCharacterDatas();

        // A missing saved pyre defaults to the first entry's id. An id that is not in the list,
        // including "random", falls back to entry 1. A saved "random" then gets a null pyre panel
        // instead, because the check below compares exactly against "random".
        string pyreHeartCharacterData = saveManager.GetLastSelectedPyreHeart() ?? pyreHeartCharacters[0].GetID();
        int pyreHeartCharacterIndex = pyreHeartCharacters.FindIndex(cd => cd.GetID() == pyreHeartCharacterData);
        if (pyreHeartCharacterIndex == -1) { pyreHeartCharacterIndex = 1; }
        bool isMainClassRandom = mainClassId.StartsWith("random");
        bool isSubClassRandom = subClassId.StartsWith("random");
        // A random slot gets null class data plus its random id. A concrete slot gets its class
        // data and an empty random id. CreateStartingConditions later reads these back in the same
        // way.
        mainClassInfo.Initialize(isMainClassRandom ? null : classDatas[mainClassIndex], isMainClassRandom ? mainClassId : "", mainChampionIndex, mainClassLevel, saveManager, screenManager);
        subClassInfo.Initialize(isSubClassRandom ? null : classDatas[subClassIndex], isSubClassRandom ? subClassId : "", subChampionIndex, subClassLevel, saveManager, screenManager);
        pyreHeartInfo.Initialize(pyreHeartCharacterData == "random" ? null : pyreHeartCharacters[pyreHeartCharacterIndex], true);

        mutatorSelectionDialog.Initialize(saveManager);
        covenantSelectionUI.Initialize(saveManager);
        covenantInfoUI.Initialize(saveManager);

        saveManager.GetMetagameSave().GetMaxAscensionLevel(false);

        // Reset before the delayed-sfx character setup, so the main champion's cue is played by
        // WaitAndStartMusic once the music has started.
        this.alreadyPlayedInitialMainChampion = false;

        // A random main passes a null champion, so the displays show their fallback pose.
        InitializeCharacters(isMainClassRandom ? null : classDatas[mainClassIndex].GetChampionData(mainChampionIndex),
            mainClassIndex, mainChampionIndex, true);

        var metagameSave = saveManager.GetMetagameSave();

        // The mutator toggle exists only after the player has reached a covenant level above 0.
        // Otherwise it is hidden.
        if (metagameSave.GetMaxAscensionLevel(false) > 0)
        {
            toggleEnableMutatorsButtonLabel.SetTextSafe(addMutatorsButtonTextKey.Localize());
        }
        else
        {
            toggleEnableMutatorsButton.gameObject.SetActive(false);
        }
        
        // Mutators start enabled only if the last saved mutator list is non-empty, in which case
        // the label switches to the remove text.
        var anyMutatorOptions = metagameSave.lastSelectedMutatorIDs.Count > 0;
        mutatorOptionsParent.gameObject.SetActive(anyMutatorOptions);
        mutatorPreviewRoot.SetActive(false);

        areMutatorsEnabled = anyMutatorOptions;
        mutatorIds.Clear();
        if (areMutatorsEnabled)
        {
            mutatorIds.AddRange(metagameSave.lastSelectedMutatorIDs);
            toggleEnableMutatorsButtonLabel.SetTextSafe(removeMutatorsButtonTextKey.Localize());
        }

        // These refreshes read mutatorIds and the covenant level, so they must run after the list
        // has been filled above.
        RefreshProgressionUI();
        RefreshWinStreak();
        RefreshMutators();
        RefreshClanCovenantUI();

        RefreshCharacters(true);

        // Clears the flag and replaces any running music coroutine, so that re-initializing never
        // starts two music waits.
        fadingInAfterLoadingComplete = false;
        startMusicCoroutine?.Stop();
        startMusicCoroutine = this.StartCoroutineController(WaitAndStartMusic());

        // Syncs the hints, previews and toggle visibility with the focus state right away, without
        // waiting for the first focus change.
        OnMainNavButtonsStateChanged();

        showIntroDialogsCoroutine?.Stop();
        // Restarted on each initialize. SetScreenActive(false) also stops it.
        showIntroDialogsCoroutine = this.StartCoroutineController(ShowIntroDialogsCoroutine());

        // In navigation mode the toggle shows its locked-in-demo indicator. OnInputModeChanged
        // keeps this in step with later mode switches.
        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            toggleEnableMutatorsButton.TrySetLockedInDemoIndicatorVisible(true);
        }
        TryShowZoomButton();
    }

    private IEnumerator TryShowDialogueCoroutine()
    {
        // Covers the screen for as long as the story dialogue screens are shown, and uncovers it
        // afterwards.
        blackOverlay.SetActive(true);
        yield return screenManager.TryShowStoryDialogueScreens(DLC.None, GetScreenName());
        blackOverlay.SetActive(false);
    }

    private void FadingInAfterLoadingComplete()
    {
        fadingInAfterLoadingComplete = true;
    }

    private IEnumerator WaitAndStartMusic()
    {
        // Proceeds once the loading transition has begun or the loading screen is no longer
        // working, whichever comes first.
        yield return new WaitUntil(() => fadingInAfterLoadingComplete || !LoadingScreen.IsWorking(true));
        var balanceData = saveManager.GetBalanceData();
        yield return CoroutineHelper.DelayForTimeOrFrameEquivalent(balanceData.GetMusicStartAfterLoadScreenDelayTimeShortSecs(), 60f);
        // The initial main-champion cue follows the music start, unless a selection change already
        // played a cue.
        soundManager.PlayMusic("CharacterSelect", balanceData.GetMusicStartAfterLoadScreenCrossFadeTimeSecs(), 0f);
        if (!alreadyPlayedInitialMainChampion)
        {
            PlayChampionSelectedCue(currentlySelectedMainChampion);
        }

        // Clears its own controller so that later Stop calls find nothing left to stop.
        this.startMusicCoroutine = null;
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        // While the FTUE covenant dialog holds input, focus goes to it. Otherwise it goes to the
        // main clan button.
        if (ftueCovenantSelectionDialog.IsConsumingInputs())
        {
            return ftueCovenantSelectionDialog.GetDefaultGameUISelectable();
        }

        return mainClassButton.GetGameUIComponent();
    }

    public override void SetScreenActive(bool active)
    {
        base.SetScreenActive(active);
        if (!active)
        {
            showIntroDialogsCoroutine?.Stop();
            // Leaving the screen queues the unload of the RunSetup asset layer. Back and start
            // both call this before navigating away.
            LoadingScreen.AddTask(new UnloadClassSelectionAssets(AssetLoadingManager.LoadLayer.RunSetup, null), true);
        }
    }

    public override void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        base.OnInputModeChanged(deviceID, previousdeviceID);

        toggleEnableMutatorsButton.TrySetLockedInDemoIndicatorVisible(InputManager.Inst.currentInputModeUsesNavigation);
        TryShowZoomButton();
    }

    private IEnumerator ShowIntroDialogsCoroutine()
    {
        // Order: story dialogue, then the one-time covenant intro, then the one-time pyre heart
        // unlock message. Each step waits for the previous one.
        Log.Assert(gameStateManager != null && saveManager != null && screenManager != null);
        if (gameStateManager == null || saveManager == null)
        {
            yield break;
        }
        if (screenManager == null)
        {
            yield break;
        }
        yield return TryShowDialogueCoroutine();

        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.RunSetupIntro))
        {
            // The toggle stays hidden for the length of the FTUE and is shown again afterwards.
            toggleEnableMutatorsButton.gameObject.SetActive(false);

            // Marked as seen before the FTUE runs. If the coroutine is stopped partway, the intro
            // is still not shown again.
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.RunSetupIntro);

            // Both FTUE choices go through HandleAscensionLevelChanged, so the covenant dropdown,
            // the FTUE dialog and the save all receive the same level.
            ftueCovenantSelectionDialog.OnSelectedCov0 = () => HandleAscensionLevelChanged(0);
            ftueCovenantSelectionDialog.OnSelectedCov1 = () => HandleAscensionLevelChanged(1);
            ftueCovenantSelectionDialog.SetAscensionLevel(saveManager.GetAscensionLevel());

            yield return ftueCovenantSelectionDialog.FtueCoroutine(screenManager);

            toggleEnableMutatorsButton.gameObject.SetActive(true);
            screenManager.SelectDefaultGameObject(false, false, true);
        }

        // Shown once, only after at least one pyre is unlocked, and only after any screen that
        // delays FTUE messages has closed.
        if (saveManager.HasSeenOneTimeMessage(OneTimeMessage.UnlockedFirstPyreHeart) == false && saveManager.GetMetagameSave().HasPlayerUnlockedAnyPyres())
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());

            // The FTUE-active state lasts until the using block ends, which is after the dialog
            // has been dismissed.
            using (new GameStateManager.FtueSequenceActive().SetActive())
            {
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.UnlockedFirstPyreHeart);
                saveManager.GetMetagameSave().UnlockFeature(MetagameSaveData.UnlockedFeature.PyreHeart);
                // The dialog is anchored to the right with no blocking overlay, and a rectangular
                // cutout highlights the pyre heart panel.
                yield return screenManager.WaitForDialog(new Dialog.Data()
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.UnlockedFirstPyreHeart),
                    anchor = Dialog.Anchor.Right,
                    showOverlay = false,
                    overlayBlocksInteraction = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                },
                new CutoutOverlay.Data
                {
                    targetRectTransform = pyreHeartInfo.GetComponent<RectTransform>(),
                    shape = CutoutOverlay.Shape.Rectangle
                }, false);
            }
        }
    }

    /// <summary>
    /// Returns the new enabled state. A true result tells ApplyScreenInput to open the mutator
    /// dialog. With no covenant level above 0 it changes nothing and returns false. Example:
    /// enabled with ["a","b"] gives an empty list, a cleared saved list, the add label, the flag
    /// false and a false result.
    /// </summary>
    private bool ToggleEnableMutators(SaveManager saveManager)
    {
        var metagameSave = saveManager.GetMetagameSave();

        var hasMutatedRuns = metagameSave.GetMaxAscensionLevel(false) > 0;
        if (hasMutatedRuns == false)
        {
            return false;
        }

        // The list is emptied in both directions. Turning mutators on refills it from the saved
        // last selection, which may itself be empty.
        mutatorIds.Clear();

        if (areMutatorsEnabled == false)
        {
            toggleEnableMutatorsButtonLabel.SetTextSafe(removeMutatorsButtonTextKey.Localize());
            mutatorIds.AddRange(metagameSave.lastSelectedMutatorIDs);
        }
        else
        {
            toggleEnableMutatorsButtonLabel.SetTextSafe(addMutatorsButtonTextKey.Localize());

            // Turning mutators off also erases the saved last selection, so it will not come back
            // on the next visit.
            metagameSave.ClearLastSelectedMutatorIDs();

            // The edit button is about to be hidden, so focus moves to the main clan button
            // instead of staying on a hidden control.
            if (editMutatorsButton.IsCurrentlyHighlighted() || editMutatorsButton.IsCurrentlySelected())
            {
                mainClassButton.Select();
            }

            mutatorOptionsParent.gameObject.SetActive(false);

            RefreshProgressionUI();
            RefreshWinStreak();
        }

        RefreshMutators();
        areMutatorsEnabled = !areMutatorsEnabled;

        return areMutatorsEnabled;
    }

    /// <summary>
    /// Receives the panel whose edit action fired. That panel supplies the current class, random id
    /// and main/sub role to the dialog.
    /// </summary>
    private void HandleClanSelectionDialogOpened(RunSetupClassLevelInfoUI classUI)
    {
        if (saveManager == null)
        {
            // If the screen cannot open the dialog, it makes both clan buttons interactable again
            // before logging.
            mainClassButton.interactable = true;
            subClassButton.interactable = true;
            Debug.LogError("saveManager is null. Cannot open ClanSelectionDialog.");
            return;
        }

        var allClassDatas = balanceData.GetClassDatas();
        var classOptions = new List<ClassData>();
        
        // Classes that are not crew are always offered. Crew classes are offered only once the
        // Crew feature is unlocked.
        foreach (var se in allClassDatas)
        {
            if (!se.IsCrew())
            {
                classOptions.Add(se);
            }
            else if (se.IsCrew() && saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
            {
                classOptions.Add(se);
            }
        }
        
        clanSelectionDialog.Open(classUI.ClassData, classUI.RandomId, classUI.IsMainClass,
            classOptions, saveManager);
        // The zoom button and the mutator toggle are hidden while the dialog is open.
        // OnMainNavButtonsStateChanged brings the toggle back once no dialog is open.
        HideZoomButton();

        toggleEnableMutatorsButton.gameObject.SetActive(false);
    }

    private void HandlePyreHeartSelectionDialogOpened(CharacterData currentPyreHeartData)
    {
        if (saveManager == null)
        {
            pyreHeartButton.interactable = true;
            Debug.LogError("saveManager is null. Cannot open PyreHeartSelectionDialog.");
            return;
        }

        // Unlike the clan options, every pyre heart in the balance data is offered, with no unlock
        // filtering here.
        var metagamePyreHeartOptions = balanceData.GetPyreHeartCharacterDatas();
        pyreHeartSelectionDialog.Open(currentPyreHeartData, metagamePyreHeartOptions, saveManager);
        HideZoomButton();

        toggleEnableMutatorsButton.gameObject.SetActive(false);
    }

    private void OnMainNavButtonsStateChanged()
    {
        // The covenant info panel is visible while either the covenant button or its dropdown has
        // focus. Rank listings are recomputed only when the panel will be shown.
        var covenantButtonActive = covenantButton.IsCurrentlyHighlighted() || covenantButton.IsCurrentlySelected();
        var covenantDropdownActive = covenantSelectionUI.IsCurrentlyHighlightedOrSelected();
        var covenantInfoActive = covenantButtonActive || covenantDropdownActive;

        if (covenantInfoActive && saveManager != null)
        {
            covenantInfoUI.UpdateRankListings(saveManager, mainClassInfo, subClassInfo);
        }

        covenantInfoUI.SetVisible(covenantInfoActive);

        var editMutatorsSelected = editMutatorsButton.IsCurrentlyHighlighted() || editMutatorsButton.IsCurrentlySelected();
        mutatorPreviewRoot.SetActive(editMutatorsSelected);
        
        var usingNavigation = InputManager.Inst.currentInputModeUsesNavigation;
        var mainClassInfoActive = mainClassButton.IsCurrentlySelected() && mainClassInfo.IsSwapChampionButtonActive();
        var subClassInfoActive = subClassButton.IsCurrentlySelected() && subClassInfo.IsSwapChampionButtonActive();
        // Shown only in navigation mode, and only when a selected clan button's panel has its
        // swap-champion action available.
        swapChampionButton.gameObject.SetActive(usingNavigation && (mainClassInfoActive || subClassInfoActive));
        
        TryShowZoomButton();
        
        // The mutator toggle is hidden while any of the four dialogs is open.
        toggleEnableMutatorsButton.gameObject.SetActive(!clanSelectionDialog.IsOpen && !mutatorSelectionDialog.IsOpen && !pyreHeartSelectionDialog.IsOpen && !ftueCovenantSelectionDialog.IsOpen);
    }

    /// <summary>
    /// Builds the run parameters from the panels' current state, not from the save. Returns default
    /// when saveManager is missing.
    /// </summary>
    private StartingConditions CreateStartingConditions()
    {
        Log.Assert(saveManager != null);
        if (saveManager == null)
        {
            return default;
        }

        // Class id priority: the panel's class data id, then its non-empty random id, then
        // "random".
        var mainClassId = !string.IsNullOrEmpty(mainClassInfo.RandomId) ? mainClassInfo.RandomId : "random";
        var subClassId = !string.IsNullOrEmpty(subClassInfo.RandomId) ? subClassInfo.RandomId : "random";
        var pyreId = "random";

        if (mainClassInfo.ClassData != null)
        {
            mainClassId = mainClassInfo.ClassData.GetID();
        }

        if (subClassInfo.ClassData != null)
        {
            subClassId = subClassInfo.ClassData.GetID();
        }

        var startingConditions = new StartingConditions();
        // The champion index comes from each panel even when that slot is random.
        startingConditions.SetMainClass(mainClassId, mainClassInfo.ChampionIndex, "");
        startingConditions.SetSubClass(subClassId, subClassInfo.ChampionIndex, "");
        startingConditions.SetClassLevelsAndUnlocks(saveManager.CreateStartingConditionClassLevelsAndUnlocks());

        if (pyreHeartInfo.PyreHeartCharacterData != null)
        {
            pyreId = pyreHeartInfo.PyreHeartCharacterData.GetID();
        }

        // The second argument is "random" only for a random pyre, and empty otherwise.
        startingConditions.SetPyreCharacterId(pyreId, pyreId == "random" ? pyreId : "");
        startingConditions.SetAscensionLevel(covenantSelectionUI.CurrentLevel);
        // Mutator ids are added only while mutators are enabled. A disabled state with leftover
        // ids contributes none.
        if (areMutatorsEnabled)
        {
            startingConditions.SetMutatorIds(mutatorIds);
        }

        startingConditions.SetEnabledDlcs(saveManager.GetInstalledAndMetagameEnabledDLCs());

        return startingConditions;
    }

    /// <summary>
    /// Applies a clan picked in the dialog to the panel it was opened for.
    /// </summary>
    private void HandleClanOptionsSelected(bool isMainClass,
        RunSetupClanSelectionLayoutUI.ClanOptionData newClanOptionData)
    {
        var classLevelInfoToUpdate = isMainClass ? mainClassInfo : subClassInfo;
        var otherClassInfo = !isMainClass ? mainClassInfo : subClassInfo;

        // A null option is not random, so it falls through to SetClass with null data and level 0.
        if (newClanOptionData?.IsRandom == true)
        {
            classLevelInfoToUpdate.SetClassRandom(newClanOptionData.randomId);
        }
        else if (saveManager != null)
        {
            var newClass = newClanOptionData != null ? newClanOptionData.clanData : null;
            var newClassLevel = 0;
            if (newClass != null)
            {
                newClassLevel = saveManager.GetClassLevelInMetagame(newClass.GetID());

                // Picking the class the other slot already holds swaps them. Example: main A, sub
                // B, choose B for main. Sub becomes A at A's level and keeps its own champion
                // index, and main becomes B. If this slot was random, the other slot becomes
                // random.
                if (otherClassInfo.ClassData == newClass)
                {
                    var oldClass = classLevelInfoToUpdate.ClassData;
                    if (oldClass != null)
                    {
                        var oldClassLevel = saveManager.GetClassLevelInMetagame(oldClass.GetID());
                        otherClassInfo.SetClass(oldClass, oldClassLevel, otherClassInfo.ChampionIndex);
                    }
                    else
                    {
                        otherClassInfo.SetClassRandom("random");
                    }
                }
            }

            classLevelInfoToUpdate.SetClass(newClass, newClassLevel, classLevelInfoToUpdate.ChampionIndex);
        }

        // Not delaying sfx here means a new main champion's cue plays at once.
        RefreshCharacters(false);
        RefreshClanCovenantUI();
        RefreshWinStreak();
        
        this.mainClassInfo.ShowCardPreview();
        this.subClassInfo.ShowCardPreview();
    }

    /// <summary>
    /// Only the champion changed, so the win streak, which depends on the covenant level, is left
    /// as is.
    /// </summary>
    private void HandleChampionSwapSelected(RunSetupClassLevelInfoUI runSetupClassLevelInfo)
    {
        RefreshCharacters(false);
        RefreshClanCovenantUI();
        
        this.mainClassInfo.ShowCardPreview();
        this.subClassInfo.ShowCardPreview();
    }

    private void HandlePyreHeartSelected(
        RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData pyreOptionData)
    {
        if (saveManager == null)
        {
            return;
        }

        // Restores the pyre heart button, which the dialog flow leaves non-interactable. Also runs
        // for a null option, which clears the pyre.
        pyreHeartButton.interactable = true;
        if (pyreOptionData != null && pyreOptionData.IsRandom)
        {
            pyreHeartInfo.SetRandomPyreHeart();
        }
        else
        {
            pyreHeartInfo.Set(pyreOptionData != null ? pyreOptionData.pyreCharacterData : null, true);
        }
    }

    /// <summary>
    /// The dialog's result replaces the list. Closing with nothing chosen turns mutators off and
    /// switches back to the add label.
    /// </summary>
    private void HandleMutatorDialogClosed(IReadOnlyList<string> chosenMutators)
    {
        // Re-enables the edit button that ApplyScreenInput disabled when the dialog opened.
        editMutatorsButton.interactable = true;
        mutatorIds.Clear();
        mutatorIds.AddRange(chosenMutators);

        areMutatorsEnabled = mutatorIds.Count > 0;
        toggleEnableMutatorsButtonLabel.SetTextSafe(areMutatorsEnabled ? removeMutatorsButtonTextKey.Localize() : addMutatorsButtonTextKey.Localize());

        RefreshProgressionUI();
        RefreshWinStreak();
        RefreshMutators();
        OnMainNavButtonsStateChanged();
    }

    private void StartRun()
    {
        if (saveManager == null || gameStateManager == null)
        {
            return;
        }

        // Choices are saved before the run starts. A non-empty mutator list makes the run Custom.
        SaveState();
        // The run type follows the list contents. ToggleEnableMutators empties the list when
        // mutators are turned off, so a disabled state gives a Class run.
        var runType = this.mutatorIds.Count > 0 ? RunType.Custom : RunType.Class;
        // Starting conditions are rebuilt here after SaveState has built and saved its own copy.
        // The last argument is true while the FTUE scenario is still unseen.
        gameStateManager.StartRun(runType, null, CreateStartingConditions(), !saveManager.GetHasSeenFtueScenario());
    }

    /// <summary>
    /// The single path for covenant level changes. It comes from the dropdown signal and from the
    /// FTUE choices, and keeps both widgets and the save in step.
    /// </summary>
    private void HandleAscensionLevelChanged(int level)
    {
        if (saveManager == null)
        {
            return;
        }

        covenantSelectionUI.SetLevel(level);
        ftueCovenantSelectionDialog.SetAscensionLevel(level);

        saveManager.SetAscensionLevel(level);
        RefreshWinStreak();
        RefreshClanCovenantUI();
    }

    /// <summary>
    /// Saves the current selections and covenant level. Runs on back and before each run starts, so
    /// the next visit to this screen starts from them.
    /// </summary>
    private void SaveState()
    {
        if (saveManager != null)
        {
            var startingConditions = CreateStartingConditions();
            saveManager.SetClassSelectState(startingConditions, true, false);
            saveManager.SetAscensionLevel(covenantSelectionUI.CurrentLevel);
            saveManager.GetMetagameSave().SetCurrentAscensionLevel(covenantSelectionUI.CurrentLevel);
            saveManager.SetEquippedPyreCharacterData(startingConditions.PyreOriginalCharacterId);
        }
    }

    /// <summary>
    /// Updates the main champion's name and cue, then points every character display at the class
    /// and champion pair.
    /// </summary>
    private void InitializeCharacters(ChampionData mainChampionData, int mainClassIndex, int mainChampionIndex, bool delaySfx)
    {
        var displayClass = mainClassIndex;
        var displayChampionIndex = mainChampionIndex;

        // Name and cue change only when a different, non-null champion arrives. With delaySfx the
        // champion is recorded but its cue waits for WaitAndStartMusic.
        if (mainChampionData != null && currentlySelectedMainChampion != mainChampionData)
        {
            currentlySelectedMainChampion = mainChampionData;
            if (!delaySfx)
            {
                PlayChampionSelectedCue(mainChampionData);
            }

            championNameLabel.SetTextSafe(mainChampionData.championCardData.GetNameKey().Localize());
        }

        if (characterDisplays == null)
        {
            characterDisplays = characterDisplayRoot.GetComponentsInChildren<ClassSelectCharacterDisplay>(true);
        }

        // A null champion, as with a random main, makes the displays use class index 12 and
        // champion 0 instead of the given indices.
        if (mainChampionData == null)
        {
            displayClass = 12;
            displayChampionIndex = 0;
        }

        foreach (var characterDisplay in characterDisplays)
        {
            characterDisplay.RefreshForClasses(displayClass, displayChampionIndex);
        }
    }

    /// <summary>
    /// Does nothing for null. Otherwise marks the initial cue as played, which stops
    /// WaitAndStartMusic from playing it again.
    /// </summary>
    private void PlayChampionSelectedCue(ChampionData championData)
    {
        if (championData != null)
        {
            soundManager.PlaySfx(championData.championSelectedCue);
            alreadyPlayedInitialMainChampion = true;
        }
    }

    /// <summary>
    /// Reads the class and champion straight from the panels and redraws the character displays and
    /// the champion name.
    /// </summary>
    private void RefreshCharacters(bool delaySfx)
    {
        var classDatas = balanceData.GetClassDatas();

        var mainClassData = mainClassInfo.ClassData;
        var subClassData = subClassInfo.ClassData;

        var mainClassId = mainClassData?.GetID() ?? "random";
        var subClassId = subClassData?.GetID() ?? "random";

        // A random main resolves to index 0 here. InitializeCharacters then replaces it with the
        // fallback, because the champion is null.
        int mainClassIndex = classDatas.FindIndex(cd => cd.GetID() == mainClassId);
        if (mainClassIndex == -1) { mainClassIndex = 0; } // This handles random

        int subClassIndex = classDatas.FindIndex(cd => cd.GetID() == subClassId);

        var mainChampionIndex = mainClassInfo.ChampionIndex;
        var subChampionIndex = subClassInfo.ChampionIndex;

        var mainChampionData = mainClassInfo?.ClassData?.GetChampionData(mainChampionIndex);
        var subChampionData = subClassInfo?.ClassData?.GetChampionData(subChampionIndex);

        InitializeCharacters(mainChampionData, mainClassIndex, mainChampionIndex, delaySfx);

        // The name plate appears only when the main slot has a concrete champion. A random main
        // shows it empty and hidden.
        if (mainChampionData != null)
        {
            championNameRoot.SetActive(true);
            championNameLabel.SetTextSafe(mainChampionData.championCardData.GetNameKey().Localize());
        }
        else
        {
            championNameRoot.SetActive(false);
            championNameLabel.SetTextSafe(string.Empty);
        }
    }

    private void RefreshMutators()
    {
        // Ids that allGameData cannot resolve are dropped. The slot positions below index the
        // resolved list, so an unknown id moves the later mutators forward.
        var chosenMutatorDatas = mutatorIds.Select(id => allGameData.FindMutatorData(id)).Where(rd => rd != null).Select(rd => (RelicData)rd).ToList();

        // Resets all three slots to the button state first, so slots left over from a longer
        // earlier list are restored.
        mutatorOption1.gameObject.SetActive(true);
        mutatorOption2.gameObject.SetActive(true);
        mutatorOption3.gameObject.SetActive(true);

        relicIconUI1.Clear();
        relicIconUI2.Clear();
        relicIconUI3.Clear();

        GameObjectUtil.PopulateViewList<RelicData, MutatorPreviewItemUI>(mutatorPreviewListRoot, chosenMutatorDatas);

        // Only the first three resolved mutators get a slot. Example: with two, slots 0 and 1 hide
        // their buttons and show icons, and slot 2 keeps its button with a cleared icon. A fourth
        // maps to null and appears only in the preview list.
        for (var i = 0; i < chosenMutatorDatas.Count; i++)
        {
            if (chosenMutatorDatas[i] is MutatorData md)
            {
                var mutatorSelectableButton = i switch
                {
                    0 => mutatorOption1,
                    1 => mutatorOption2,
                    2 => mutatorOption3,
                    _ => null
                };
                var relicIconUI = i switch
                {
                    0 => relicIconUI1,
                    1 => relicIconUI2,
                    2 => relicIconUI3,
                    _ => null
                };
            
                if (mutatorSelectableButton != null)
                {
                    mutatorSelectableButton.gameObject.SetActive(false); //Hiding the old version of the UI for the mutators that were selected.
                }
                if (relicIconUI != null)
                {
                    relicIconUI.gameObject.SetActive(true);
                    relicIconUI.Set(md, i);
                }
            }
        }

        // Visibility uses the raw id count, so the edit button still appears when every id failed
        // to resolve.
        mutatorOptionsParent.gameObject.SetActive(mutatorIds.Count > 0);
        editMutatorsButton.gameObject.SetActive(mutatorIds.Count > 0);
        editMutatorsButton.interactable = mutatorIds.Count > 0;
    }

    private void RefreshWinStreak()
    {
        if (saveManager == null) { return; }
        // Both streaks are read for the dropdown's current level. The second argument picks the
        // true-final-boss streak.
        var normalRunWinStreak = saveManager.GetMetagameSave().GetCurrentWinStreakForLevel(covenantSelectionUI.CurrentLevel, false);
        winStreakUI.Refresh(normalRunWinStreak);
        
        var trueFinalBossWinStreak = saveManager.GetMetagameSave().GetCurrentWinStreakForLevel(covenantSelectionUI.CurrentLevel, true);
        trueFinalBossWinStreakUI.Refresh(trueFinalBossWinStreak);

        // The true-final-boss streak is hidden unless the current level is the last win-streak
        // bucket start and the true-final-boss feature is unlocked.
        if (covenantSelectionUI.CurrentLevel != MetagameSaveData.WINSTREAK_BUCKET_START_LEVELS.Last() ||
            !saveManager.IsTrueFinalBossFeatureUnlocked())
        {
            trueFinalBossWinStreakUI.gameObject.SetActive(false);
        }

        covenantDisabledRoot.SetActive(normalRunWinStreak == null);
    }

    private void RefreshClanCovenantUI()
    {
        if (saveManager == null)
        {
            return;
        }

        var mainClassData = mainClassInfo.ClassData;
        var subClassData = subClassInfo.ClassData;

        // -1 and false are the values shown when either slot is random, because the combination
        // lookup needs two concrete classes.
        var highestCovenant = -1;
        var highestCovenantTFBVictor = false;

        if (mainClassData != null && subClassData != null)
        {
            // The record is keyed by main class, sub class and main champion index. The sub
            // champion does not affect the rank shown.
            highestCovenant = saveManager.GetMetagameSave().GetClassCombinationWinAscensionLevel(mainClassData.GetID(), subClassData.GetID(), mainClassInfo.ChampionIndex).highestAscensionLevel;
            highestCovenantTFBVictor = saveManager.GetMetagameSave().GetClassCombinationWinAscensionLevel(mainClassData.GetID(), subClassData.GetID(), mainClassInfo.ChampionIndex).isTfbVictory;
        }

        clanCovenantRankUI.Set(mainClassData, subClassData, highestCovenant, mainClassInfo.ChampionIndex, highestCovenantTFBVictor);
    }

    private void RefreshProgressionUI()
    {
        // The covenant-enabled area is shown only while no mutator ids are held.
        var hasMutators = !mutatorIds.IsNullOrEmpty();

        covenantEnabledRoot.SetActive(!hasMutators);
    }

    /// <summary>
    /// Handlers are tried in priority order and the first one that claims the input wins: open
    /// dialogs, then the info panels, then the buttons, then close input, then pointer and
    /// card-preview events.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        bool eventHandled = false;

        if (clanSelectionDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            eventHandled = true;
        }
        else if (pyreHeartSelectionDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            eventHandled = true;
        }
        else if (mutatorSelectionDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            eventHandled = true;
        }
        else if (ftueCovenantSelectionDialog.ApplyScreenInput(mapping,triggeredUI, triggeredMappingID))
        {
            eventHandled = true;
        }
        else if (mainClassInfo.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            eventHandled = true;
        }
        else if (subClassInfo.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            eventHandled = true;
        }
        else if (pyreHeartInfo.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            eventHandled = true;
        }
        else if (covenantSelectionUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            eventHandled = true;
        }
        else if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false))
        {
            // Back saves the selections, fades the music, deactivates the screen, which queues the
            // asset unload, and returns to the main menu.
            SaveState();
            soundManager.StopMusic(allGameManagers.GetSaveManager().GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
            SetScreenActive(false);
            screenManager.ReturnToMainMenu();
            return true;
        }
        else if (startButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false))
        {
            // Start fades the music and deactivates the screen before StartRun saves and launches
            // the run.
            soundManager.StopMusic(allGameManagers.GetSaveManager().GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
            SetScreenActive(false);
            StartRun();
            return true;
        }
        else if (settingsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false))
        {
            screenManager.TryHandleSettingsInput(InputManager.Controls.Settings);
            eventHandled = true;
        }
        else if (saveManager != null && toggleEnableMutatorsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false))
        {
            // The mutator dialog opens only when the toggle turned mutators on. The edit button
            // stays disabled until HandleMutatorDialogClosed.
            if (ToggleEnableMutators(saveManager))
            {
                mutatorPreviewRoot.SetActive(false);
                mutatorSelectionDialog.Open(mutatorIds, saveManager);

                editMutatorsButton.interactable = false;
                this.OnMainNavButtonsStateChanged();
            }
            return true;
        }
        else if (saveManager != null && editMutatorsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false))
        {
            mutatorPreviewRoot.SetActive(false);
            mutatorSelectionDialog.Open(mutatorIds, saveManager);

            editMutatorsButton.interactable = false;
            return true;
        }
        else if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            screenManager.TryHandleSettingsInput(InputManager.Controls.Settings);
            SoundManager.PlaySfxSignal.Dispatch("UI_Click_MainMenuOpen");
            return true;
        }
        else
        {
            switch (triggeredMappingID)
            {
                case InputManager.Controls.PointerEnter:
                {
                    // Any pointer enter or exit over a UI element is reported as handled, even
                    // when it is neither the champion display nor the edit button.
                    if (triggeredUI != null)
                    {
                        if (triggeredUI.IsGameUIComponent(championDisplayInteractable))
                        {
                            InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Examine);
                        }
                        else if (triggeredUI.IsGameUIComponent(editMutatorsButton))
                        {
                            mutatorPreviewRoot.SetActive(true);
                        }

                        return true;
                    }

                    break;
                }
                case InputManager.Controls.PointerExit:
                {
                    if (triggeredUI != null)
                    {
                        if (triggeredUI.IsGameUIComponent(championDisplayInteractable))
                        {
                            InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Default);
                        }
                        else if (triggeredUI.IsGameUIComponent(editMutatorsButton))
                        {
                            mutatorPreviewRoot.SetActive(false);
                        }

                        return true;
                    }

                    break;
                }
                case InputManager.Controls.ShowCardPreview:
                {
                    cardsToPreview.Clear();

                    if (triggeredUI != null)
                    {
                        // The champion display previews both clans with the main champion first.
                        // Each clan's tooltip previews only that clan. With no element under the
                        // pointer in navigation mode, both are shown.
                        if (triggeredUI.IsGameUIComponent(championDisplayInteractable))
                        {
                            // Show both classes in the card preview
                            CollectClassCardsToPreview(cardsToPreview, mainClassInfo, true);
                            CollectClassCardsToPreview(cardsToPreview, subClassInfo);
                        }
                        else if (triggeredUI.IsGameUIComponent(mainClassInfo.CardPreviewTooltipInteractable))
                        {
                            // Show only main class in the card preview
                            CollectClassCardsToPreview(cardsToPreview, mainClassInfo);
                        }
                        else if (triggeredUI.IsGameUIComponent(subClassInfo.CardPreviewTooltipInteractable))
                        {
                            // Show only sub class in the card preview
                            CollectClassCardsToPreview(cardsToPreview, subClassInfo);
                        }
                    }
                    else
                    {
                        if (InputManager.Inst.currentInputModeUsesNavigation)
                        {
                            // Show both classes in the card preview
                            CollectClassCardsToPreview(cardsToPreview, mainClassInfo, true);
                            CollectClassCardsToPreview(cardsToPreview, subClassInfo);
                        }
                    }

                    // Nothing is shown when no cards resolved. The zoom button is hidden while
                    // CardDetails is open and re-evaluated when it completes.
                    if (cardsToPreview.Count > 0)
                    {
                        screenManager.ShowScreen(ScreenName.CardDetails, screen =>
                        {
                            if (screen is CardDetailsScreen cardDetailsScreen)
                            {
                                cardDetailsScreen.ShowCards(cardsToPreview);
                                HideZoomButton();
                            }
                        });

                        screenManager.OnScreenCompleted(ScreenName.CardDetails, _ => { TryShowZoomButton(); } );
                        
                        return true;
                    }

                    break;
                }
            }
        }

        return eventHandled;
    }

    /// <summary>
    /// Appends to the given list rather than replacing it, so the main-then-sub calls concatenate.
    /// Cards the game data cannot find by asset key are skipped.
    /// </summary>
    private void CollectClassCardsToPreview(List<CardState> cardsToPreview, RunSetupClassLevelInfoUI classInfo, bool showChampFirst = false)
    {
        if (saveManager != null)
        {
            var classCards = classInfo.GetCardsForCardDetails(showChampFirst);
            foreach (var classCardData in classCards)
            {
                var cardData = saveManager.GetAllGameData().FindCardDataByName(classCardData.GetAssetKey());
                if (cardData != null)
                {
                    cardsToPreview.Add(new CardState(cardData, saveManager, true, false));
                }
            }
        }
    }

    /// <summary>
    /// Zoom is offered only in navigation mode, only when at least one slot is a concrete clan, and
    /// only while no dialog is open.
    /// </summary>
    private void TryShowZoomButton()
    {
        zoomButton.gameObject.SetActive(
            InputManager.Inst.currentInputModeUsesNavigation && 
            (!mainClassInfo.IsRandom || !subClassInfo.IsRandom) && 
            (!clanSelectionDialog.IsOpen && !mutatorSelectionDialog.IsOpen && !pyreHeartSelectionDialog.IsOpen) && 
            !ftueCovenantSelectionDialog.IsOpen);
    }

    /// <summary>
    /// Hides the button unconditionally. TryShowZoomButton re-evaluates it later.
    /// </summary>
    private void HideZoomButton() => zoomButton.gameObject.SetActive(false);
}
