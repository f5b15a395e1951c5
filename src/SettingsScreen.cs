/*
 * Hosts the pause dialog and the settings dialog as one top-priority screen with no HUD.
 * Initialization waits until every injected manager and the sound manager are present. It then
 * wires the pause dialog with a callback that opens the settings dialog. Input goes first to the
 * pause dialog, then to the settings dialog. An unclaimed close input backs out one level: it
 * closes the active settings dialog, or else the whole screen. Close and deactivation both shut
 * the settings dialog if it is active.
 */
using UnityEngine;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Logging;
using UnityEngine.Serialization;

public sealed class SettingsScreen : UIScreen {

    [field: Space]
    [SerializeField] PauseDialog pauseDialog;
    [SerializeField] SettingsDialog settingsDialog;

    PreferencesManager preferencesManager;
    SaveManager saveManager;
    GameStateManager gameStateManager;
    CardStatistics cardStatistics;
    LanguageManager languageManager;
    GraphicsSettingsManager graphicsManager;

    /// <summary>
    /// When true, a close input shuts the whole screen even while the settings dialog is active,
    /// instead of closing only the dialog; every close path resets it to false.
    /// </summary>
    bool showingSettingsOnly;
	
    public override ScreenName GetScreenName() {

        return ScreenName.Settings;
    }

    public override Hud.State GetHudState() {

        return Hud.State.NONE;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority() {

        return ScreenManager.ScreenPriority.Top;
    }
	
    public override void NewProviderAvailable(IProvider newProvider) {

        base.NewProviderAvailable(newProvider);	
	
        // CanInitialize stays false until all six fields mapped here are set.
        DepInjector.MapProvider(newProvider, ref this.preferencesManager);
        DepInjector.MapProvider(newProvider, ref this.saveManager);
        DepInjector.MapProvider(newProvider, ref this.gameStateManager);
        DepInjector.MapProvider(newProvider, ref this.cardStatistics);
        DepInjector.MapProvider(newProvider, ref this.languageManager);
        DepInjector.MapProvider(newProvider, ref this.graphicsManager);
    }
	
    protected override void OnDestroy() {

        base.OnDestroy();
        // Detaches the settings dialog's listeners when this screen is destroyed.
        this.settingsDialog.RemoveListeners();
    }

    protected override bool CanInitialize() {

        return base.CanInitialize()
               && this.saveManager != null
               && this.preferencesManager != null
               && this.graphicsManager != null
               && this.gameStateManager != null
               && this.cardStatistics != null
               && this.languageManager != null
               // This check is merely for convenience, so clicks in pauseDialog can be handled.
               // Not really a dependency we want to enforce except for in that scenario (e.g. settings from main menu).
               && this.soundManager != null;
    }

    protected override void Initialize() {

        base.Initialize();

        // The final argument is the callback the pause dialog uses to open the settings dialog;
        // the replay, combat and room managers come from the shared manager set rather than from
        // injection.
        this.pauseDialog.Initialize(this.saveManager, this.screenManager, this.gameStateManager, this.cardStatistics, this.soundManager,
            this.allGameManagers.GetReplayManager(), this.allGameManagers.GetCombatManager(), this.allGameManagers.GetRoomManager(), () => {
            this.settingsDialog.Open();
        });
        this.settingsDialog.Initialize(this.saveManager, this.screenManager, this.preferencesManager,
            this.graphicsManager, this.languageManager);

        // When the topmost full screen is one of the listed menu screens, opening this screen
        // plays no click sound.
        if (this.screenManager.GetTopFullScreen() is not (ScreenName.MainMenu or ScreenName.RunSetup or ScreenName.SoulSavior or ScreenName.SoulSaviorRunSetup)) {
            // If opened from a non-main menu place, play a pause SFX.
            SoundManager.PlaySfxSignal.Dispatch("UI_Click");
        }
    }

    public override void SetScreenActive(bool active) {

        base.SetScreenActive(active);

        // Hides the settings dialog along with the screen so it is not still active when the
        // screen comes back.
        if (!active && this.settingsDialog.Active) {
            this.settingsDialog.SetActive(false, null, null, null);
        }
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {

        // Doesn't matter which dialog is open here, as they're never open simultaneously.
        if (this.pauseDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) || this.settingsDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)) {

            return true;
        }

        // Generic "Cancel" input should trigger the same behavior as the "Close" gamepad input.
        if (InputHelper.IsCloseInput(triggeredMappingID)) {

            SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
            // Backs out one level instead of always closing the screen; see CloseDialog.
            this.CloseDialog();
            return true;
        }

        // Every path returns true, so any input reaching this screen is reported as handled even
        // when nothing used it.
        return true;
    }

    public override void Close(){
        base.Close();
        // Also closes an open settings dialog, then resets the settings-only flag and the
        // navigation layers before the next opening.
        if (this.settingsDialog.Active) {
            this.settingsDialog.Close();
        }

        this.showingSettingsOnly = false;

        this.ResetNavigationLayers();
    }

    public override void PreloadClose() {
        // Makes the same resets as Close, but calls base.Close directly and leaves the settings
        // dialog untouched.
        base.Close();
        this.showingSettingsOnly = false;
        this.ResetNavigationLayers();
    }

    private void CloseDialog() {

        // An active settings dialog is closed on its own and the screen stays open. When the
        // dialog is not active, or the screen was shown for settings only, the whole screen
        // closes.
        if (this.settingsDialog.Active && !this.showingSettingsOnly) {

            this.settingsDialog.Close();
            return;
        }

        this.Close();
    }

    public GameUISelectableButton GetAbandonButton() {
        // Exposes the pause dialog's abandon button to callers outside this screen.
        return this.pauseDialog.GetAbandonButton();
    }
}
