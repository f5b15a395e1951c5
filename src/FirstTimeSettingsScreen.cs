/*
 * Mirrors audio, display and language preferences into on-screen controls, and writes each user
 * change back through the preferences manager. The four managers arrive through
 * NewProviderAvailable, and CanInitialize holds off Initialize until all four are set. Initialize
 * fills every control from the current values and subscribes to two kinds of signals: control
 * signals, which flow out to preferencesManager setters, and manager signals, which flow back in
 * to refresh the dropdowns and the global volume control. ApplyScreenInput routes input in a fixed
 * order, and RemoveListeners undoes the subscriptions that Initialize made.
 */
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;
using Logging = LansaLix.Logging;

public class FirstTimeSettingsScreen : UIScreen
{
    private static readonly SaveManager.GameSpeed[] GameSpeedOptions =
    {
        SaveManager.GameSpeed.Normal, SaveManager.GameSpeed.Fast, SaveManager.GameSpeed.Ultra, SaveManager.GameSpeed.SuperUltra,
    };

    /// <summary>
    /// The order of this array defines the fullscreen dropdown positions, because
    /// HandleFullscreenChosen indexes it with the chosen position; Initialize builds the options
    /// from this same array so the two stay aligned.
    /// </summary>
    private static readonly GraphicsSettingsManager.FullscreenOptions[] FullscreenOptions =
    {
        GraphicsSettingsManager.FullscreenOptions.No, GraphicsSettingsManager.FullscreenOptions.Borderless, GraphicsSettingsManager.FullscreenOptions.Exclusive,
    };

    private static readonly PreferencesManager.AccessibilityColorMode[] ColorblindOptions =
    {
        PreferencesManager.AccessibilityColorMode.Default, PreferencesManager.AccessibilityColorMode.RedGreen, PreferencesManager.AccessibilityColorMode.Custom,
    };

    private SaveManager saveManager;

    private PreferencesManager preferencesManager;

    private GraphicsSettingsManager graphicsManager;

    private LanguageManager languageManager;

    [Header("Audio")]
    [SerializeField]
    private VolumeControl globalVolumeControl;

    [SerializeField]
    private VolumeControl sfxVolumeControl;

    [SerializeField]
    private VolumeControl musicVolumeControl;

    [SerializeField]
    private GameUISelectableToggle backgroundMuteToggle;
    
    [Header("Graphics")]
    [SerializeField]
    private GameUISelectableDropdown resolutionDropdown;

    [SerializeField]
    private GameUISelectableDropdown fullScreenDropdown;

    [Header("Other")]
    [SerializeField]
    private GameUISelectableDropdown languageDropdown;

    [SerializeField]
    private GameUISelectableButton confirmButton;

    /// <summary>
    /// Languages in display order; HandleLanguageChosen indexes this list with the dropdown
    /// position, so it must be the exact list passed to languageDropdown.SetOptions.
    /// </summary>
    private List<TextInLanguage> languageNames = new List<TextInLanguage>();

    public override ScreenName GetScreenName()
    {
        return ScreenName.FirstTimeSettings;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority()
    {
        return ScreenManager.ScreenPriority.AboveHud;
    }

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        DepInjector.MapProvider(newProvider, ref preferencesManager);
        DepInjector.MapProvider(newProvider, ref saveManager);
        DepInjector.MapProvider(newProvider, ref languageManager);
        DepInjector.MapProvider(newProvider, ref graphicsManager);
    }

    /// <summary>
    /// Initialization waits until every manager field is non-null, so providers can arrive over
    /// several NewProviderAvailable calls in any order.
    /// </summary>
    protected override bool CanInitialize()
    {
        return base.CanInitialize() && saveManager != null && preferencesManager != null && graphicsManager != null && languageManager != null;
    }

    protected override void Initialize()
    {
        base.Initialize();
        // Hands the mapped fields to the public overload, which reassigns them and does all setup;
        // that overload can also be called directly with explicit managers.
        Initialize(saveManager, screenManager, preferencesManager, graphicsManager, languageManager);
    }

