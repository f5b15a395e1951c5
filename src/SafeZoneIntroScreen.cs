/*
 * Shown during startup when the safe zone has never been set on a platform that supports adjusting
 * it, letting the player tune the margin with the shared helper before continuing. Pressing done
 * saves the value and moves on to the intro start screen.
 */
using LansaLix;
using UnityEngine;

public sealed class SafeZoneIntroScreen : UIScreen
{
    [SerializeField] 
    private GameUISelectableButton _doneButton;

    private PreferencesManager _preferencesManager;

    private SafeZoneAdjustScreen.Helper _safeZoneAdjustHelper = new SafeZoneAdjustScreen.Helper();

    private bool languageManagerInstalled;

    
    /// <summary>
    /// True only when no safe-zone value has been saved and the platform reports the adjustment
    /// feature.
    /// </summary>
    public static bool ShouldShowScreen(PreferencesManager preferencesManager)
    {
        return !preferencesManager.HasSafeZoneBeenSet && AppManager.PlatformServices.SupportsFeature(PlatformFeature.SafeZoneAdjustment);
    }

    public override ScreenName GetScreenName() => ScreenName.SafeZoneIntro;

    public override Hud.State GetHudState() => Hud.State.Hidden;
    public override IGameUIComponent GetDefaultGameUISelectable() => _doneButton;
    
    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        DepInjector.MapProvider(newProvider, ref _preferencesManager);
    }

    /// <summary>
    /// Only a flag is kept: the language manager itself is discarded, and CanInitialize waits until
    /// one has been fully installed as well as preferences.
    /// </summary>
    public override void NewProviderFullyInstalled(IProvider newProvider)
    {
        base.NewProviderFullyInstalled(newProvider);

        LanguageManager languageManager = null;
        if (DepInjector.MapProvider(newProvider, ref languageManager))
        {
            languageManagerInstalled = true;
        }
    }

    protected override bool CanInitialize()
    {
        return base.CanInitialize() && _preferencesManager != null && languageManagerInstalled;
    }

    protected override void Initialize()
    {
        base.Initialize();

        _safeZoneAdjustHelper.Initialize(_preferencesManager.SafeZoneAdjustPct);
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID)
    {
        if (_safeZoneAdjustHelper.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            return true;

        if (_doneButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            GoToNextScreen();
            return true;
        }

        // Unlike the adjust screen, unmatched input returns false.
        return false;
    }

    /// <summary>
    /// Advances the helper each frame only once initialized.
    /// </summary>
    private void Update()
    {
        if (!initialized)
            return;

        _safeZoneAdjustHelper.Update();
    }

    /// <summary>
    /// Saves the value before showing the next screen; within this screen, done is the only path
    /// that writes it.
    /// </summary>
    private void GoToNextScreen()
    {
        _preferencesManager.SafeZoneAdjustPct = _safeZoneAdjustHelper.GetSafeZoneAdjustPct();

        screenManager.ShowScreen(ScreenName.IntroStart);
    }
}
