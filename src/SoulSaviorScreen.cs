/*
 * Runs a menu screen for region runs. Its managers arrive through dependency injection, and once
 * all of them are present, Initialize resets the buttons, starts the music and looping sounds,
 * sets up the run options dialog and plays any pending story dialogue. ApplyScreenInput gives an
 * open options dialog the first chance at input, then tries the menu buttons, then handles escape,
 * close/cancel, link clicks and user switching. Which buttons are usable depends on the platform
 * login state, and this is refreshed when navigation returns or when a screen opened from here
 * completes. Two coroutine controllers are kept, so that restarting either one stops the previous
 * run first.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using LansaLix.Loading;
using LansaLix;
using LansaLix.Logging;
using UnityEngine.UI;

public sealed class SoulSaviorScreen : UIScreen
{
    [Header("Main Menu Screen")]
    [SerializeField] MainMenuButton dialogueFirstButton;
    [SerializeField] MainMenuButton dialogueSecondButton;
    [SerializeField] MainMenuButton mainMenuButton;
    [SerializeField] MainMenuButton startSoulSaviorRunButton;
    [SerializeField] MainMenuButton soulforgeButton;
    [SerializeField] MainMenuButton settingsButton;

    /// <summary>
    /// Covers the screen while story dialogue screens are shown, and is cleared when they finish.
    /// </summary>
    [SerializeField] GameObject blackOverlay;

    [Header("Change User Button")]
    [SerializeField] GameUISelectableButton changeUserButton;
    [SerializeField] TextMeshProUGUI usernameLabel;

    [SerializeField] GameUISelectableButton nonSwitchableUserButton;
    [SerializeField] TextMeshProUGUI nonSwitchableUsernameLabel;

    [Header("Dialogs")]
    [SerializeField] GameModeOptionsDialog soulSaviorRunOptionsDialog;
    [SerializeField] ProgressionObjectiveUI progressionObjectiveUI;

    SaveManager saveManager;
    GameStateManager gameStateManager;

    /// <summary>
    /// Rebuilt by CollectMenuButtons on every reset. It holds only the settings, main menu and
    /// soulforge buttons, so the dialogue and run buttons are never reset through it.
    /// </summary>
    List<MainMenuButton> menuButtons;
    CoroutineController showDialogueCoroutine;
    private CoroutineController startMusicCoroutine= null;

    /// <summary>
    /// Set by the loading screen's transition-starting signal. It lets the music coroutine pass its
    /// first wait before loading has fully stopped.
    /// </summary>
    private bool fadingInAfterLoadingComplete = false;

    public override void NewProviderAvailable(IProvider provider)
    {
        base.NewProviderAvailable(provider);

        // The screen marks itself active in the screen manager as soon as that manager is mapped.
        if (DepInjector.MapProvider<ScreenManager>(provider, ref screenManager))
        {
            screenManager.SetScreenActive(ScreenName.SoulSavior, true);
        }

        DepInjector.MapProvider<SaveManager>(provider, ref saveManager);
        DepInjector.MapProvider<GameStateManager>(provider, ref gameStateManager);
        DepInjector.MapProvider<SoundManager>(provider,ref soundManager);
    }

    public override ScreenName GetScreenName()
    {
        return ScreenName.SoulSavior;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority()
    {
        return ScreenManager.ScreenPriority.Bottom;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.Hidden;
    }

    protected override void Start()
    {
        base.Start();
        // Registered here and removed in OnDestroy, so the static signal does not keep calling a
        // destroyed screen.
        LoadingScreen.TransitionStartingSignal.AddListener(FadingInAfterLoadingComplete);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Stops the dialogue and music coroutines and the hub loop sound, so none of them outlive
        // the screen.
        showDialogueCoroutine?.Stop();
        startMusicCoroutine?.Stop();
        soundManager?.StopAllSfxByTag("OutpostLoop");
        LoadingScreen.TransitionStartingSignal.RemoveListener(FadingInAfterLoadingComplete);
    }

    protected override bool CanInitialize()
    {
        // Initialize waits until the save, game state and sound managers have all been injected.
        return base.CanInitialize() &&
               saveManager != null &&
               gameStateManager != null &&
               soundManager != null;
    }

    protected override void Initialize()
    {
        Log.Info(LogGroups.Gameflow, "Entered Soul Savior Menu", LogOptions.None);

        base.Initialize();

        // Unlocks are checked before the buttons are reset and the dialogue state is read.
        saveManager.CheckForNewUnlocks();

        ResetButtons();

        // Stopping first keeps only one music coroutine alive if Initialize runs more than once.
        startMusicCoroutine?.Stop();
        startMusicCoroutine = this.StartCoroutineController(WaitAndStartMusic());
        // Swaps one looping sound tag for another when this screen takes over.
        soundManager.StopAllSfxByTag("TrainLoop");
        soundManager.PlayAllSfxByTag("OutpostLoop");

        soulSaviorRunOptionsDialog.Initialize(screenManager, gameStateManager, saveManager, soundManager);

        saveManager.ProcessSaveFileCache();

        SetupUIBasedOnLoginState();

        // The progression objective stays hidden until ShowDialogueCoroutine finishes and shows
        // it.
        DisplayProgressionUI(false);

        // Force the acquisition of a platform ID if it is needed for the game and not currently present. 
        // Do not allow things to continue until it is successfully acquired.
        if (!AppManager.PlatformServices.HasPlayerID() && AppManager.PlatformServices.IsPlayerIDNeededForPlay())
        {
            AppManager.PlatformServices.ShowAcquirePlayerIdDialog(screenManager);
        }

        //Sequence of dialogue events
        showDialogueCoroutine?.Stop();
        // Stop and restart, so only one dialogue sequence runs at a time.
        showDialogueCoroutine = this.StartCoroutineController(ShowDialogueCoroutine());
    }

    private void FadingInAfterLoadingComplete()
    {
        fadingInAfterLoadingComplete = true;
    }

    private IEnumerator WaitAndStartMusic()
    {
        // The first wait ends either when the transition signal has fired or when loading is idle.
        // A delay from balance data follows, then a second wait for loading to be idle, and only
        // then does the music start with the configured cross-fade.
        yield return new WaitUntil(() => { return fadingInAfterLoadingComplete || !LoadingScreen.IsWorking(); });
        var balanceData = saveManager.GetBalanceData();
        yield return CoroutineHelper.DelayForTimeOrFrameEquivalent(balanceData.GetMusicStartAfterLoadScreenDelayTimeLongSecs(), 60f);
        yield return new WaitUntil(() => !LoadingScreen.IsWorking());
        soundManager.PlayMusic("Outpost", balanceData.GetMusicStartAfterLoadScreenCrossFadeTimeSecs());
        soundManager.TransitionToSnapshot("Alt");
        // Clearing the field marks the coroutine as finished, so OnDestroy and Initialize find
        // nothing to stop.
        startMusicCoroutine= null;
    }

    public override void SetScreenActive(bool active)
    {
        base.SetScreenActive(active);

        if (!active)
        {
            // Leaving the screen cancels the dialogue sequence. SetScreenInteractable can start it
            // again later.
            showDialogueCoroutine?.Stop();
        }
    }

    public override void SetScreenInteractable(bool setInteractable)
    {
        // Read before the base call, so that only a change from non-interactable to interactable
        // counts.
        bool wasInteractable = IsInteractable();

        base.SetScreenInteractable(setInteractable);

        // The dialogue sequence restarts only on that change, with no sequence running and UI
        // navigation allowed. Example: a call with true while the screen is already interactable
        // starts nothing.
        if ((((showDialogueCoroutine == null || !showDialogueCoroutine.IsRunning()) &&
                AllowUINavigation()) && setInteractable && !wasInteractable))
        {
            showDialogueCoroutine = this.StartCoroutineController(ShowDialogueCoroutine());
        }
    }

    protected override void ToggleScreenNavigation(bool canNavigate)
    {
        base.ToggleScreenNavigation(canNavigate);

        if (canNavigate)
        {
            // When navigation returns, for example after a dialog closes, the login-dependent
            // buttons are refreshed.
            SetupUIBasedOnLoginState();
        }
    }

    private void SetupUIBasedOnLoginState()
    {
        // Returns early, with only a debug log, if the screen manager does not report this screen
        // as active.
        if (!screenManager.GetScreenActive(ScreenName.SoulSavior))
        {
            Log.Debug(LogGroups.UI, "SetupUIBasedOnLoginState called when Soul Savior is not active", LogOptions.None);
            return;
        }

        // if the platform supports a player "login" system
        if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.UserLogin))
        {
            // turn off some navigation if the player isn't logged in
            bool isLoggedIn = AppManager.PlatformServices.HasPlayerID();
            // All six buttons follow the login state. SetupDialogueUI runs afterwards and sets the
            // two dialogue buttons' interactable flag again from dialogue availability.
            dialogueFirstButton.Button.interactable = isLoggedIn;
            dialogueSecondButton.Button.interactable = isLoggedIn;
            startSoulSaviorRunButton.Button.interactable = isLoggedIn;
            settingsButton.Button.interactable = isLoggedIn;
            mainMenuButton.Button.interactable = isLoggedIn;
            soulforgeButton.Button.interactable = isLoggedIn;

            // for the player ID dialog system
            if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.AllowUserSwitching))
            {
                // Only the user button that matches switching support is toggled, and the other
                // one keeps its current active state.
                changeUserButton.gameObject.SetActive(isLoggedIn);
            }
            else
            {
                nonSwitchableUserButton.gameObject.SetActive(isLoggedIn);
            }

            // Update username if logged in
            if (isLoggedIn)
            {
                string username = AppManager.PlatformServices.GetPlayerDisplayName();
                if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.AllowUserSwitching))
                {
                    usernameLabel.SetTextSafe(username, false);
                }
                else
                {
                    nonSwitchableUsernameLabel.SetTextSafe(username, false);
                }
            }

            // Default selection is re-run after the interactable states have changed.
            screenManager.SelectDefaultGameObject();
        }
        else
        {
            // On platforms without user login, both user buttons are hidden.
            changeUserButton.gameObject.SetActive(false);
            nonSwitchableUserButton.gameObject.SetActive(false);
        }

        // Runs on both branches, including the no-login case.
        SetupDialogueUI();
    }

    private void SetupDialogueUI()
    {
        // Each dialogue button is shown and enabled only when the save reports dialogue for that
        // button's slot type.
        bool showCuttersRestDialogue = saveManager.DoesOutpostLocationHaveDialogue(dialogueFirstButton.GetSlotType(), DLC.Railforged);
        dialogueFirstButton.gameObject.SetActive(showCuttersRestDialogue);
        dialogueFirstButton.Button.interactable = showCuttersRestDialogue;

        bool showVeinDialogue = saveManager.DoesOutpostLocationHaveDialogue(dialogueSecondButton.GetSlotType(), DLC.Railforged);
        dialogueSecondButton.gameObject.SetActive(showVeinDialogue);
        dialogueSecondButton.Button.interactable = showVeinDialogue;
    }

    private IEnumerator ShowDialogueCoroutine()
    {
        blackOverlay.SetActive(true);
        // The overlay stays up for as long as the story dialogue screens take, and the objective
        // appears only afterwards.
        yield return screenManager.TryShowStoryDialogueScreens(DLC.Railforged, GetScreenName());
        blackOverlay.SetActive(false);
        DisplayProgressionUI(true);
    }

    private void DisplayProgressionUI(bool visible)
    {
        var storyProgressionData = saveManager.GetNextStoryProgressionData(DLC.Railforged);
        // Hidden when not asked to show, when there is no next objective, or when the objective is
        // marked hidden.
        if (visible && storyProgressionData != null && !storyProgressionData.IsHiddenObjective())
        {
            progressionObjectiveUI.gameObject.SetActive(true);
            progressionObjectiveUI.Set(storyProgressionData, saveManager);
        }
        else
        {
            progressionObjectiveUI.gameObject.SetActive(false);
        }
    }

    public override void OnLanguageChanged()
    {
        // Rebuilding the objective refreshes its text for the new language, but only if it is
        // currently shown.
        if(progressionObjectiveUI.isActiveAndEnabled)
        {
            DisplayProgressionUI(true);
        }
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return startSoulSaviorRunButton.Button;
    }

    public bool IsSoulSaviorRunOptionsDialogOpen()
    {
        return soulSaviorRunOptionsDialog.IsOpen;
    }

    public bool IsAnyDialogOpen()
    {
        // Any pushed navigation layer counts as an open dialog, not just the run options dialog.
        return navigationLayerStack.Count > 0;
    }

    public void CloseDialogs()
    {
        if (soulSaviorRunOptionsDialog.IsOpen)
        {
            soulSaviorRunOptionsDialog.Close();
        }
    }

    public void OpenSoulSaviorRunOptionsDialog()
    {
        // Closing the dialog calls HandleOptionsDialogClosed, which pops the layer pushed on the
        // next line and resets the buttons.
        soulSaviorRunOptionsDialog.Open(HandleOptionsDialogClosed);
        PushNavigationLayer(soulSaviorRunOptionsDialog);
    }

    public void EnableDLCToggle()
    {

    }

    public void DisableDLCToggle()
    {

    }

    private bool TryTriggerButton(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // An else-if chain: at most one button acts per input, in the order listed here.
        if (dialogueFirstButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            screenManager.TryShowCharacterDialogueScreen(DialogueTriggerType.OptionalRiftStationAppearance, DialogueSlotType.CuttersRest, DLC.Railforged);
            SelectButton(dialogueFirstButton, ScreenName.CharacterDialogue);
        }
        else if (dialogueSecondButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            screenManager.TryShowCharacterDialogueScreen(DialogueTriggerType.OptionalRiftStationAppearance, DialogueSlotType.TheVein, DLC.Railforged);
            SelectButton(dialogueSecondButton, ScreenName.CharacterDialogue);
        }
        else if (startSoulSaviorRunButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // If a region run already exists, the button opens the options dialog instead of
            // starting a new run directly.
            if (saveManager != null && saveManager.HasRun(RunType.RegionRun))
            {
                OpenSoulSaviorRunOptionsDialog();
                // No screen is passed, so no completion callback is registered. The dialog's close
                // handler does the reset instead.
                SelectButton(startSoulSaviorRunButton);
            }
            else
            {
                gameStateManager.StartNewRun(RunType.RegionRun, string.Empty);
                SelectButton(startSoulSaviorRunButton, ScreenName.SoulSaviorRunSetup);
            }
        }
        else if (settingsButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            screenManager.TryHandleSettingsInput(InputManager.Controls.Settings);
            SelectButton(settingsButton, ScreenName.Settings);
        }
        else if (mainMenuButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            screenManager.SetScreenActive(ScreenName.MainMenu, true);
            SelectButton(mainMenuButton, ScreenName.MainMenu);
        }
        else if (soulforgeButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            screenManager.SetScreenActive(ScreenName.Soulforge, true);
            SelectButton(soulforgeButton, ScreenName.Soulforge);
        }
        else
        {
            return false;
        }

        return true;
    }

    private void PrepareForMusicTransition(string snapshotName)
    {
        // The mute snapshot and the delay before the transition both depend on the same platform
        // feature. Without that feature the delay is 0.
        if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
        {
            soundManager.TransitionToSnapshot("Mute");
        }
        float delayPreTransitionInSeconds = AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions) ? saveManager.GetBalanceData().GetMusicStartAfterLoadScreenCrossFadeTimeSecs() : 0;
        // The static flag is cleared first. The coroutine then waits until TriggerMusicTransition
        // sets it and loading is idle. The coroutine runs on the global behaviour, not on this
        // screen, so it is not stopped with the screen.
        screenReadyForAltMusic = false;
        GlobalMonoBehavior.Inst.StartCoroutine(StartMusicSnapshotAfterDelay(snapshotName, delayPreTransitionInSeconds, soundManager));
    }
    
    /// <summary>
    /// Static, so the value is shared by every instance and by the static coroutine.
    /// </summary>
    static bool screenReadyForAltMusic = false;

    private static void TriggerMusicTransition(IScreen _)
    {
        screenReadyForAltMusic = true;
    }

    private static IEnumerator StartMusicSnapshotAfterDelay(string snapshotName, float delayPreTransitionInSeconds, SoundManager soundManager)
    {
        yield return new WaitUntil(() => screenReadyForAltMusic && !LoadingScreen.IsWorking());
        // The delay runs only after both wait conditions are met.
        yield return new WaitForSeconds(delayPreTransitionInSeconds);
        soundManager.TransitionToSnapshot(snapshotName);
    }

    private void HandleOptionsDialogClosed()
    {
        // Pops the navigation layer that OpenSoulSaviorRunOptionsDialog pushed.
        PopNavigationLayer(soulSaviorRunOptionsDialog);
        ResetButtons();
    }

    private void ResetButtons()
    {
        CollectMenuButtons();
        foreach (var button in menuButtons)
        {
            button.ResetButton();
        }
        // The login-based setup runs only when at least one of the three buttons is assigned.
        if (menuButtons.Count > 0)
        {
            SetupUIBasedOnLoginState();
        }
    }

    private void SelectButton(MainMenuButton selectedButton, ScreenName openedScreen = ScreenName.NONE)
    {
        if (openedScreen != ScreenName.NONE)
        {
            // Resets the buttons when the opened screen reports completion. ScreenName.NONE
            // registers nothing.
            screenManager.OnScreenCompleted(openedScreen, (screen) =>
            {
                ResetButtons();
            });
        }
    }

    private void CollectMenuButtons()
    {
        if (menuButtons == null)
        {
            menuButtons = new List<MainMenuButton>();
        }
        // Cleared on every call, so repeated resets do not add duplicates.
        menuButtons.Clear();

        AddIfNotNull(menuButtons, settingsButton);
        AddIfNotNull(menuButtons, mainMenuButton);
        AddIfNotNull(menuButtons, soulforgeButton);
    }

    static void AddIfNotNull<T>(List<T> list, T item) where T : UnityEngine.Object
    {
        // The constraint makes this the UnityEngine.Object equality check, so destroyed objects
        // are skipped as well.
        if(item != null)
        { 
            list.Add(item);
        }
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // The options dialog sees input only while it is open, and input it handles goes no
        // further.
        if (soulSaviorRunOptionsDialog.IsOpen &&
            soulSaviorRunOptionsDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (TryTriggerButton(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }
        // Escape opens settings the same way the settings button does, and adds a click sound.
        if (triggeredMappingID == InputManager.Controls.Escape)
        {
            screenManager.TryHandleSettingsInput(InputManager.Controls.Settings);
            SoundManager.PlaySfxSignal.Dispatch("UI_Click_MainMenuOpen");
            SelectButton(settingsButton, ScreenName.Settings);
            return true;
        }
        // Close or cancel goes back to the main menu and resets the buttons when that screen
        // completes.
        if (triggeredMappingID == InputManager.Controls.Close || triggeredMappingID == InputManager.Controls.Cancel)
        {
            screenManager.SetScreenActive(ScreenName.MainMenu, true);
            SoundManager.PlaySfxSignal.Dispatch("UI_Click");
            SelectButton(mainMenuButton, ScreenName.MainMenu);
            return true;
        }
        if (InputHelper.IsClickInput(triggeredMappingID, mapping))
        {
            // A click on a component that has a UrlButton sub-component activates the link, but
            // only when the input is not held.
            UrlButton button = triggeredUI?.GetUISubComponent<UrlButton>();
            if (button != null && mapping.IsNotHeld())
            {
                button.Activate();
                return true;
            }
        }
        // Switching users needs the change-user button to be showing and the platform to support
        // both login and user switching.
        if (triggeredMappingID == InputManager.Controls.AccessHud && changeUserButton.gameObject.activeSelf &&
            AppManager.PlatformServices.SupportsFeature(PlatformFeature.UserLogin) && AppManager.PlatformServices.SupportsFeature(PlatformFeature.AllowUserSwitching))
        {
            AppManager.PlatformServices.ShowAcquirePlayerIdDialog(screenManager);
            return true;
        }
        return true;
    }
}