    public void Initialize(SaveManager saveManager, ScreenManager screenManager, PreferencesManager preferencesManager,
        GraphicsSettingsManager graphicsManager, LanguageManager languageManager)
    {
        this.saveManager = saveManager;
        this.preferencesManager = preferencesManager;
        this.graphicsManager = graphicsManager;
        this.languageManager = languageManager;
        this.screenManager = screenManager;
        // Every listener added in this method has a matching RemoveListener in RemoveListeners.
        this.graphicsManager.screenSettingsChangedSignal.AddListener(HandleScreenSettingsChangedSignal);
        this.graphicsManager.screenSettingsOptionsChangedSignal.AddListener(HandleScreenSettingsOptionsChangedSignal);
        this.preferencesManager.audioPreferencesChanged.AddListener(HandleAudioSettingsChangedSignal);
        // Each volume control gets its stored value before its volumeSetSignal listener is added,
        // so nothing raised during this initial Set reaches this screen's handlers.
        globalVolumeControl.Set(preferencesManager.GlobalAudioMuted, preferencesManager.GlobalAudioVolume);
        globalVolumeControl.volumeSetSignal.AddListener(HandleGlobalVolumeSet);
        sfxVolumeControl.Set(preferencesManager.SfxAudioMuted, preferencesManager.SfxAudioVolume);
        sfxVolumeControl.volumeSetSignal.AddListener(HandleSfxVolumeSet);
        musicVolumeControl.Set(preferencesManager.MusicAudioMuted, preferencesManager.MusicAudioVolume);
        musicVolumeControl.volumeSetSignal.AddListener(HandleMusicVolumeSet);
        backgroundMuteToggle.isOn = this.preferencesManager.MutedInBackground;

        // Options are the localization keys of FullscreenOptions, and the current value is
        // selected by matching its key, so a dropdown position equals the index in
        // FullscreenOptions.
        fullScreenDropdown.SetOptions(FullscreenOptions.Select(option => option.GetLocKey()).ToList());
        fullScreenDropdown.SetValue(this.graphicsManager.CurrentScreenSettings.FullscreenOption.GetLocKey());
        fullScreenDropdown.optionChosenSignal.AddListener(HandleFullscreenChosen);

        // Options are the string forms of SupportedResolutions in the same order;
        // HandleResolutionChosen maps the chosen index straight back into SupportedResolutions,
        // and HandleScreenSettingsOptionsChangedSignal rebuilds this list when the supported set
        // changes.
        resolutionDropdown.SetOptions(this.graphicsManager.SupportedResolutions.Select(r => r.ToString()).ToList());
        resolutionDropdown.SetValue(this.graphicsManager.CurrentScreenSettings.resolution.ToString());
        resolutionDropdown.optionChosenSignal.AddListener(HandleResolutionChosen);

        // Sorted by LocalizationUtil display order, then wrapped so the dropdown can show each
        // language name.
        languageNames = languageManager.SupportedLanguages
            .OrderBy(lang => LocalizationUtil.GetDisplayOrder(lang.languageCode))
            .Select(lang => new TextInLanguage(lang))
            .ToList();
        // FindIndex returns -1 when the current language is not among the supported ones; the
        // dropdown then shows the first language in display order instead.
        int currentLanguageIndex = languageNames.FindIndex(lang => lang.language == LocalizationUtil.CurrentLanguage);
        if (currentLanguageIndex < 0)
        {
            currentLanguageIndex = 0;
        }
        languageDropdown.SetOptions(languageNames);
        languageDropdown.SetValue(languageNames[currentLanguageIndex]);
        languageDropdown.optionChosenSignal.AddListener(HandleLanguageChosen);
    }

    /// <summary>
    /// The manager subscriptions use ?. because the managers may still be null if Initialize never
    /// ran; the serialized controls are dereferenced directly.
    /// </summary>
    public void RemoveListeners()
    {
        resolutionDropdown.optionChosenSignal.RemoveListener(HandleResolutionChosen);
        fullScreenDropdown.optionChosenSignal.RemoveListener(HandleFullscreenChosen);
        languageDropdown.optionChosenSignal.RemoveListener(HandleLanguageChosen);
        globalVolumeControl.volumeSetSignal.RemoveListener(HandleGlobalVolumeSet);
        sfxVolumeControl.volumeSetSignal.RemoveListener(HandleSfxVolumeSet);
        musicVolumeControl.volumeSetSignal.RemoveListener(HandleMusicVolumeSet);
        graphicsManager?.screenSettingsChangedSignal.RemoveListener(HandleScreenSettingsChangedSignal);
        graphicsManager?.screenSettingsOptionsChangedSignal.RemoveListener(HandleScreenSettingsOptionsChangedSignal);
        preferencesManager?.audioPreferencesChanged.RemoveListener(HandleAudioSettingsChangedSignal);
    }

    /// <summary>
    /// Closes any open dropdown list; Close calls this after the base close so that no list stays
    /// open.
    /// </summary>
    private void CloseDropdowns()
    {
        resolutionDropdown.OrNull()?.Close();
        fullScreenDropdown.OrNull()?.Close();
        languageDropdown.OrNull()?.Close();
    }

    public override void Close()
    {
        base.Close();
        CloseDropdowns();
    }

    /// <summary>
    /// The string value is ignored; the index works only because the options were built from
    /// SupportedResolutions in the same order.
    /// </summary>
    private void HandleResolutionChosen(int index, string value)
    {
        preferencesManager.SetScreenResolutionButPreserveFullScreen(graphicsManager.SupportedResolutions[index]);
    }

