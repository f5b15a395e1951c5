using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// An input device. The value is the device's slot in CoreInput's driver array (7 slots).
    /// </summary>
    public enum InputDeviceType
    {
        None = 0,
        Keyboard = 1,
        Mouse = 2,
        Gamepad = 4,
        MultiTouch = 5,
        Invalid = 7,
    }

    /// <summary>
    /// What a control must do for its mapping to fire.
    /// </summary>
    public enum InputGesture
    {
        None,
        Pressed,
        Held,
        Released,
        Tap,
        DoubleTap,
        Drag,
        Moved,
        Tilt,
        Swipe,
        Pinch,
        Expand,
    }

    /// <summary>
    /// Which part of an axis a mapping listens to.
    /// </summary>
    public enum InputFilter
    {
        None,
        PositiveAxis,
        NegativeAxis,
        AbsoluteAxis,
    }

    public enum InputType
    {
        None,
        Button,
        Axis,
        PointerDevice,
        Touch,
        Motion,
        Invalid,
    }

    /// <summary>
    /// The value is the mouse driver's slot and Unity's mouse button number; None is past the last
    /// slot.
    /// </summary>
    public enum MouseButton
    {
        Left,
        Right,
        Middle,
        None,
    }

    /// <summary>
    /// Slot 0 holds the pointer position, slot 1 the scroll wheel; None is past the last slot.
    /// </summary>
    public enum MouseAxis
    {
        Position,
        MouseWheel,
        None,
    }

    /// <summary>
    /// The value is the button's slot in the gamepad driver; None, the last, has no slot.
    /// </summary>
    public enum GamepadButton
    {
        Action1,
        Action2,
        Action3,
        Action4,
        LeftBumper,
        RightBumper,
        Back,
        Start,
        LeftStickButton,
        RightStickButton,
        DpadUp,
        DpadDown,
        DpadLeft,
        DpadRight,
        CheatCombo,
        None,
    }

    /// <summary>
    /// The value is the axis's slot in the gamepad driver; None, the last, has no slot.
    /// </summary>
    public enum GamepadAxis
    {
        LeftStickX,
        LeftStickY,
        RightStickX,
        RightStickY,
        LeftTrigger,
        RightTrigger,
        None,
    }

    /// <summary>
    /// Which family of button icons to show for the connected gamepads.
    /// </summary>
    public enum GamepadIconSet
    {
        Null,
        Default,
        XBOX,
        XboxSeries,
    }

    public static class KeyCodeExtensions
    {
        /// <summary>
        /// The mouse button a key code stands for (Mouse0 to Mouse2), or None.
        /// </summary>
        public static MouseButton GetMouseButton(this KeyCode keyCode)
        {
            int index = (int)keyCode - (int)KeyCode.Mouse0;
            return index >= 0 && index < (int)MouseButton.None ? (MouseButton)index : MouseButton.None;
        }

        /// <summary>
        /// The key's name for the key mapping screen: its translation under
        /// "ScreenKeyMapping_Key_" and the key code's name when there is one, else that name.
        /// </summary>
        public static string GetLocalizedDisplayName(this KeyCode keyCode)
        {
            string locKey = "ScreenKeyMapping_Key_" + keyCode;
            return locKey.HasTranslation() ? locKey.Localize() : keyCode.ToString();
        }

        /// <summary>
        /// The short name for input hints, under "ScreenKeyMapping_KeyShort_"; the display name
        /// when there is no short one.
        /// </summary>
        public static string GetLocalizedShortDisplayName(this KeyCode keyCode)
        {
            string locKey = "ScreenKeyMapping_KeyShort_" + keyCode;
            return locKey.HasTranslation() ? locKey.Localize() : keyCode.GetLocalizedDisplayName();
        }
    }
}
