/*
 * Keeps a settings screen in step with the game's preferences, graphics and language managers, and
 * writes user changes back to them. Initialize must run first. It stores the managers, loads every
 * control from the current values, hides entries the platform does not support, subscribes to
 * control and manager signals, and collects the tabs. Dropdown choices and the volume and scroll
 * controls report back through signal handlers, while toggles, buttons and tab switching are
 * resolved inside ApplyScreenInput in a fixed priority order. Manager signals push outside changes
 * back into the controls, and RemoveListeners detaches those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;

public sealed class SettingsDialog : ScreenDialog
{
    // --- Data ---
    [Header("Audio")]
    [SerializeField]
    VolumeControl globalVolumeControl;
    [SerializeField]
    VolumeControl sfxVolumeControl;
    [SerializeField]
    VolumeControl musicVolumeControl;
    [SerializeField]
    GameUISelectableToggle backgroundMuteToggle;

    [Header("Graphics")]
    [SerializeField]
    SettingsTab graphicsTab;
    [SerializeField]
    GameUISelectableToggle graphicsQualityToggle;
    [SerializeField]
    GameUISelectableDropdown resolutionDropdown;
    [SerializeField]
    GameUISelectableDropdown fullScreenDropdown;
    [SerializeField]
    GameUISelectableToggle vsyncToggle;
    [SerializeField]
    GameUISelectableDropdown framerateDropdown;

    [Header("Gameplay")]
    [SerializeField]
    GameUISelectableDropdown gameSpeedDropdown;
    [SerializeField]
    GameUISelectableDropdown dialogueSpeedDropdown;
    [SerializeField]
    GameUISelectableToggle roomScrollToggle;
    [SerializeField]
    GameUISelectableToggle titanTrialDefaultToggle;
    [SerializeField]
    ScrollSensitivityControl scrollSensitivityControl;
    [SerializeField]
    GameUISelectableToggle loreTooltipsToggle;
    [SerializeField]
    GameUISelectableButton keyMappingButton;

    [Header("Accessibility")]
    [SerializeField]
    GameUISelectableToggle backgroundScrollToggle;
    [SerializeField]
    GameUISelectableToggle cameraShakeToggle;
    [SerializeField]
    GameUISelectableDropdown colorblindModeDropdown;
    [SerializeField]
    GameUISelectableDropdown uiScaleDropdown;
    [SerializeField]
    GameUISelectableButton safeZoneButton;

    [Header("Other")]
    [SerializeField]
    GameUISelectableDropdown languageDropdown;
    [SerializeField]
    GameUISelectableToggle streamerModeToggle;
    [SerializeField]
    GameUISelectableToggle googlyEyesToggle;
    [SerializeField]
    GameUISelectableToggle refreshRateUncapToggle;
    [SerializeField]
    GameUISelectableButton resetSaveButton;

    [Header("Reset save confirmation")]
    [SerializeField, LocalizedTextKey]
    string confirmResetSaveKey;
    [SerializeField, LocalizedTextKey]
    string confirmResetSaveKey2;
    [SerializeField, LocalizedTextKey]
    string confirmResetSaveButtonKey;
    [SerializeField, LocalizedTextKey]
    string cancelResetSaveButtonKey;
    [SerializeField]
    Color confirmResetSaveColor;
    [SerializeField]
    float confirmResetSaveButtonDelay;

    /// <summary>
    /// Filled in Initialize from child SettingsTab components, in the order GetComponentsInChildren
    /// returns them; that order decides which tab SetActive opens first and how AdjustTab cycles.
    /// </summary>
    List<SettingsTab> tabs = new List<SettingsTab>();
    /// <summary>
    /// Stays -1 until ActivateTab first runs. From -1, AdjustTab(1) gives 0 and AdjustTab(-1) gives
    /// -2, which wraps to the last tab.
    /// </summary>
    int tabIndex = -1;
    SaveManager saveManager;
    PreferencesManager preferencesManager;
    GraphicsSettingsManager graphicsManager;
    LanguageManager languageManager;
    ScreenManager screenManager;
    /// <summary>
    /// Kept in the same order as the language dropdown's options, so HandleLanguageChosen can turn
    /// a chosen index back into a language code.
    /// </summary>
    List<TextInLanguage> languageNames = new List<TextInLanguage>();

    /// <summary>
    /// These arrays fix the order of their dropdowns' options, and the handlers read them by the
    /// chosen index: picking index 2 in the game speed dropdown stores GameSpeed.Ultra.
    /// </summary>
    static readonly SaveManager.GameSpeed[]              GameSpeedOptions = { SaveManager.GameSpeed.Normal, SaveManager.GameSpeed.Fast,     SaveManager.GameSpeed.Ultra,        SaveManager.GameSpeed.SuperUltra };
    static readonly GraphicsSettingsManager.FullscreenOptions[]     FullscreenOptions = { GraphicsSettingsManager.FullscreenOptions.No, GraphicsSettingsManager.FullscreenOptions.Borderless, GraphicsSettingsManager.FullscreenOptions.Exclusive };
    /// <summary>
    /// Custom is last here, so when Initialize filters it out, indices 0 and 1 of the shorter
    /// dropdown still map to Default and RedGreen in HandleColorblindModeChosen.
    /// </summary>
    static readonly PreferencesManager.AccessibilityColorMode[] ColorblindOptions = { PreferencesManager.AccessibilityColorMode.Default, PreferencesManager.AccessibilityColorMode.RedGreen, PreferencesManager.AccessibilityColorMode.Custom };
    static readonly PreferencesManager.UIScaleMode[] UIScaleOptions =
    {
        PreferencesManager.UIScaleMode.Default,
        PreferencesManager.UIScaleMode.Large
    };

    // --- Logic ---
    public void RemoveListeners()
    {
        // Detaches the handlers attached in Initialize. The control signals are not null-checked,
        // but the manager fields are null until Initialize runs, hence the ?. below.
        gameSpeedDropdown.optionChosenSignal.RemoveListener(HandleGameSpeedChosen);
        dialogueSpeedDropdown.optionChosenSignal.RemoveListener(HandleDialogueSpeedChosen);
        resolutionDropdown.optionChosenSignal.RemoveListener(HandleResolutionChosen);
        fullScreenDropdown.optionChosenSignal.RemoveListener(HandleFullscreenChosen);
        framerateDropdown.optionChosenSignal.RemoveListener(HandleFramerateChosen);
        languageDropdown.optionChosenSignal.RemoveListener(HandleLanguageChosen);
        scrollSensitivityControl.scrollSensitivitySetSignal.RemoveListener(HandleScrollSensitivitySet);
        colorblindModeDropdown.optionChosenSignal.RemoveListener(HandleColorblindModeChosen);
        uiScaleDropdown.optionChosenSignal.RemoveListener(HandleUIScaleChosen);

        globalVolumeControl.volumeSetSignal.RemoveListener(HandleGlobalVolumeSet);
        sfxVolumeControl.volumeSetSignal.RemoveListener(HandleSfxVolumeSet);
        musicVolumeControl.volumeSetSignal.RemoveListener(HandleMusicVolumeSet);
        
        graphicsManager?.screenSettingsChangedSignal.RemoveListener(HandleScreenSettingsChangedSignal);
        graphicsManager?.screenSettingsOptionsChangedSignal.RemoveListener(HandleScreenSettingsOptionsChangedSignal);
        preferencesManager?.audioPreferencesChanged.RemoveListener(HandleAudioSettingsChangedSignal);
        
    }

    public override void SetActive(
        bool setActive,
        GameObject owner = null,
        Action updateCallback = null,
        Action finishedCallback = null)
    {
        // Opening the dialog always resets it to the first tab. This needs Initialize to have
        // filled tabs with at least one tab, or tabs[0] throws.
        base.SetActive(setActive, owner, updateCallback, finishedCallback);

        if (setActive)
            ActivateTab(tabs[0]);
    }

    public override void Close()
    {
        base.Close();
        SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
        // Open dropdowns are closed after the base close and the cancel sound.
        CloseDropdowns();
    }

    void CloseDropdowns()
    {
        // Each dropdown passes through GameObjectUtil.OrNull before ?., so any dropdown for which
        // it yields null is skipped rather than closed.
        GameObjectUtil.OrNull(resolutionDropdown)?.Close();
        GameObjectUtil.OrNull(fullScreenDropdown)?.Close();
        GameObjectUtil.OrNull(framerateDropdown)?.Close();
        GameObjectUtil.OrNull(gameSpeedDropdown)?.Close();
        GameObjectUtil.OrNull(dialogueSpeedDropdown)?.Close();
        GameObjectUtil.OrNull(languageDropdown)?.Close();
        GameObjectUtil.OrNull(colorblindModeDropdown)?.Close();
        GameObjectUtil.OrNull(uiScaleDropdown)?.Close();
    }

    public void Initialize(
        SaveManager saveManager,
        ScreenManager screenManager,
        PreferencesManager preferencesManager,
        GraphicsSettingsManager graphicsManager,
        LanguageManager languageManager)
    {
        // Every handler below reads these fields, and the input branches in ApplyScreenInput check
        // preferencesManager and screenManager for null before using them.
        this.saveManager = saveManager;
        this.preferencesManager = preferencesManager;
        this.graphicsManager = graphicsManager;
        this.languageManager = languageManager;
        this.screenManager = screenManager;

        // These subscriptions let changes made outside the dialog, such as a resolution change or
        // new screen options, refresh the controls.
        graphicsManager.screenSettingsChangedSignal.AddListener(HandleScreenSettingsChangedSignal);
        graphicsManager.screenSettingsOptionsChangedSignal.AddListener(HandleScreenSettingsOptionsChangedSignal);
        preferencesManager.audioPreferencesChanged.AddListener(HandleAudioSettingsChangedSignal);

        // Each volume control is loaded with its mute flag and level before its listener is
        // attached.
        globalVolumeControl.Set(preferencesManager.GlobalAudioMuted, preferencesManager.GlobalAudioVolume);
        globalVolumeControl.volumeSetSignal.AddListener(HandleGlobalVolumeSet);
        sfxVolumeControl.Set(preferencesManager.SfxAudioMuted, preferencesManager.SfxAudioVolume);
        sfxVolumeControl.volumeSetSignal.AddListener(HandleSfxVolumeSet);
        musicVolumeControl.Set(preferencesManager.MusicAudioMuted, preferencesManager.MusicAudioVolume);
        musicVolumeControl.volumeSetSignal.AddListener(HandleMusicVolumeSet);
        backgroundMuteToggle.isOn = preferencesManager.MutedInBackground;

        // The whole graphics tab is hidden when the platform reports a fixed graphics quality.
        graphicsTab.SetVisible(!AppManager.PlatformServices.HasFixedGraphicsQuality());
        graphicsQualityToggle.isOn = preferencesManager.HighGraphicsQuality;

        // Options are localization keys, and the current value is selected by the same key, so the
        // selection matches by string.
        fullScreenDropdown.SetOptions(FullscreenOptions.Select(option => option.GetLocKey()).ToList());
        fullScreenDropdown.SetValue(graphicsManager.CurrentScreenSettings.FullscreenOption.GetLocKey());
        fullScreenDropdown.optionChosenSignal.AddListener(HandleFullscreenChosen);

        // Any nonzero vSyncCount counts as vsync on, so both 1 and 2 tick the toggle.
        vsyncToggle.isOn = graphicsManager.CurrentScreenSettings.vSyncCount != 0;
        RefreshFramerateDropdownVisibility();

        // The current framerate is selected by its ToString text, so it is only found if the same
        // number appears in TargetFramerates.
        framerateDropdown.SetOptions(graphicsManager.TargetFramerates.Select(r => r.ToString()).ToList());
        framerateDropdown.SetValue(graphicsManager.CurrentScreenSettings.framerateForVsyncCount0.ToString());
        framerateDropdown.optionChosenSignal.AddListener(HandleFramerateChosen);

        resolutionDropdown.SetOptions(graphicsManager.SupportedResolutions.Select(r => r.ToString()).ToList());
        resolutionDropdown.SetValue(graphicsManager.CurrentScreenSettings.resolution.ToString());
        resolutionDropdown.optionChosenSignal.AddListener(HandleResolutionChosen);

        streamerModeToggle.isOn = preferencesManager.StreamerModeEnabled;
        googlyEyesToggle.isOn = preferencesManager.GooglyEyesEnabled;
        // The uncap toggle reads vSyncCount below 2 as on: 0 and 1 show on, 2 shows off. On
        // platforms without the cap feature, the toggle's whole settings entry is hidden instead.
        if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.RefreshRateCap))
            refreshRateUncapToggle.isOn = preferencesManager.ScreenSettings.vSyncCount < 2;
        else
            GetSettingsEntryRoot(refreshRateUncapToggle)?.SetActive(false);

        roomScrollToggle.isOn = preferencesManager.RoomDragScroll;
        titanTrialDefaultToggle.isOn = preferencesManager.TitanTrialDefault;
        // Game speed options come from GameSpeedOptions, so the dropdown index lines up with that
        // array in HandleGameSpeedChosen.
        gameSpeedDropdown.SetOptions(GameSpeedOptions.Select(option => option.GetLocKey()).ToList());
        gameSpeedDropdown.SetValue(GameSpeedHelpers.GetLocKey(preferencesManager.GameSpeedMode));
        gameSpeedDropdown.optionChosenSignal.AddListener(HandleGameSpeedChosen);
        dialogueSpeedDropdown.SetOptions(DialogueSpeedHelper.enumValues.Select(enumValue => enumValue.value.GetLocKey()).ToList());
        dialogueSpeedDropdown.SetValue(preferencesManager.DialogueSpeed.GetLocKey());
        dialogueSpeedDropdown.optionChosenSignal.AddListener(HandleDialogueSpeedChosen);

        // Room drag scrolling is only offered with mouse and keyboard, and the titan trial default
        // only once the save has unlocked that feature. The ?. skips a control that has no
        // SettingsEntry parent.
        GetSettingsEntryRoot(roomScrollToggle)?.SetActive(AppManager.PlatformServices.SupportsFeature(PlatformFeature.MouseAndKeyboard));
        GetSettingsEntryRoot(titanTrialDefaultToggle)?.SetActive(saveManager.IsTrueFinalBossFeatureUnlocked());

        backgroundScrollToggle.isOn = preferencesManager.BattleBackgroundStaticEnabled;
        cameraShakeToggle.isOn = preferencesManager.CameraShakeEnabled;
        var allowsManualConfig = AppManager.PlatformServices.SupportsFeature(PlatformFeature.ManualConfigFiles);
        // Filtering keeps the array order, so removing only the trailing Custom entry leaves the
        // remaining indices valid.
        colorblindModeDropdown.SetOptions(ColorblindOptions
			.Where(option => allowsManualConfig || option != PreferencesManager.AccessibilityColorMode.Custom) // Exclude Custom mode, which requires manual config file editing.
			.Select(option => option.GetLocKey())
			.ToList());
        var colorblindMode = preferencesManager.ColorblindMode;
        // A stored Custom mode that this platform cannot offer is shown as Default. Only the
        // displayed value changes; the preference is left as it is.
        if (!allowsManualConfig && colorblindMode == PreferencesManager.AccessibilityColorMode.Custom)
            colorblindMode = PreferencesManager.AccessibilityColorMode.Default;
        colorblindModeDropdown.SetValue(colorblindMode.GetLocKey());
        colorblindModeDropdown.optionChosenSignal.AddListener(HandleColorblindModeChosen);
        uiScaleDropdown.SetOptions(UIScaleOptions.Select(s => s.GetLocKey()).ToList());
        uiScaleDropdown.SetValue(preferencesManager.GetUIScaleMode().GetLocKey());
        uiScaleDropdown.optionChosenSignal.AddListener(HandleUIScaleChosen);

        keyMappingButton.gameObject.SetActive(AppManager.PlatformServices.SupportsFeature(PlatformFeature.KeyRemapping));
        safeZoneButton.gameObject.SetActive(AppManager.PlatformServices.SupportsFeature(PlatformFeature.SafeZoneAdjustment));

        // Languages are sorted by their display order and wrapped as TextInLanguage, and the list
        // is kept for index lookup later.
        languageNames = languageManager.SupportedLanguages.OrderBy(lang => lang.languageCode.GetDisplayOrder()).Select(lang => new TextInLanguage(lang)).ToList();
        var matchedLanguageIndex = languageNames.FindIndex(lang => lang.language == LocalizationUtil.CurrentLanguage);
        // If the current language is not among the supported ones, the first entry is shown. This
        // assumes at least one supported language, or languageNames[0] throws.
        if (matchedLanguageIndex < 0)
            matchedLanguageIndex = 0;
        languageDropdown.SetOptions(languageNames);
        languageDropdown.SetValue(languageNames[matchedLanguageIndex]);
        languageDropdown.optionChosenSignal.AddListener(HandleLanguageChosen);

        // The language can only be changed while the main menu or SoulSavior screen is the top
        // full screen; elsewhere the dropdown is disabled.
        var isInMainMenu = screenManager.GetTopFullScreen() == ScreenName.MainMenu || screenManager.GetTopFullScreen() == ScreenName.SoulSavior;
        languageDropdown.SetState(isInMainMenu ? GameUISelectableButton.State.Static : GameUISelectableButton.State.Disabled);

        if(CoreUtil.IsPaxDemoBuild())
        {
            // When CoreUtil.IsPaxDemoBuild() is true, the dropdown's parent object is hidden,
            // which removes the whole language row.
            languageDropdown.transform.parent.gameObject.SetActive(false);
        }

        GetSettingsEntryRoot(scrollSensitivityControl)?.SetActive(AppManager.PlatformServices.SupportsFeature(PlatformFeature.MouseAndKeyboard));
        scrollSensitivityControl.Set(preferencesManager.ScrollSensitivity);
        scrollSensitivityControl.scrollSensitivitySetSignal.AddListener(HandleScrollSensitivitySet);

        // This runs after the platform checks above have deactivated entries. With the default
        // includeInactive of false, entries on inactive objects get no index, and the rest are
        // numbered 0, 1, 2 and so on, restarting for each tab.
        tabs = new List<SettingsTab>(GetComponentsInChildren<SettingsTab>());
        foreach(var t in tabs)
        {
            var entries = t.SectionRoot.GetComponentsInChildren<SettingsEntry>();
            for (var i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                entry.SetIndex(i);
            }
        }
    }

    void RefreshFramerateDropdownVisibility()
    {
        // The framerate entry only shows in a player build with vsync off, because
        // framerateForVsyncCount0 only applies when vSyncCount is 0.
        GetSettingsEntryRoot(framerateDropdown)?.SetActive(!Application.isEditor && !vsyncToggle.isOn);
    }

    void HandleGlobalVolumeSet(bool muted, float volume)
    {
        // The volume handlers write the mute flag and the level from the control straight into the
        // matching preferences.
        preferencesManager.GlobalAudioMuted = muted;
        preferencesManager.GlobalAudioVolume = volume;
    }

    void HandleMusicVolumeSet(bool muted, float volume)
    {
        preferencesManager.MusicAudioMuted = muted;
        preferencesManager.MusicAudioVolume = volume;
    }

    void HandleSfxVolumeSet(bool muted, float volume)
    {
        preferencesManager.SfxAudioMuted = muted;
        preferencesManager.SfxAudioVolume = volume;
    }

    void HandleBackgroundMuteSet(bool muted) => preferencesManager.MutedInBackground = muted;

    void HandleScrollSensitivitySet(int scrollSensitivity) => preferencesManager.ScrollSensitivity = scrollSensitivity;

    /// <summary>
    /// Input is offered in priority order, and the first consumer returns true: open dropdowns, the
    /// base dialog, the controls, tab headers, tab shortcuts, toggles, then buttons.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Check dropdowns closed first
        if (resolutionDropdown.TryClose(mapping, triggeredUI) | 
            fullScreenDropdown.TryClose(mapping, triggeredUI) |
            framerateDropdown.TryClose(mapping, triggeredUI) | 
            gameSpeedDropdown.TryClose(mapping, triggeredUI) | 
            dialogueSpeedDropdown.TryClose(mapping, triggeredUI) | 
            languageDropdown.TryClose(mapping, triggeredUI) | 
            colorblindModeDropdown.TryClose(mapping, triggeredUI) | 
            uiScaleDropdown.TryClose(mapping, triggeredUI))
        {
            return true;
        }

        if (base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            return true;

        // Here || stops at the first control that consumes the input, so earlier controls take
        // precedence.
        if (globalVolumeControl.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) || 
            sfxVolumeControl.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            musicVolumeControl.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) || 
            resolutionDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            fullScreenDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            framerateDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            gameSpeedDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            dialogueSpeedDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            languageDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            scrollSensitivityControl.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            colorblindModeDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            uiScaleDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        foreach (var tab in tabs)
        {
            // A triggered tab header activates that tab and consumes the input.
            if (tab.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                ActivateTab(tab);
                return true;
            }
        }

        // TabLeft and TabRight cycle through the tabs with wraparound and always consume the
        // input.
        switch (triggeredMappingID)
        {
            case InputManager.Controls.TabLeft:
                AdjustTab(-1);
                return true;
            case InputManager.Controls.TabRight:
                AdjustTab(1);
                return true;
        }

        // The toggles are only handled once Initialize has set preferencesManager. Each Toggle()
        // returns the new state, which is written straight to the matching preference.
        if (preferencesManager != null)
        {
            if (roomScrollToggle.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                preferencesManager.RoomDragScroll = roomScrollToggle.Toggle();
                return true;
            }
            else if (titanTrialDefaultToggle.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                preferencesManager.TitanTrialDefault = titanTrialDefaultToggle.Toggle();
                return true;
            }
            else if (graphicsQualityToggle.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                preferencesManager.HighGraphicsQuality = graphicsQualityToggle.Toggle();
                return true;
            }
            else if (vsyncToggle.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                // Visibility is refreshed from the new toggle state at once. The settings are then
                // taken from the graphics manager, vSyncCount is set to 1 or 0, and the settings
                // are assigned through preferences.
                var newVsyncState = vsyncToggle.Toggle();
                RefreshFramerateDropdownVisibility();
                var screenSettings = graphicsManager.CurrentScreenSettings;
                screenSettings.vSyncCount = newVsyncState ? 1 : 0;
                preferencesManager.ScreenSettings = screenSettings;
                return true;
            }
            else if (streamerModeToggle.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                preferencesManager.StreamerModeEnabled = streamerModeToggle.Toggle();
                return true;
            }
            else if (backgroundScrollToggle.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                preferencesManager.BattleBackgroundStaticEnabled = backgroundScrollToggle.Toggle();
                return true;
            }
            else if (cameraShakeToggle.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                preferencesManager.CameraShakeEnabled = cameraShakeToggle.Toggle();
                return true;
            }
            else if (backgroundMuteToggle.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                preferencesManager.MutedInBackground = backgroundMuteToggle.Toggle();
                return true;
            }
            else if (googlyEyesToggle.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                preferencesManager.GooglyEyesEnabled = googlyEyesToggle.Toggle();
                return true;
            }
            else if (refreshRateUncapToggle.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                // Uncapped stores vSyncCount 1 and capped stores 2. This shares vSyncCount with
                // the vsync toggle: turning vsync off stores 0, which
                // HandleScreenSettingsChangedSignal then shows as uncapped, since 0 is below 2.
                var newUncapState = refreshRateUncapToggle.Toggle();
                var screenSettings = graphicsManager.CurrentScreenSettings;
                screenSettings.vSyncCount = newUncapState ? 1 : 2;
                preferencesManager.ScreenSettings = screenSettings;
                return true;
            }

        }
        // The buttons need screenManager, so they are only handled after Initialize has run.
        if (screenManager != null)
        {
            if (resetSaveButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                // Resetting takes two confirmations. The first dialog's confirm opens a second
                // dialog with the second key, and only that one's confirm runs ResetSave.
                ConfirmResetSave(confirmResetSaveKey, () => ConfirmResetSave(confirmResetSaveKey2, ResetSave));
                return true;
            }
            if (keyMappingButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                screenManager.ShowScreen(ScreenName.KeyMapping);
                return true;
            }
            if (safeZoneButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                screenManager.ShowScreen(ScreenName.SafeZoneAdjust);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The index wraps once in either direction. With 3 tabs, index 2 plus 1 gives 3, which becomes
    /// 0, and index 0 minus 1 gives -1, which becomes 2. Amounts are only ±1 here.
    /// </summary>
    void AdjustTab(int amount)
    {
        var adjustedIndex = tabIndex + amount;
        if (adjustedIndex < 0)
            adjustedIndex = tabs.Count - 1;
        else if (adjustedIndex >= tabs.Count)
            adjustedIndex = 0;
        ActivateTab(tabs[adjustedIndex]);
    }

    void ActivateTab(SettingsTab activatedTab)
    {
        // Dropdowns are closed first so none stays open after its tab is hidden.
        CloseDropdowns();

        // Only the matching tab is activated, and tabIndex records its position. If activatedTab
        // is not in the list, every tab is deactivated and tabIndex keeps its old value.
        for (int p = 0; p < tabs.Count; p++)
        {
            var flag = tabs[p] == activatedTab;
            tabs[p].SetActivated(flag);
            if (flag)
                tabIndex = p;
        }
        // Selection is refreshed after the switch, because the controls that can be selected
        // change with the tab.
        InputManager.Inst.ReselectSelectedUI();
    }

    /// <summary>
    /// Builds a confirmation dialog from a localized content key. Only button1 gets a callback, so
    /// cancelling through button2 or the Close control just dismisses the dialog. Focus starts on
    /// the cancel button, and the confirm button uses the configured color and delay.
    /// </summary>
    void ConfirmResetSave(string key, Action callback) =>
        screenManager.ShowDialog(
            new Dialog.Data
            {
                content = key.Localize(),
                button1Text = confirmResetSaveButtonKey.Localize(),
                button2Text = cancelResetSaveButtonKey.Localize(),
                button2ControlMapping = InputManager.Controls.Close,
                hideButtonHints = true,
                button1Color = confirmResetSaveColor,
                button1Delay = confirmResetSaveButtonDelay,
                callback1 = callback,
                defaultIsButton1 = false
            });

    /// <summary>
    /// The index refers to SupportedResolutions. This holds because the resolution dropdown's
    /// options are built from that list, both in Initialize and in
    /// HandleScreenSettingsOptionsChangedSignal.
    /// </summary>
    void HandleResolutionChosen(int index, string value) =>
        preferencesManager.SetScreenResolutionButPreserveFullScreen(
            graphicsManager.SupportedResolutions[index]);

    /// <summary>
    /// The settings are read from the graphics manager and the new FullscreenOption is set. If the
    /// resolution's fullScreen flag then differs from the current settings, the resolution is
    /// replaced with the manager's toggled-fullscreen resolution for that flag before saving.
    /// </summary>
    void HandleFullscreenChosen(int index, string value)
    {
        var screenSettings = graphicsManager.CurrentScreenSettings;
        screenSettings.FullscreenOption = FullscreenOptions[index];
        if (screenSettings.resolution.fullScreen != graphicsManager.CurrentScreenSettings.resolution.fullScreen)
            screenSettings.resolution = graphicsManager.GetToggledFullscreenResolution(screenSettings.resolution.fullScreen);
        preferencesManager.ScreenSettings = screenSettings;
    }

    void HandleFramerateChosen(int index, string value)
    {
        // Only framerateForVsyncCount0 changes, and the index refers to TargetFramerates, the same
        // list the framerate options are built from.
        var screenSettings = graphicsManager.CurrentScreenSettings;
        screenSettings.framerateForVsyncCount0 = graphicsManager.TargetFramerates[index];
        preferencesManager.ScreenSettings = screenSettings;
    }

    void HandleGameSpeedChosen(int index, string value) =>
        preferencesManager.GameSpeedMode = GameSpeedOptions[index];
    
    /// <summary>
    /// The DialogueSpeedHelper.enumValues order matches the options built in Initialize, so the
    /// chosen index picks the same entry.
    /// </summary>
    void HandleDialogueSpeedChosen(int index, string value) =>
        preferencesManager.DialogueSpeed = DialogueSpeedHelper.enumValues[index].value;

    void HandleColorblindModeChosen(int index, string value) =>
        preferencesManager.ColorblindMode = ColorblindOptions[index];
    /// <summary>
    /// The UI scale index maps onto UIScaleOptions, the same array the options were built from.
    /// </summary>
    void HandleUIScaleChosen(int index, string value) => preferencesManager.SetUIScaleMode(UIScaleOptions[index]);

    // --- Signals ---

    void HandleScreenSettingsChangedSignal(GraphicsSettingsManager.ScreenSettings screenSettings)
    {
        // Each control is checked with Unity's object truth test, which is false for null or
        // destroyed objects, because the manager can raise this signal while the dialog is torn
        // down.
        if (fullScreenDropdown)
            fullScreenDropdown.SetValue(screenSettings.FullscreenOption.GetLocKey());
        if (resolutionDropdown)
            resolutionDropdown.SetValue(screenSettings.resolution.ToString());
        if (vsyncToggle)
            vsyncToggle.isOn = screenSettings.vSyncCount != 0;
        if (framerateDropdown)
            framerateDropdown.SetValue(screenSettings.framerateForVsyncCount0.ToString());
        if (refreshRateUncapToggle)
            refreshRateUncapToggle.isOn = screenSettings.vSyncCount < 2;
    }

    /// <summary>
    /// When the available resolutions or framerates change, both option lists are rebuilt and the
    /// current values are selected again by their text.
    /// </summary>
    void HandleScreenSettingsOptionsChangedSignal()
    {
        if (resolutionDropdown)
        {
            resolutionDropdown.SetOptions(graphicsManager.SupportedResolutions.Select(r => r.ToString()).ToList());
            resolutionDropdown.SetValue(graphicsManager.CurrentScreenSettings.resolution.ToString());
        }
        if (framerateDropdown)
        {
            framerateDropdown.SetOptions(graphicsManager.TargetFramerates.Select(r => r.ToString()).ToList());
            framerateDropdown.SetValue(graphicsManager.CurrentScreenSettings.framerateForVsyncCount0.ToString());
        }
    }

    void HandleLanguageChosen(int index, string value)
    {
        // An index outside languageNames is ignored. A valid one stores that entry's languageCode
        // as the language preference.
        if (languageNames.HasIndex(index))
            preferencesManager.Language = languageNames[index].languageCode;
    }

    void HandleAudioSettingsChangedSignal(SoundManager.GameAudioSettings audioSettings)
    {
        // Only the global volume control is refreshed from the audio settings signal; the sfx and
        // music controls are left as they are.
        if (globalVolumeControl)
            globalVolumeControl.Set(audioSettings.globalMuted, audioSettings.globalVolume);
    }

    // --- Helpers ---

    void ResetSave() =>
        saveManager.StartResetAll(false, () =>
        {
            if (AppManager.PlatformServices is IActivityState activityState)
            {
                activityState.TriggerResetAllActivities();
            }

            screenManager.ShowScreen(ScreenName.IntroStart);
        });

    /// <summary>
    /// GetComponentsInParent starts at the component's own GameObject and walks up, including
    /// inactive objects, so this returns the nearest SettingsEntry's GameObject, or null if there
    /// is none.
    /// </summary>
    GameObject GetSettingsEntryRoot(Component settingComponent) =>
        settingComponent.GetComponentsInParent<SettingsEntry>(true).FirstOrDefault()?.gameObject;
}