    private void HandleFullscreenChosen(int index, string value)
    {
        // Starts from the manager's current settings and replaces only the fullscreen option.
        GraphicsSettingsManager.ScreenSettings screenSettings = graphicsManager.CurrentScreenSettings;
        screenSettings.FullscreenOption = FullscreenOptions[index];
        // If the new option leaves resolution.fullScreen different from the manager's current
        // flag, the resolution is replaced with the one that GetToggledFullscreenResolution
        // returns for the new flag before saving.
        if (screenSettings.resolution.fullScreen != graphicsManager.CurrentScreenSettings.resolution.fullScreen)
        {
            screenSettings.resolution = graphicsManager.GetToggledFullscreenResolution(screenSettings.resolution.fullScreen);
        }

        // Changes are applied through preferencesManager; this screen updates its dropdown display
        // only in HandleScreenSettingsChangedSignal.
        preferencesManager.ScreenSettings = screenSettings;
    }


    private void HandleLanguageChosen(int index, string value)
    {
        // Out-of-range indices are ignored; for example, index 5 with three languages changes
        // nothing.
        if (languageNames.HasIndex(index))
        {
            preferencesManager.Language = languageNames[index].languageCode;
        }
    }

    /// <summary>
    /// Mute state and volume are stored separately, so muting keeps the volume level for when the
    /// control is unmuted.
    /// </summary>
    private void HandleGlobalVolumeSet(bool muted, float volume)
    {
        preferencesManager.GlobalAudioMuted = muted;
        preferencesManager.GlobalAudioVolume = volume;
    }

    private void HandleMusicVolumeSet(bool muted, float volume)
    {
        preferencesManager.MusicAudioMuted = muted;
        preferencesManager.MusicAudioVolume = volume;
    }

    private void HandleSfxVolumeSet(bool muted, float volume)
    {
        preferencesManager.SfxAudioMuted = muted;
        preferencesManager.SfxAudioVolume = volume;
    }


    /// <summary>
    /// The Unity object checks skip any dropdown that has been destroyed, and the dropdowns follow
    /// screen settings even when they were changed outside this screen.
    /// </summary>
    private void HandleScreenSettingsChangedSignal(GraphicsSettingsManager.ScreenSettings screenSettings)
    {
        if (fullScreenDropdown)
        {
            fullScreenDropdown.SetValue(screenSettings.FullscreenOption.GetLocKey());
        }

        if (resolutionDropdown)
        {
            resolutionDropdown.SetValue(screenSettings.resolution.ToString());
        }
    }

    /// <summary>
    /// After the supported resolutions change, the options are rebuilt and the current resolution
    /// is reselected, so HandleResolutionChosen's index mapping stays valid.
    /// </summary>
    private void HandleScreenSettingsOptionsChangedSignal()
    {
        if (resolutionDropdown)
        {
            resolutionDropdown.SetOptions(graphicsManager.SupportedResolutions.Select(r => r.ToString()).ToList());
            resolutionDropdown.SetValue(graphicsManager.CurrentScreenSettings.resolution.ToString());
        }
    }

    /// <summary>
    /// Only the global control is refreshed from these settings; the sfx and music controls keep
    /// the values they last showed.
    /// </summary>
    private void HandleAudioSettingsChangedSignal(SoundManager.GameAudioSettings audioSettings)
    {
        if (globalVolumeControl)
        {
            globalVolumeControl.Set(audioSettings.globalMuted, audioSettings.globalVolume);
        }
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // The non-short-circuit | calls TryClose on all three dropdowns even after one succeeds,
        // so every open list gets the chance to close; if any closes, the input is consumed.
        if (resolutionDropdown.TryClose(mapping, triggeredUI) |
            fullScreenDropdown.TryClose(mapping, triggeredUI) |
            languageDropdown.TryClose(mapping, triggeredUI))
        {
            return true;
        }

        // Base handling comes before the controls; each stage returns on the first handler that
        // takes the input.
        if (base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (globalVolumeControl.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            sfxVolumeControl.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            musicVolumeControl.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            resolutionDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            fullScreenDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            languageDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        // Confirm only moves on to the intro video screen, because each setting has already been
        // applied as its control changed.
        if (confirmButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            screenManager.ShowScreen(ScreenName.IntroFmv);
            return true;
        }
        
        if (backgroundMuteToggle.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // Toggle's return value is the new state, and it is stored as the background-mute
            // preference.
            preferencesManager.MutedInBackground = backgroundMuteToggle.Toggle();
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Input focus starts on the language dropdown.
    /// </summary>
    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return languageDropdown;
    }
}
