/*
 * Title screen shown before the intro video. It starts the menu music, shows prompt labels that
 * match the input device and login state, and on confirm either asks the platform for a player
 * login or moves on. Moving on plays a click sound once, may mute the music, and opens either the
 * first-time settings or the intro video. Initialize can redirect to the safe-zone screen first,
 * and jumps straight ahead for replays or continued runs. Platform player-ID and display-name
 * events, subscribed in Start and removed in OnDestroy, refresh the labels and the user button.
 */
using System;
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class IntroStartScreen : UIScreen
{
    [SerializeField] private RectTransform _labelKeyboardMouse = null;
    [SerializeField] private RectTransform _labelKeyboardMouseLoggedOut = null;
    [SerializeField] private RectTransform _labelGamepad = null;
    [SerializeField] private RectTransform _labelGamepadLoggedOut = null;
    [SerializeField] private GameUISelectableButton changeUserButton;
    [SerializeField] private TextMeshProUGUI usernameLabel;
    [SerializeField] private GameUISelectableButton nonSwitchableUserButton;
    [SerializeField] private TextMeshProUGUI nonSwitchableUsernameLabel;
    [SerializeField] private RectTransform _demoContainer = null;
    [SerializeField] private AspectRatioFitter _keyArtAspectRatioFitter = null;
    private PreferencesManager preferencesManager;
    private SaveManager saveManager;
    private GameStateManager gameStateManager;

    private bool languageManagerInstalled;
    /// <summary>
    /// Recomputed in DoMainAction and UpdateControls. It is true when the platform has a player ID
    /// or does not need one to play.
    /// </summary>
    private bool playerIsLoggedIn;

    /// <summary>
    /// Reset in Initialize, so the click sound plays only once per showing even if GoToNextScreen
    /// runs several times.
    /// </summary>
    private bool hasNextScreenSfxPlayed;

    public static Func<bool> ShouldSkipIntroInEditor = null;

    public bool IsAnyDialogOpen()
    {
        return navigationLayerStack.Count > 0;
    }
    
    private void DoMainAction()
    {
        playerIsLoggedIn = AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay();
        // Login is requested only on platforms with the user-login feature; on any other platform
        // the screen always moves on.
        if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.UserLogin) && !playerIsLoggedIn)
        {
            TriggerUserLoginDialog();
        }
        else
        {
            GoToNextScreen();
        }
    }
    
    private void TriggerUserLoginDialog()
    {
        AppManager.PlatformServices.ShowAcquirePlayerIdDialog(screenManager, HandleUserIdChanged);
    }

    private void GoToNextScreen()
    {
        if (!hasNextScreenSfxPlayed)
        {
            hasNextScreenSfxPlayed = true;
            soundManager.PlaySfx("UI_Click_SplashScreen");
        }
        if(AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
        {
            soundManager.TransitionToSnapshot("Mute", float.MinValue);
        }
        if(ShouldShowFirstTimeSettings())
        {
            // Marked before the settings screen is shown, so that screen appears only once.
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.FirstTimeSettings);
            screenManager.ShowScreen(ScreenName.FirstTimeSettings);
        }
        else
        {
            screenManager.ShowScreen(ScreenName.IntroFmv);
        }
    }

    private bool ShouldShowFirstTimeSettings()
    {
        // Because of the intro-video check, a player who already watched the intro never gets the
        // first-time settings, even if that message was never marked.
        return AppManager.PlatformServices.SupportsFeature(PlatformFeature.FirstTimeSettings) &&
            !saveManager.HasSeenOneTimeMessage(OneTimeMessage.FirstTimeSettings) &&
            !saveManager.HasSeenOneTimeMessage(OneTimeMessage.SeenIntroFmv);
    }

    private void HandleUserIdChanged()
    {
        // Runs from platform events, so exceptions are logged instead of reaching the caller. The
        // labels are refreshed only while this screen is active.
        try
        {
            if (screenManager != null &&
                screenManager.GetScreenActive(ScreenName.IntroStart))
            {
                UpdateControls(inputManager.currentInputDeviceMode);
            }
        }
        catch (System.Exception e)
        {
            Log.Error(LogGroups.UI, $"HandleUserIdChanged - Exception: {e}");
        }
    }

    private void UpdateControls(InputDeviceType deviceID)
    {
        playerIsLoggedIn = AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay();
        bool isKeyboardMouse = deviceID == InputDeviceType.Keyboard || deviceID == InputDeviceType.Mouse;
        bool isGamepad = deviceID == InputDeviceType.Gamepad;

        // When logged in, or when the platform has no login feature, the normal prompt for the
        // device is shown. Where login exists, the user name also appears on the switchable or
        // fixed user button.
        if (!AppManager.PlatformServices.SupportsFeature(PlatformFeature.UserLogin) || playerIsLoggedIn)
        {
            _labelKeyboardMouse.gameObject.SetActive(isKeyboardMouse);
            _labelGamepad.gameObject.SetActive(isGamepad);
            _labelKeyboardMouseLoggedOut.gameObject.SetActive(false);
            _labelGamepadLoggedOut.gameObject.SetActive(false);

            if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.UserLogin))
            {
                string username = AppManager.PlatformServices.GetPlayerDisplayName();
                if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.AllowUserSwitching))
                {
                    changeUserButton.gameObject.SetActive(true);
                    TextMeshProHelper.SetTextSafe(usernameLabel, username, false);
                }
                else
                {
                    nonSwitchableUserButton.gameObject.SetActive(true);
                    TextMeshProHelper.SetTextSafe(nonSwitchableUsernameLabel, username, false);
                }
            }

            screenManager.SelectDefaultGameObject();
        }
        else
        {
            // When login is required but missing, the logged-out prompts are shown and both user
            // buttons are hidden.
            _labelKeyboardMouse.gameObject.SetActive(false);
            _labelGamepad.gameObject.SetActive(false);
            _labelKeyboardMouseLoggedOut.gameObject.SetActive(isKeyboardMouse);
            _labelGamepadLoggedOut.gameObject.SetActive(isGamepad);
            changeUserButton.gameObject.SetActive(false);
            nonSwitchableUserButton.gameObject.SetActive(false);
        }
    }

    public override ScreenName GetScreenName()
    {
        return ScreenName.IntroStart;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.Hidden;
    }

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        DepInjector.MapProvider(newProvider, ref inputManager);
        DepInjector.MapProvider(newProvider, ref preferencesManager);
        DepInjector.MapProvider(newProvider, ref saveManager);
        DepInjector.MapProvider(newProvider, ref gameStateManager);
    }

    public override void NewProviderFullyInstalled(IProvider newProvider)
    {
        base.NewProviderFullyInstalled(newProvider);

        if(newProvider is LanguageManager)
        {
            languageManagerInstalled = true;
        }
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);
    }

    #region UISCREEN
    protected override bool CanInitialize()
    {
        return base.CanInitialize() && languageManagerInstalled && preferencesManager != null;
    }

    protected override void Initialize()
    {
        base.Initialize();

        hasNextScreenSfxPlayed = false;

        // Returns before music, login and labels are set up.
        if (SafeZoneIntroScreen.ShouldShowScreen(preferencesManager))
        {
            screenManager.ShowScreen(ScreenName.SafeZoneIntro);
            return;
        }

        // Without user switching, the login dialog opens right away instead of waiting for a
        // press.
        if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.UserLogin) && !AppManager.PlatformServices.SupportsFeature(PlatformFeature.AllowUserSwitching))
        {
            TriggerUserLoginDialog();
        }

        soundManager.PlayMusic("Outpost");

        // Labels are set here only for a gamepad start or a demo build; otherwise they wait for
        // OnInputModeChanged or a player-ID event.
        if (AppManager.PlatformServices.GetInitialInputDeviceType() == InputDeviceType.Gamepad)
        {
            UpdateControls(InputDeviceType.Gamepad);
        }

        if (CoreUtil.IsPaxDemoBuild())
        {
            UpdateControls(inputManager.currentInputDeviceMode);
        }

        // A screen wider than 2:1 switches the key art to fit inside its parent. For example,
        // 3440x1440 gives about 2.39.
        var screenAspect = Screen.width / (float)Screen.height;
        if (screenAspect > 2f)
        {
            _keyArtAspectRatioFitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        }

        // skip intro for continuing the runs + Replays
        if (!string.IsNullOrEmpty(LansaLix.AppManager.ReplayFilePath) || !string.IsNullOrEmpty(LansaLix.AppManager.RunId))
        {
            GoToNextScreen();
        }
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // A click always counts as handled. While logged out on a login platform it opens the
        // login dialog; otherwise it runs DoMainAction, which checks the login state again.
        if(InputHelper.IsClickInput(triggeredMappingID, mapping))
        {
            if(!playerIsLoggedIn && AppManager.PlatformServices.SupportsFeature(PlatformFeature.UserLogin))
            {
                TriggerUserLoginDialog();
            }
            else
            {
                DoMainAction();
            }
            return true;
        }
        else if(triggeredMappingID == InputManager.Controls.AccessHud)
        {
            // AccessHud switches user only while the change-user button is visible and the
            // platform allows switching; otherwise the input is reported as unhandled.
            if(changeUserButton.gameObject.activeSelf &&
                AppManager.PlatformServices.SupportsFeature(PlatformFeature.UserLogin) &&
                AppManager.PlatformServices.SupportsFeature(PlatformFeature.AllowUserSwitching))
            {
                TriggerUserLoginDialog();
                return true;
            }
        }

        return false;
    }

    public override void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        UpdateControls(deviceID);
    }

    protected override void Start()
    {
        base.Start();

        AppManager.PlatformServices.PlayerIDChanged += HandleUserIdChanged;
        AppManager.PlatformServices.PlayerDisplayInfoChanged += HandleUserIdChanged;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        AppManager.PlatformServices.PlayerIDChanged -= HandleUserIdChanged;
        AppManager.PlatformServices.PlayerDisplayInfoChanged -= HandleUserIdChanged;
    }

    private void LateUpdate()
    {
        // On platforms without user switching, any keyboard or mouse key also runs the main
        // action, in addition to the clicks handled in ApplyScreenInput.
        if (!AppManager.PlatformServices.SupportsFeature(PlatformFeature.AllowUserSwitching) && IsAnyKeyDown())
        {
            DoMainAction();
        }
    }

    private bool IsAnyKeyDown()
    {
        if(CoreInput.IsAnyNonJoystickKeyDown())
        {
            // Both conditions must hold, so a key event while the input mode is gamepad is
            // ignored.
            if(inputManager.currentInputDeviceMode == InputDeviceType.Keyboard ||
                inputManager.currentInputDeviceMode == InputDeviceType.Mouse)
            {
                return true;
            }
        }

        return false;
    }

    #endregion UISCREEN
}
