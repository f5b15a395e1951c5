/*
 * Runs a setup screen where the player picks a main and a sub clan with champions, a pyre heart, a
 * difficulty tier and up to three souls, then starts a region run. Initialize restores the last
 * selections from the save manager, decides how many soul slots open from the count of unique
 * unlocked souls, and moves restored souls to their next tier when it is unlocked. Info widgets
 * raise edit signals that open selection dialogs, and each dialog's result handler writes the
 * choice back into a widget. CreateStartingConditions reads those widgets when saving or starting
 * a run. Two coroutines, started in Initialize, wait for the loading screen before playing music
 * and then show one-time intro dialogs in turn.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Logging;
using LansaLix.Loading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

#nullable disable

/// <summary>
/// Screen that gathers run options. The managers arrive through providers, so most methods check
/// them for null before use.
/// </summary>
public sealed class SoulSaviorRunSetupScreen : UIScreen
{
    /// <summary>
    /// Chosen soul IDs in slot order. Initialize fills this list from the save, the soul dialog's
    /// close handler replaces it, and ForceResetSoulSelection empties it. It is read by
    /// RefreshSouls, CreateStartingConditions and the soul dialog.
    /// </summary>
    private readonly List<string> soulIds = new List<string>();

    #region Variable Declarations

    [Header(nameof(SoulSaviorRunSetupScreen))]
    [SerializeField] [AssertNotNull] AllGameData allGameData;
    [SerializeField] [AssertNotNull] BalanceData balanceData;
    /// <summary>
    /// Covers the screen while story dialogue screens for this screen are being tried, and is
    /// hidden again once that attempt finishes.
    /// </summary>
    [SerializeField] [AssertNotNull] private GameObject blackOverlay;

    [Header("Clans")]
    [SerializeField] [AssertNotNull] RunSetupClassLevelInfoUI mainClassInfo;
    [SerializeField] [AssertNotNull] RunSetupClassLevelInfoUI subClassInfo;
    [SerializeField] [AssertNotNull] RunSetupClanSelectionUI clanSelectionDialog;
    [SerializeField] [AssertNotNull] GameUISelectableButton championDisplayInteractable;
    [SerializeField] [AssertNotNull] GameObject championNameRoot;
    [SerializeField] [AssertNotNull] TextMeshProUGUI championNameLabel;

    [Header("Pyre Heart")]
    [SerializeField] [AssertNotNull] PyreHeartInfoUI pyreHeartInfo;
    [SerializeField] [AssertNotNull] RunSetupPyreHeartSelectionUI pyreHeartSelectionDialog;

    [Header("Difficulty Tier")]
    [SerializeField] [AssertNotNull] DifficultyTierInfoUI difficultyTierInfo;
    [SerializeField] [AssertNotNull] WinStreakUI winStreakUI;
    [SerializeField] [AssertNotNull] DifficultyTierRankUI difficultyTierRankUI;
    [SerializeField] [AssertNotNull] GameObject difficultyTierEnabledRoot;
    [SerializeField] [AssertNotNull] GameObject difficultyTierDisabledRoot;
    [SerializeField] [AssertNotNull] RunSetupDifficultyTierSelectionUI difficultyTierSelectionDialog;

    [Header("Souls")]
    [SerializeField] [AssertNotNull] private GameObject soulItem1Root;
    [SerializeField] [AssertNotNull] private GameObject soulItem2Root;
    [SerializeField] [AssertNotNull] private GameObject soulItem3Root;
    [SerializeField] [AssertNotNull] private GameUISelectableButton soulOption1;
    [SerializeField] [AssertNotNull] private GameUISelectableButton soulOption2;
    [SerializeField] [AssertNotNull] private GameUISelectableButton soulOption3;
    [SerializeField] [AssertNotNull] private RelicIconUI soulIconUI1;
    [SerializeField] [AssertNotNull] private RelicIconUI soulIconUI2;
    [SerializeField] [AssertNotNull] private RelicIconUI soulIconUI3;
    [SerializeField] [AssertNotNull] private GameObject soulPreviewRoot;
    /// <summary>
    /// Parent under which PopulateViewList keeps one SoulPreviewItemUI per resolved soul and
    /// destroys any extra children.
    /// </summary>
    [SerializeField] [AssertNotNull] private Component soulPreviewListRoot;
    [SerializeField] [AssertNotNull] private GameUISelectableButton editSoulsButton;
    [SerializeField] [AssertNotNull] private SoulSelectionDialog soulSelectionDialog;

    [Header("Buttons")]
    [SerializeField] [AssertNotNull] GameUISelectableButton startButton;
    [SerializeField] [AssertNotNull] GameUISelectableButton mainClassButton;
    [SerializeField] [AssertNotNull] GameUISelectableButton mainClassSwapChampionButton;
    [SerializeField] [AssertNotNull] GameUISelectableButton subClassButton;
    [SerializeField] [AssertNotNull] GameUISelectableButton subClassSwapChampionButton;
    [SerializeField] [AssertNotNull] GameUISelectableButton pyreHeartButton;
    [SerializeField] [AssertNotNull] GameUISelectableButton difficultyTierButton;
    [SerializeField] [AssertNotNull] GameUISelectableButton settingsButton;

    [Header("Bottom Buttons and Hints")]
    [SerializeField] [AssertNotNull] GameUISelectableButton backButton;
    [SerializeField] [AssertNotNull] GameUISelectableButton swapChampionButton;
    [SerializeField] [AssertNotNull] GameUISelectableButton zoomButton;

    [Header("Character Display")]
    [SerializeField] GameObject characterDisplayRoot;

    // Runtime data
    private SaveManager saveManager;

    private StatusEffectManager statusEffectManager;
    private GameStateManager gameStateManager;
    /// <summary>
    /// Filled lazily on the first InitializeCharacters call and reused after that.
    /// </summary>
    private ClassSelectCharacterDisplay[] characterDisplays;
    /// <summary>
    /// Last concrete main champion shown. The selection cue only plays when a different champion
    /// arrives, and the music coroutine plays the cue for this champion if it has not played yet.
    /// </summary>
    private ChampionData currentlySelectedMainChampion;
    /// <summary>
    /// Set by PlayChampionSelectedCue. It stops WaitAndStartMusic from playing the champion cue a
    /// second time. Initialize clears it so that the delayed cue can play.
    /// </summary>
    private bool alreadyPlayedInitialMainChampion;
    private CoroutineController showIntroDialogsCoroutine;
    private CoroutineController startMusicCoroutine;
    /// <summary>
    /// Reused buffer for card previews, cleared at the start of each ShowCardPreview input and then
    /// handed to the card details screen.
    /// </summary>
    private List<CardState> cardsToPreview = new List<CardState>();
    /// <summary>
    /// Set only in Initialize. It decides which slot roots are active and how many saved IDs are
    /// restored.
    /// </summary>
    private int maxSouls; // this will be either 1, 2 or 3
    /// <summary>
    /// Raised by the loading screen's transition signal and cleared in Initialize.
    /// WaitAndStartMusic polls it.
    /// </summary>
    private bool fadingInAfterLoadingComplete;
    #endregion

    #region UIScreen Overrides

    public override ScreenName GetScreenName()
    {
        return ScreenName.SoulSaviorRunSetup;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.Hidden;
    }

    /// <summary>
    /// Connects widget, dialog and button signals to this screen's handlers. The matching
    /// RemoveListener calls are in OnDestroy.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        // Both clan widgets share the same handlers. The handlers receive the widget itself, or
        // read its IsMainClass, to tell the main side from the sub side.
        mainClassInfo.EditButtonTriggeredSignal.AddListener(HandleClanSelectionDialogOpened);
        mainClassInfo.ChampionSwapSelectedSignal.AddListener(HandleChampionSwapSelected);
        subClassInfo.EditButtonTriggeredSignal.AddListener(HandleClanSelectionDialogOpened);
        subClassInfo.ChampionSwapSelectedSignal.AddListener(HandleChampionSwapSelected);

        pyreHeartInfo.EditButtonTriggeredSignal.AddListener(HandlePyreHeartSelectionDialogOpened);
        difficultyTierInfo.EditButtonTriggeredSignal.AddListener(HandleDifficultyTierSelectionDialogOpened);

        clanSelectionDialog.ClanOptionsSelected.AddListener(HandleClanOptionsSelected);
        difficultyTierSelectionDialog.DifficultTierSelected.AddListener(HandleDifficultyTierSelected);
        pyreHeartSelectionDialog.PyreHeartSelected.AddListener(HandlePyreHeartSelected);

        soulSelectionDialog.DialogClosedSignal.AddListener(HandleSoulDialogClosed);

        // A state change on any main navigation button re-evaluates whether the swap-champion hint
        // and the zoom button are shown.
        startButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        mainClassButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        mainClassSwapChampionButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        subClassButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        subClassSwapChampionButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        pyreHeartButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        difficultyTierButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);
        editSoulsButton.StateChangedSignal.AddListener(OnMainNavButtonsStateChanged);

        // Lets the music coroutine know when the loading screen has begun its transition into this
        // screen.
        LoadingScreen.TransitionStartingSignal.AddListener(FadingInAfterLoadingComplete);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // soundManager can already have been unmapped by ProviderRemoved, hence the check. The
        // music fades out over 0.25 seconds.
        if (soundManager != null)
        {
            soundManager.StopMusic(0.25f);
        }

        mainClassInfo.EditButtonTriggeredSignal.RemoveListener(HandleClanSelectionDialogOpened);
        subClassInfo.EditButtonTriggeredSignal.RemoveListener(HandleClanSelectionDialogOpened);
        pyreHeartInfo.EditButtonTriggeredSignal.RemoveListener(HandlePyreHeartSelectionDialogOpened);
        difficultyTierInfo.EditButtonTriggeredSignal.RemoveListener(HandleDifficultyTierSelectionDialogOpened);
        clanSelectionDialog.ClanOptionsSelected.RemoveListener(HandleClanOptionsSelected);
        pyreHeartSelectionDialog.PyreHeartSelected.RemoveListener(HandlePyreHeartSelected);
        soulSelectionDialog.DialogClosedSignal.RemoveListener(HandleSoulDialogClosed);

        startButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        mainClassButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        mainClassSwapChampionButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        subClassButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        subClassSwapChampionButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        pyreHeartButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        difficultyTierButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);
        editSoulsButton.StateChangedSignal.RemoveListener(OnMainNavButtonsStateChanged);

        // Stops a pending music coroutine so it does not wait on the loading screen or play music
        // after the screen is gone.
        startMusicCoroutine?.Stop();
        
        LoadingScreen.TransitionStartingSignal.RemoveListener(FadingInAfterLoadingComplete);
    }

    /// <summary>
    /// Each provider may supply any of these managers. Until one does, the field stays null, which
    /// is why CanInitialize waits for them.
    /// </summary>
    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        DepInjector.MapProvider(newProvider, ref saveManager);
        DepInjector.MapProvider(newProvider, ref soundManager);
        DepInjector.MapProvider(newProvider, ref gameStateManager);
        DepInjector.MapProvider(newProvider, ref statusEffectManager);
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);
        DepInjector.UnmapProvider(removeProvider, ref saveManager);
        DepInjector.UnmapProvider(removeProvider, ref soundManager);
        DepInjector.UnmapProvider(removeProvider, ref gameStateManager);
        DepInjector.UnmapProvider(removeProvider, ref statusEffectManager);
    }

    /// <summary>
    /// Initialize is held back until the save, status effect and game state managers are all
    /// mapped. The sound manager is not part of this check.
    /// </summary>
    protected override bool CanInitialize()
    {
        return base.CanInitialize()
               && saveManager != null
               && statusEffectManager != null
               && gameStateManager != null;
    }

    protected override void Initialize()
    {
        Log.Info(LogGroups.Gameflow, "Entered Soul Savior Run Setup");
        base.Initialize();

        if (saveManager == null || gameStateManager == null)
        {
            return;
        }

        // Unlocks are refreshed before any unlock-dependent data, such as classes, pyres and
        // souls, is read.
        saveManager.CheckForNewUnlocks();
   
        IReadOnlyList<ClassData> classDatas = balanceData.GetClassDatas();

        // With nothing saved, the main side falls back to the first class and the sub side to the
        // second, so the balance data must list at least two classes.
        string mainClassId = saveManager.GetLastSelectedClass() ?? classDatas[0].GetID();
        string subClassId = saveManager.GetLastSelectedSubClass() ?? classDatas[1].GetID();
        int mainChampionIndex = saveManager.GetLastSelectedMainChampionIndex();
        int subChampionIndex = saveManager.GetLastSelectedSubChampionIndex();
        int mainClassLevel = saveManager.GetClassLevelInMetagame(mainClassId);
        int mainClassXp = saveManager.GetClassXP(mainClassId);
        int subClassLevel = saveManager.GetClassLevelInMetagame(subClassId);
        int subClassXp = saveManager.GetClassXP(subClassId);
        
        // A saved ID with no match, such as a random ID, resolves to index 0. For example, a saved
        // main of "random" gives -1, then 0, but the class data is not used because the random
        // branch below passes null.
        int mainClassIndex = classDatas.FindIndex(cd => cd.GetID() == mainClassId);
        if (mainClassIndex == -1)
        {
            mainClassIndex = 0;
        }

        int subClassIndex = classDatas.FindIndex(cd => cd.GetID() == subClassId);
        if (subClassIndex == -1)
        {
            subClassIndex = 0;
        }
        
        List<CharacterData> pyreHeartDatas = balanceData.GetPyreHeartCharacterDatas();

        string pyreHeartCharacterData = saveManager.GetLastSelectedPyreHeart() ?? pyreHeartDatas[0].GetID();
        // Only an exact "random" is treated as random for the pyre heart. Any other saved ID with
        // no match uses index 1 and shows that entry.
        int pyreHeartIndex = pyreHeartDatas.FindIndex(cd => cd.GetID() == pyreHeartCharacterData);
        if (pyreHeartIndex == -1)
        {
            pyreHeartIndex = 1;
        }

        // A clan counts as random when its ID starts with "random". A random side gets null class
        // data and keeps its full ID as the random ID, while a concrete side gets an empty random
        // ID.
        bool isMainClassRandom = mainClassId.StartsWith("random");
        bool isSubClassRandom = subClassId.StartsWith("random");
        mainClassInfo.Initialize(isMainClassRandom ? null : classDatas[mainClassIndex], isMainClassRandom ? mainClassId : "", mainChampionIndex, mainClassLevel, saveManager, screenManager);
        subClassInfo.Initialize(isSubClassRandom ? null : classDatas[subClassIndex], isSubClassRandom ? subClassId : "", subChampionIndex, subClassLevel, saveManager, screenManager);
        pyreHeartInfo.Initialize(pyreHeartCharacterData == "random" ? null : pyreHeartDatas[pyreHeartIndex], true);

        soulSelectionDialog.Initialize(saveManager, screenManager);
        
        // The difficulty widget is initialized before the dialog because the dialog is seeded with
        // the widget's current tier.
        difficultyTierInfo.Initialize(saveManager);
        difficultyTierSelectionDialog.Initialize(saveManager, difficultyTierInfo.CurrentDifficultyTier);

        saveManager.GetMetagameSave().GetMaxAscensionLevel(false);

        // The flag is cleared before the characters are set up with delayed SFX, so no cue plays
        // yet and WaitAndStartMusic can play it after the load.
        alreadyPlayedInitialMainChampion = false;
        // A random main side passes no champion, so the character displays use their fixed
        // fallback indices.
        InitializeCharacters(isMainClassRandom ? null : classDatas[mainClassIndex].GetChampionData(mainChampionIndex), mainClassIndex, mainChampionIndex, true);

        var metagameSaveData = saveManager.GetMetagameSave();
        var souls = saveManager.GetBalanceData().GetRegionRunSoulOptions();
        var soulTierUnlockRequirement1 = souls.unlocksForRunStartSelectButton2;
        var soulTierUnlockRequirement2 = souls.unlocksForRunStartSelectButton3;
        var numUniqueUnlockedSouls = SoulHelper.GetNumUniqueUnlockedSouls();
        // The thresholds are checked from the highest down. For example, with thresholds of 5 and
        // 10 and 7 unique unlocked souls, the first check fails, the second passes and maxSouls
        // becomes 2. Fewer than 5 souls leaves one slot.
        if (numUniqueUnlockedSouls >= soulTierUnlockRequirement2)
        {
            maxSouls = 3;
        } else if (numUniqueUnlockedSouls >= soulTierUnlockRequirement1)
        { 
            maxSouls = 2;
        }
        else
        {
            maxSouls = 1;
        }
        
        soulItem1Root.SetActive(maxSouls >= 1);
        soulItem2Root.SetActive(maxSouls >= 2);
        soulItem3Root.SetActive(maxSouls >= 3);
        
        // Runs against the save before lastSelectedSoulIDs is read below.
        metagameSaveData.CheckLastSelectedSoulIDsForUpgrades(allGameData, saveManager);

        // Souls are restored only when the save holds at least one ID. Otherwise soulIds stays
        // empty after the Clear.
        var lastSelectedSoulsAllValid = metagameSaveData.lastSelectedSoulIDs.Count > 0;
       
        soulIds.Clear();
        if (lastSelectedSoulsAllValid)
        {
            var souldIdsList = metagameSaveData.lastSelectedSoulIDs;
            // Resolves every saved ID and drops unknown ones. This list is not cut to maxSouls,
            // but an upgrade below only changes IDs that made it into soulIds.
            var soulsList = souldIdsList
                .Select(id => allGameData.FindSoulData(id))
                .Where(d => d != null)
                .ToList();
            // Copies saved IDs by position up to the number of open slots. Saved [a, b, c] with
            // maxSouls 2 gives [a, b], and saved [a] with maxSouls 3 gives [a]. IDs that do not
            // resolve are still copied, and RefreshSouls drops them for display.
            for (var i = 0; i < maxSouls; i++)
            {
                if (i >= souldIdsList.Count)
                {
                    continue;
                }
                soulIds.Add(metagameSaveData.lastSelectedSoulIDs[i]);
            }

            foreach (var soulData in soulsList)
            {
                if (soulData == null)
                {
                    continue;
                }

                // A soul whose next tier is unlocked is replaced in place, so it keeps its slot.
                // Only one tier step is taken per soul, and IndexOf only replaces the first
                // matching entry.
                var nextTier = soulData.GetNextTier();
                if (nextTier != null && saveManager != null && SoulHelper.HasUnlockedSoul(nextTier, saveManager))
                {
                    var index = soulIds.IndexOf(soulData.GetID());
                    if (index >= 0)
                    {
                        soulIds[index] = nextTier.GetID();
                    }
                }
            }
        }
        // The preview stays hidden until the edit-souls button is hovered, or is focused after the
        // soul dialog closes.
        soulPreviewRoot.SetActive(false);

        RefreshProgressionUI();
        RefreshWinStreak();
        RefreshSouls();
        RefreshDifficultyTierRankUI();

        // intentionally passing true..we handle the SFX below...most of the time
        RefreshCharacters(delaySfx: true);

        // Cleared before the music coroutine starts so that a transition signal from an earlier
        // load is not mistaken for the current one.
        fadingInAfterLoadingComplete = false;

        // Stopping any earlier coroutine first means at most one music coroutine runs through this
        // field.
        startMusicCoroutine?.Stop();
        startMusicCoroutine = this.StartCoroutineController(WaitAndStartMusic());

        // Sets the swap-champion hint and the zoom button for the restored selection before any
        // button changes state.
        OnMainNavButtonsStateChanged();

        showIntroDialogsCoroutine?.Stop();
        // SetScreenActive(false) stops this coroutine, so leaving the screen cuts the intro
        // sequence short.
        showIntroDialogsCoroutine = this.StartCoroutineController(ShowIntroDialogsCoroutine());

        TryShowZoomButton();
    }

    #endregion
    
    /// <summary>
    /// Keeps the black overlay up for as long as the screen manager's story dialogue attempt runs.
    /// </summary>
    private IEnumerator TryShowDialogueCoroutine()
    {
        blackOverlay.SetActive(true);
        yield return screenManager.TryShowStoryDialogueScreens(DLC.Railforged, GetScreenName());
        blackOverlay.SetActive(false);
    }

    private void FadingInAfterLoadingComplete()
    {
        fadingInAfterLoadingComplete = true;
    }

    /// <summary>
    /// Waits for the fade-in, then a short delay from balance data, then the end of the loading
    /// screen. It then cross-fades into the character select music and may play the champion cue.
    /// </summary>
    private IEnumerator WaitAndStartMusic()
    {
        // wait for UI fade in to fully end unless there's effectively no
        // fade-in at all (previous screen is the main menu)
        yield return new WaitUntil(() => fadingInAfterLoadingComplete || !LoadingScreen.IsWorking());

        // add a magic wait or close to
        BalanceData balanceData = saveManager.GetBalanceData();

        // The length of this short delay comes from the balance data read above.
        yield return CoroutineHelper.DelayForTimeOrFrameEquivalent(balanceData.GetMusicStartAfterLoadScreenDelayTimeShortSecs());

        // wait for loading screen to complete
        yield return new WaitUntil(() => !LoadingScreen.IsWorking());

        // Checked before the music starts. If the character dialogue screen is up, the champion
        // cue is skipped so it does not play under the dialogue.
        bool waitingOnDialogue = screenManager.GetScreenActive(ScreenName.CharacterDialogue);

        // play the music with the specified cross-fade time
        soundManager.PlayMusic(
            "CharacterSelect",
            balanceData.GetMusicStartAfterLoadScreenCrossFadeTimeSecs()
        );

        if (!alreadyPlayedInitialMainChampion && !waitingOnDialogue)
        {
            PlayChampionSelectedCue(currentlySelectedMainChampion);
        }

        // Clearing the field marks the coroutine as finished, so the later null-conditional Stop
        // calls do nothing.
        startMusicCoroutine = null;
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return mainClassButton.GetGameUIComponent();
    }

    /// <summary>
    /// Only the intro dialog coroutine is stopped here. The music coroutine keeps running when the
    /// screen is deactivated.
    /// </summary>
    public override void SetScreenActive(bool active)
    {
        base.SetScreenActive(active);

        if (!active)
        {
            showIntroDialogsCoroutine?.Stop();
        }
    }

    /// <summary>
    /// The soul dialog only gets the new navigation mode while it is open. Zoom visibility is
    /// recomputed because it depends on navigation mode.
    /// </summary>
    public override void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        base.OnInputModeChanged(deviceID, previousdeviceID);

        bool usesNavigation = InputManager.Inst.currentInputModeUsesNavigation;

        if (soulSelectionDialog.IsOpen)
        {
            soulSelectionDialog.OnInputModeChanged(usesNavigation);
        }

        TryShowZoomButton();
    }

    /// <summary>
    /// Shows the story dialogue, then the first-pyre-heart message, then the soul savior intro,
    /// then the difficulty intro, in that order. Each one-time message first waits until no screen
    /// that delays FTUE is active.
    /// </summary>
    private IEnumerator ShowIntroDialogsCoroutine()
    {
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

        // The pyre heart message appears only once, and only if the player has unlocked at least
        // one pyre.
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.UnlockedFirstPyreHeart) 
            && saveManager.GetMetagameSave().HasPlayerUnlockedAnyPyres())
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (var ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                // The message is marked seen and the pyre heart feature is unlocked before the
                // dialog is awaited, so both hold even if the dialog is interrupted.
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.UnlockedFirstPyreHeart);
                saveManager.GetMetagameSave().UnlockFeature(MetagameSaveData.UnlockedFeature.PyreHeart);
                Dialog.Data unlockedPyreDialogData = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.UnlockedFirstPyreHeart),
                    anchor = Dialog.Anchor.Right,
                    showOverlay = false,
                    overlayBlocksInteraction = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                // The cutout points the dialog at the pyre heart panel.
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    targetRectTransform = pyreHeartInfo.GetComponent<RectTransform>(),
                    shape = CutoutOverlay.Shape.Rectangle
                };
                yield return screenManager.WaitForDialog(unlockedPyreDialogData, cutoutData);
            }
        }
        yield return TrySoulSaviorIntroCoroutine();
        yield return TrySoulSaviorDifficultyIntroCoroutine();
    }

    /// <summary>
    /// Shows the soul savior intro once, pointing at the edit-souls button. The message is marked
    /// seen only after the dialog finishes, so an interrupted sequence shows it again on a later
    /// visit.
    /// </summary>
    public IEnumerator TrySoulSaviorIntroCoroutine()
    {
        if (saveManager == null)
        {
            yield break;
        }

        if (screenManager == null)
        {
            yield break;
        }
        // soul savior intro
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.SoulSaviorIntro))
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (var ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                // Wait for dialog
                Dialog.Data data = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.SoulSaviorIntro),
                    anchor = Dialog.Anchor.Right,
                    showOverlay = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };

                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    targetRectTransform = editSoulsButton.GetComponent<RectTransform>(),
                    shape = CutoutOverlay.Shape.Rectangle
                };
                yield return screenManager.WaitForDialog(data, cutoutData);

                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SoulSaviorIntro);
            }
        }
    }

    public IEnumerator TrySoulSaviorDifficultyIntroCoroutine()
    {
        if (saveManager == null)
        {
            yield break;
        }

        if (screenManager == null)
        {
            yield break;
        }
        // soul savior difficulty intro
        if (saveManager.GetMetagameSave().GetTrackedValue(MetagameSaveData.TrackedValue.KillLifemother) > 0 && !saveManager.HasSeenOneTimeMessage(OneTimeMessage.SoulSaviorDifficultyIntro))
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (var ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                // Wait for dialog
                Dialog.Data data = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.SoulSaviorDifficultyIntro),
                    anchor = Dialog.Anchor.Right,
                    showOverlay = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };

                // The cutout points this dialog at the difficulty tier button.
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    targetRectTransform = difficultyTierButton.GetComponent<RectTransform>(),
                    shape = CutoutOverlay.Shape.Rectangle
                };
                yield return screenManager.WaitForDialog(data, cutoutData);

                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SoulSaviorDifficultyIntro);
            }
        }
    }
    #region Input Handlers

    /// <summary>
    /// Opens the clan dialog for whichever widget raised the signal. Without a save manager, both
    /// class buttons are made interactable again and no dialog opens.
    /// </summary>
    private void HandleClanSelectionDialogOpened(RunSetupClassLevelInfoUI classUI)
    {
        if (saveManager == null)
        {
            mainClassButton.interactable = true;
            subClassButton.interactable = true;

            Debug.LogError($"{nameof(saveManager)} is null. Cannot open ClanSelectionDialog.");
            return;
        }

        IReadOnlyList<ClassData> allClasses = balanceData.GetClassDatas();

        var availableClasses = new List<ClassData>();
        // Non-crew classes are always offered, and crew classes only once the Crew feature is
        // unlocked. For example, five classes with one crew class and the feature locked give four
        // options.
        foreach (ClassData cd in allClasses)
        {
            if (!cd.IsCrew())
            {
                availableClasses.Add(cd);
                continue;
            }

            if (cd.IsCrew() && saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
            {
                availableClasses.Add(cd);
            }
        }

        // The dialog gets the widget's current class, its random ID and its side, so it can mark
        // the current choice and report back through ClanOptionsSelected.
        clanSelectionDialog.Open(classUI.ClassData, classUI.RandomId, classUI.IsMainClass, availableClasses, saveManager);

        // The zoom button is hidden while the dialog is open. TryShowZoomButton also refuses to
        // show it while any selection dialog is open.
        HideZoomButton();
    }

    /// <summary>
    /// Works like the clan handler: restores the button when there is no save manager, otherwise
    /// opens the dialog with every pyre heart listed in the balance data.
    /// </summary>
    private void HandlePyreHeartSelectionDialogOpened(CharacterData currentPyreHeartData)
    {
        if (saveManager == null)
        {
            pyreHeartButton.interactable = true;
            Debug.LogError($"{nameof(saveManager)} is null. Cannot open PyreHeartSelectionDialog.");
            return;
        }

        List<CharacterData> allPyreHearts = balanceData.GetPyreHeartCharacterDatas();
        pyreHeartSelectionDialog.Open(currentPyreHeartData, allPyreHearts, saveManager);
        HideZoomButton();
    }

    private void HandleDifficultyTierSelectionDialogOpened()
    {
        if (saveManager == null)
        {
            difficultyTierButton.interactable = true;
            Debug.LogError($"{nameof(saveManager)} is null. Cannot open DifficultyTierSelectionDialog.");
            return;
        }

        difficultyTierSelectionDialog.Open(saveManager, difficultyTierInfo.CurrentDifficultyTier);
        HideZoomButton();
    }

    /// <summary>
    /// The swap-champion hint appears only in navigation mode, and only when the focused class
    /// button belongs to a widget whose swap button is active.
    /// </summary>
    private void OnMainNavButtonsStateChanged()
    {
        bool usesNavigation = InputManager.Inst.currentInputModeUsesNavigation;
        bool mainChampionSwapCurrent = mainClassButton.IsCurrentlySelected() && mainClassInfo.IsSwapChampionButtonActive();
        bool subChampionSwapCurrent = subClassButton.IsCurrentlySelected() && subClassInfo.IsSwapChampionButtonActive();

        swapChampionButton.gameObject.SetActive(usesNavigation && (mainChampionSwapCurrent || subChampionSwapCurrent));

        TryShowZoomButton();
    }

    /// <summary>
    /// Builds a run from the widgets' current state. Without a save manager it returns empty
    /// conditions after the assert.
    /// </summary>
    private StartingConditions CreateStartingConditions()
    {
        Log.Assert(saveManager != null);

        if (saveManager == null)
        {
            return new StartingConditions();
        }

        // A concrete class overrides the random ID below. A side with no class and an empty random
        // ID becomes "random".
        string mainClassId = !string.IsNullOrEmpty(mainClassInfo.RandomId)
            ? mainClassInfo.RandomId
            : "random";

        string subClassId = !string.IsNullOrEmpty(subClassInfo.RandomId)
            ? subClassInfo.RandomId
            : "random";

        string pyreCharacterId = "random";

        if (mainClassInfo.ClassData != null)
        {
            mainClassId = mainClassInfo.ClassData.GetID();
        }

        if (subClassInfo.ClassData != null)
        {
            subClassId = subClassInfo.ClassData.GetID();
        }

        StartingConditions startingConditions = new StartingConditions();
        startingConditions.SetMainClass(mainClassId, mainClassInfo.ChampionIndex);
        startingConditions.SetSubClass(subClassId, subClassInfo.ChampionIndex);

        // Class levels and unlocks are taken from the save manager at the moment the conditions
        // are built.
        startingConditions.SetClassLevelsAndUnlocks(saveManager.CreateStartingConditionClassLevelsAndUnlocks());

        if (pyreHeartInfo.PyreHeartCharacterData != null)
        {
            pyreCharacterId = pyreHeartInfo.PyreHeartCharacterData.GetID();
        }

        // The second argument is "random" only when the pyre is random and empty otherwise.
        // SaveState reads it back as PyreOriginalCharacterId.
        startingConditions.SetPyreCharacterId(pyreCharacterId, pyreCharacterId == "random" ? pyreCharacterId : "");
        startingConditions.SetRegionRunDifficultyTier(difficultyTierInfo.CurrentDifficultyTier);
        startingConditions.SetSoulIds(soulIds);
        startingConditions.SetEnabledDlcs(saveManager.GetInstalledAndMetagameEnabledDLCs());
 
        return startingConditions;
    }

    /// <summary>
    /// Applies a clan choice to one side. Choosing the clan that the other side already holds swaps
    /// the two sides. For example, with main A and sub B, choosing B for main gives main B and sub
    /// A, and sub keeps its own champion index. If the chosen side was random, the other side
    /// becomes "random".
    /// </summary>
    private void HandleClanOptionsSelected(bool isMainClass, RunSetupClanSelectionLayoutUI.ClanOptionData newClanOptionData)
    {
        RunSetupClassLevelInfoUI selectedClanInfo = isMainClass ? mainClassInfo : subClassInfo;
        RunSetupClassLevelInfoUI otherClanInfo = !isMainClass ? mainClassInfo : subClassInfo;

        if (newClanOptionData?.IsRandom == true)
        {
            selectedClanInfo.SetClassRandom(newClanOptionData.randomId);
        }
        else if (saveManager != null)
        {
            ClassData newClanData = newClanOptionData?.clanData;

            // Stays 0 when the option carries no clan data. The side is then set with null data.
            int classLevel = 0;

            if (newClanData != null)
            {
                classLevel = saveManager.GetClassLevelInMetagame(newClanData.GetID());

                // Compares by reference, so only the same ClassData instance triggers the swap.
                if (otherClanInfo.ClassData == newClanData)
                {
                    ClassData selectedClan = selectedClanInfo.ClassData;

                    if (selectedClan != null)
                    {
                        int selectedClassLevel = saveManager.GetClassLevelInMetagame(selectedClan.GetID());
                        otherClanInfo.SetClass(selectedClan, selectedClassLevel, otherClanInfo.ChampionIndex);
                    }
                    else
                    {
                        otherClanInfo.SetClassRandom("random");

                    }
                }
            }

            // The changed side keeps its champion index, so a champion slot number carries over to
            // the new clan.
            selectedClanInfo.SetClass(newClanData, classLevel, selectedClanInfo.ChampionIndex);
        }


        // These refreshes run even when nothing changed because the save manager was missing.
        RefreshCharacters(delaySfx: false);
        RefreshDifficultyTierRankUI();
        RefreshWinStreak();

        mainClassInfo.ShowCardPreview();
        subClassInfo.ShowCardPreview();
    }

    /// <summary>
    /// The swap has already been applied by the widget that raised the signal. Here the characters,
    /// rank UI and card previews are redrawn to match it.
    /// </summary>
    private void HandleChampionSwapSelected(RunSetupClassLevelInfoUI runSetupClassLevelInfo)
    {
        RefreshCharacters(delaySfx: false);
        RefreshDifficultyTierRankUI();

        mainClassInfo.ShowCardPreview();
        subClassInfo.ShowCardPreview();
    }

    /// <summary>
    /// A random option sets the random pyre heart. Anything else, including null option data, is
    /// passed to Set as character data, which may be null.
    /// </summary>
    private void HandlePyreHeartSelected(RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData pyreOptionData)
    {
        if (saveManager == null)
        {
            return;
        }

        pyreHeartButton.interactable = true;

        if (pyreOptionData != null && pyreOptionData.IsRandom)
        {
            pyreHeartInfo.SetRandomPyreHeart();
        }
        else
        {
            pyreHeartInfo.Set(pyreOptionData?.pyreCharacterData);
        }
    }

    /// <summary>
    /// Updates the tier widget, refreshes the tier-dependent UI and, in navigation mode, puts focus
    /// back on the tier button.
    /// </summary>
    private void HandleDifficultyTierSelected(int setDifficultyTier)
    {
        difficultyTierButton.interactable = true;

        difficultyTierInfo.Set(setDifficultyTier);
        RefreshDifficultyTierRankUI();
        RefreshWinStreak();
        RefreshProgressionUI();
        OnMainNavButtonsStateChanged();

        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            difficultyTierButton.Select();
        }
    }

    /// <summary>
    /// Re-enables the buttons that were disabled when the soul dialog opened, and replaces the
    /// whole soul selection with the dialog's result.
    /// </summary>
    private void HandleSoulDialogClosed(IReadOnlyList<string> chosenSoulIds)
    {
        MainButtonsInteractable(true);

        soulIds.Clear();
        soulIds.AddRange(chosenSoulIds);

        RefreshProgressionUI();
        RefreshWinStreak();
        RefreshSouls();
        OnMainNavButtonsStateChanged();

        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            // In navigation mode the focus returns to edit-souls, so the preview is shown as it
            // would be on hover whenever any soul is chosen.
            editSoulsButton.Select();

            if (soulIds.Count > 0)
            {
                soulPreviewRoot.SetActive(true);
            }
            else
            {
                soulPreviewRoot.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// The selections are saved before the run starts. The starting conditions are built twice,
    /// once inside SaveState and again here. The run counts as FTUE when the FTUE scenario has not
    /// been seen.
    /// </summary>
    private void StartRun()
    {
        if (saveManager == null || gameStateManager == null)
        {
            return;
        }

        SaveState();
        gameStateManager.StartRun(RunType.RegionRun, null, CreateStartingConditions(), isFtue: !saveManager.GetHasSeenFtueScenario());
    }

    private void SaveState()
    {
        if (saveManager != null)
        {
            StartingConditions startingConditions = CreateStartingConditions();
            // The class select state stores the difficulty tier but not the ascension level.
            saveManager.SetClassSelectState(startingConditions, setAscensionLevel: false, setRegionRunDifficultyTier: true);
            saveManager.SetEquippedPyreCharacterData(startingConditions.PyreOriginalCharacterId);
        }
    }

    #endregion

    #region Refreshing Data

    /// <summary>
    /// Updates the main champion name and cue only when the champion changes, then refreshes every
    /// character display. A null champion leaves currentlySelectedMainChampion as it was and
    /// switches the displays to fixed indices.
    /// </summary>
    private void InitializeCharacters(ChampionData mainChampionData, int mainClassIndex, int mainChampionIndex, bool delaySfx)
    {
        int effectiveMainIndex = mainClassIndex;
        int effectiveChampionIndex = mainChampionIndex;

        if (mainChampionData != null && currentlySelectedMainChampion != mainChampionData)
        {
            currentlySelectedMainChampion = mainChampionData;
            // With delaySfx set, the cue is left for WaitAndStartMusic to play after the loading
            // screen.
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

        if (mainChampionData == null)
        {
            effectiveMainIndex = 12;
            effectiveChampionIndex = 0;
        }
        
        // intentionally hard-coding character indices therein, since we only have one representitive
        // character (maybe two) right now
        foreach (ClassSelectCharacterDisplay display in characterDisplays)
        {
            display.RefreshForClasses(effectiveMainIndex, effectiveChampionIndex);
        }
    }

    /// <summary>
    /// Plays the champion's selection cue with no fade and records it, so the music coroutine does
    /// not play it again.
    /// </summary>
    private void PlayChampionSelectedCue(ChampionData championData)
    {
        if (championData != null)
        {
            soundManager.PlaySfx(championData.championSelectedCue, fadeInSeconds: 0f);
            alreadyPlayedInitialMainChampion = true;
        }
    }

    /// <summary>
    /// Resolves the main class index from the widget. A random main gives "random", no match and
    /// index 0, but the champion is then null, so the fallback display is used. The name label is
    /// shown only for a concrete main champion.
    /// </summary>
    private void RefreshCharacters(bool delaySfx)
    {
        IReadOnlyList<ClassData> classDatas = balanceData.GetClassDatas();
        ClassData mainClass = mainClassInfo.ClassData;
        ClassData subClass = subClassInfo.ClassData;

        string mainClassId = mainClass?.GetID() ?? "random";
        string subClassId = subClass?.GetID() ?? "random";

        int mainClassIndex = classDatas.FindIndex(cd => cd.GetID() == mainClassId);
        if (mainClassIndex == -1)
        {
            mainClassIndex = 0;
        }

        _ = classDatas.FindIndex(cd => cd.GetID() == subClassId); // Find subClassIndex

        int mainChampionIndex = mainClassInfo.ChampionIndex;
        int subChampionIndex = subClassInfo.ChampionIndex;

        // The main champion is looked up by the widget's champion index in its class. It is null
        // for a random side.
        ChampionData mainChampionData = mainClassInfo?.ClassData?.GetChampionData(mainChampionIndex);
        _ = subClassInfo?.ClassData?.GetChampionData(subChampionIndex); // subChampionData

        InitializeCharacters(mainChampionData, mainClassIndex, mainChampionIndex, delaySfx);
        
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
    
    /// <summary>
    /// Resets all three slots to their empty look, then fills one slot per resolved soul in order.
    /// For example, soulIds [a, unknown, b] resolve to [a, b], which fill slots one and two, so b
    /// moves up a slot and slot three keeps its option button.
    /// </summary>
    private void RefreshSouls()
    {
        soulOption1.gameObject.SetActive(true);
        soulOption2.gameObject.SetActive(true);
        soulOption3.gameObject.SetActive(true);
        
        soulIconUI1.Clear();
        soulIconUI2.Clear();
        soulIconUI3.Clear();
        
        var souldList = soulIds
            .Select(id => allGameData.FindSoulData(id))
            .Where(sd => sd != null)
            .Select(sd => sd)
            .ToList();
        
        // The preview list is rebuilt from the same resolved souls, and unused preview items are
        // destroyed.
        GameObjectUtil.PopulateViewList<RelicData, SoulPreviewItemUI>(
            soulPreviewListRoot,
            souldList,
            destroyUnusedChildren: true
        );
        for (var index = 0; index < souldList.Count; index++)
        {
            var soul = souldList[index];

            // Any index past 2 maps to null and is skipped. Only three slots have widgets,
            // although the preview list shows every resolved soul.
            GameUISelectableButton soulOption;
            switch (index)
            {
                case 0:
                    soulOption = soulOption1;
                    break;
                case 1:
                    soulOption = soulOption2;
                    break;
                case 2:
                    soulOption = soulOption3;
                    break;
                default:
                    soulOption = null;
                    break;
            }
            RelicIconUI soulIconUI;
            switch (index)
            {
                case 0:
                    soulIconUI = soulIconUI1;
                    break;
                case 1:
                    soulIconUI = soulIconUI2;
                    break;
                case 2:
                    soulIconUI = soulIconUI3;
                    break;
                default:
                    soulIconUI = null;
                    break;
            }
            
            // A filled slot hides its option button and shows the soul's icon in its place.
            if (soulOption != null)
            {
                soulOption.gameObject.SetActive(false);
            }
            if (soulIconUI != null)
            {
                soulIconUI.gameObject.SetActive(true);
             soulIconUI.Set(soul, index);   
            }
            
        }
    }

    /// <summary>
    /// Switches the main buttons together. The back, zoom and swap-champion buttons are not part of
    /// this set.
    /// </summary>
    private void MainButtonsInteractable(bool interactable)
    {
        mainClassButton.interactable = interactable;
        subClassButton.interactable = interactable;
        pyreHeartButton.interactable = interactable;
        difficultyTierButton.interactable = interactable;
        editSoulsButton.interactable = interactable;
        startButton.interactable = interactable;
        settingsButton.interactable = interactable;
    }

    private void RefreshWinStreak()
    {
    }

    private void RefreshDifficultyTierRankUI()
    {
    }

    private void RefreshProgressionUI()
    {
    }

    #endregion

    #region Input Utility
    /// <summary>
    /// Offers input to any open dialog first, then to the info widgets, then to this screen's
    /// buttons, then to the close, pointer and card-preview handling. The first handler that
    /// returns true ends the call.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (clanSelectionDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)
            || pyreHeartSelectionDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)
            || difficultyTierSelectionDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)
            || soulSelectionDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (mainClassInfo.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)
            || subClassInfo.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)
            || pyreHeartInfo.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)
            || difficultyTierInfo.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        // Back saves the selections, fades out the music over a time from balance data, and
        // returns to the SoulSavior screen.
        if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            SaveState();
            soundManager.StopMusic(allGameManagers.GetSaveManager().GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
            SetScreenActive(false);
            screenManager.SetScreenActive(ScreenName.SoulSavior, true);
            return true;
        }

        // Start fades out the music, deactivates the screen, then saves and starts the run through
        // StartRun.
        if (startButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            soundManager.StopMusic(allGameManagers.GetSaveManager().GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
            SetScreenActive(false);
            StartRun();
            soulPreviewRoot.SetActive(false);
            return true;
        }

        if (settingsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            screenManager.TryHandleSettingsInput(InputManager.Controls.Settings);
            return true;
        }

        // The soul dialog is opened with the current IDs, and the main buttons stay disabled until
        // HandleSoulDialogClosed runs.
        if (saveManager != null)
        {
            if (editSoulsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                soulPreviewRoot.SetActive(false);
                soulSelectionDialog.Open(soulIds, saveManager, screenManager);
                MainButtonsInteractable(false);
                    
                return true;
            }
        }

        // A close input opens settings the same way the settings button does, and plays a click
        // SFX.
        if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            screenManager.TryHandleSettingsInput(InputManager.Controls.Settings);

            SoundManager.PlaySfxSignal.Dispatch("UI_Click_MainMenuOpen");
            return true;
        }
        
        switch (triggeredMappingID)
        {
            // Pointer enter over the champion display switches to the examine cursor. Over
            // edit-souls it shows the preview only if any soul is chosen. Any non-null UI consumes
            // the event, even one that matches neither case.
            case InputManager.Controls.PointerEnter:
            {
                if (triggeredUI != null)
                {
                    if (triggeredUI.IsGameUIComponent(championDisplayInteractable))
                    {
                        InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Examine);
                    } 
                    else if (triggeredUI.IsGameUIComponent(editSoulsButton))
                    {
                        if (soulIds.Count > 0)
                        {
                            soulPreviewRoot.SetActive(true);
                        }
                        else
                        {
                            soulPreviewRoot.gameObject.SetActive(false);
                        }
                    }
                    return true;
                }
                break;
            }

            // Pointer exit restores the default cursor or hides the soul preview. It too consumes
            // the event for any non-null UI.
            case InputManager.Controls.PointerExit:
            {
                if (triggeredUI != null)
                {
                    if (triggeredUI.IsGameUIComponent(championDisplayInteractable))
                    {
                        InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Default);
                    }
                    else if (triggeredUI.IsGameUIComponent(editSoulsButton))
                    {
                        soulPreviewRoot.SetActive(false);
                    }

                    return true;
                }
                break;
            }

            // Collects the cards for the hovered element. In navigation mode with no UI given, it
            // collects both classes with the main champion first. The card details screen opens
            // only when at least one card resolved, and the zoom button comes back when that
            // screen completes.
            case InputManager.Controls.ShowCardPreview:
            {
                cardsToPreview.Clear();

                if (triggeredUI != null)
                {
                    if (triggeredUI.IsGameUIComponent(championDisplayInteractable))
                    {
                        CollectClassCardsToPreview(cardsToPreview, mainClassInfo, true);
                        CollectClassCardsToPreview(cardsToPreview, subClassInfo);
                    }
                    else if (triggeredUI.IsGameUIComponent(mainClassInfo.CardPreviewTooltipInteractable))
                    {
                        CollectClassCardsToPreview(cardsToPreview, mainClassInfo);
                    }
                    else if (triggeredUI.IsGameUIComponent(subClassInfo.CardPreviewTooltipInteractable))
                    {
                        CollectClassCardsToPreview(cardsToPreview, subClassInfo);
                    }
                }
                else if (InputManager.Inst.currentInputModeUsesNavigation)
                {
                    CollectClassCardsToPreview(cardsToPreview, mainClassInfo, true);
                    CollectClassCardsToPreview(cardsToPreview, subClassInfo);
                }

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
                    screenManager.OnScreenCompleted(ScreenName.CardDetails, screen =>
                    {
                        TryShowZoomButton();
                    });
                    return true;
                }
                break;
            }
        }

        return false;
    }

    /// <summary>
    /// Adds nothing without a save manager. Cards with no match in the game data are skipped.
    /// </summary>
    private void CollectClassCardsToPreview(List<CardState> cardsToPreview, RunSetupClassLevelInfoUI classInfo, bool showChampFirst = false)
    {
        if (saveManager != null)
        {
            var cards = classInfo.GetCardsForCardDetails(showChampFirst);

            // Check that the cards are valid at this level and get the correct upgrade level if they are.
            foreach (var card in cards)
            {
                // This local hides the serialized field of the same name, so lookups use the save
                // manager's game data.
                var allGameData = saveManager.GetAllGameData(); 
                var actualCard = allGameData.FindCardDataByName(card.GetAssetKey());
                if (actualCard != null)
                {
                    // Each card is looked up again by its asset key, and its CardState is built
                    // from the save manager so it reflects the player's current progress.
                    var cardState = new CardState(actualCard, saveManager, true, false);
                    cardsToPreview.Add(cardState);
                }
            }
        }
    }

    /// <summary>
    /// The zoom button shows only in navigation mode, when at least one clan side is concrete, and
    /// while none of the four selection dialogs is open.
    /// </summary>
    private void TryShowZoomButton()
    {
        bool control = InputManager.Inst.currentInputModeUsesNavigation
            && (!mainClassInfo.IsRandom || !subClassInfo.IsRandom)
            && !clanSelectionDialog.IsOpen
            && !pyreHeartSelectionDialog.IsOpen
            && !soulSelectionDialog.IsOpen 
            && !difficultyTierSelectionDialog.IsOpen;
        zoomButton.gameObject.SetActive(control);
    }

    private void HideZoomButton()
    {
        zoomButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Empties the soul selection, resets the dialog's own selection and redraws the slots. The
    /// saved last-selected IDs are not touched here.
    /// </summary>
    public void ForceResetSoulSelection()
    {
        soulIds.Clear();
 
        soulSelectionDialog.ForceResetSoulSelection();
        RefreshSouls();
    }

    #endregion
}
