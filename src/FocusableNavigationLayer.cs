/*
 * Keeps a navigation layer that can be switched into a focused state, in which it claims all
 * screen input. Start subscribes to input-mode changes and applies the current mode at once. Focus
 * is dropped when the device stops using navigation, when the component is disabled, or on a close
 * input. SetFocused is the only place Focused changes, so the layer signals and the indicator
 * always follow it.
 */
using UnityEngine;
using LansaLix;

public sealed class FocusableNavigationLayer : BaseNavigationLayer
{
    public bool Focused { get; private set; }

    [SerializeField]
    private InputManager.Controls toggleFocusControl = InputManager.Controls.AccessHud;

    [SerializeField]
    private GameObjectSwapper toggleFocusIndicator = null;

    private void Start()
    {
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
        // None is passed as the previous device because nothing has changed yet; this call only
        // syncs indicator visibility and focus to the device in use.
        OnInputModeChanged(InputManager.Inst.currentInputDeviceMode, InputDeviceType.None);

        if (toggleFocusIndicator != null)
        {
            toggleFocusIndicator.SetAlternativeState(Focused);
        }
    }

    private void OnDisable()
    {
        SetFocused(false);
    }

    private void OnDestroy()
    {
        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
    }

    public void OnInputModeChanged(InputDeviceType newDeviceID, InputDeviceType previousDeviceID)
    {
        if (toggleFocusIndicator != null)
        {
            toggleFocusIndicator.gameObject.SetActive(CoreInput.DeviceUsesNavigation(newDeviceID));
        }

        // Unfocus when layer when switching input device modes.
        if (CoreInput.DeviceUsesNavigation(newDeviceID) == false)
        {
            SetFocused(false);
        }
    }

    public void SetFocused(bool setFocused)
    {
        // Setting the same value does nothing, so signals fire only on a real change, and
        // disabling an unfocused layer dispatches nothing.
        if (Focused != setFocused)
        {
            Focused = setFocused;

            if (Focused)
            {
                LayerEnabledSignal.Dispatch(this);
            }
            else
            {
                LayerDisabledSignal.Dispatch(this);
            }

            if (toggleFocusIndicator != null)
            {
                toggleFocusIndicator.SetAlternativeState(Focused);
            }
        }
    }

    // Returns true if input was used for layer, so caller knows not to use it.
    public bool ApplyScreenInput(InputManager.Controls triggeredMappingID)
    {
        // Close is checked first, so while focused it unfocuses even if it equals the toggle
        // control; a toggle control of NONE never matches.
        if (Focused && InputHelper.IsCloseInput(triggeredMappingID))
        {
            SetFocused(false);
            return true;
        }
        else if (toggleFocusControl != InputManager.Controls.NONE && triggeredMappingID == toggleFocusControl)
        {
            SetFocused(!Focused);
            return true;
        }

        // If focused, this layer handles all input.
        return Focused;
    }
}
