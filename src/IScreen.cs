/*
 * Declares what a screen provides: its name, priority and HUD state; whether it blocks
 * interactions; activation, visibility and interactable state; input handling; and which UI
 * element to select.
 */
using LansaLix;

public interface IScreen
{
    ScreenName GetScreenName();

    ScreenManager.ScreenPriority GetScreenPriority();

    Hud.State GetHudState();

    bool DoesBlockInteractions();

    void SetAllowInitialization(bool allow);

    void SetScreenActive(bool active);

    bool AllowUINavigation();

    bool IsInteractable();

    void SetScreenInteractable(bool interactable);

    void SetVisible(bool visible);

    bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID);

    void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousDeviceID);

    /// <summary>
    /// resetToDefault defaults to false, so callers that leave it out get the non-reset choice.
    /// </summary>
    IGameUIComponent GetUIToSelectWhenInteractable(bool resetToDefault = false);

    bool HandleBaseScreenChange();
}
