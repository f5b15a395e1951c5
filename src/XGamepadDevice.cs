/*
 * Polls one XInput controller on each update and copies its state into the base device's buttons
 * and axes, with deviceId used as the XInput player index. Face buttons A, B, X and Y become
 * Action1 to Action4, the shoulders become the bumpers, and the sticks and triggers become axes.
 * When the pad is not connected, nothing is written.
 */
using LansaLix;
using XInputDotNetPure;

/// <summary>
/// A pad read through XInput: deviceId is its player index.
/// </summary>
public sealed class XGamepadDevice : GamepadDevice
{
    private readonly GamepadLayout layout;

    public XGamepadDevice(GamepadLayout layout)
    {
        this.layout = layout;
    }

    public override void Update()
    {
        // The cast turns deviceId into XInput's player number, so deviceId 0 reads the first pad.
        GamePadState state = GamePad.GetState((PlayerIndex)deviceId);
        // This early return sets no button or axis, so it clears none either.
        if (!state.IsConnected)
        {
            return;
        }

        SetButton(GamepadButton.Action1, state.Buttons.A == ButtonState.Pressed);
        SetButton(GamepadButton.Action2, state.Buttons.B == ButtonState.Pressed);
        SetButton(GamepadButton.Action3, state.Buttons.X == ButtonState.Pressed);
        SetButton(GamepadButton.Action4, state.Buttons.Y == ButtonState.Pressed);
        SetButton(GamepadButton.LeftBumper, state.Buttons.LeftShoulder == ButtonState.Pressed);
        SetButton(GamepadButton.RightBumper, state.Buttons.RightShoulder == ButtonState.Pressed);
        SetButton(GamepadButton.Back, state.Buttons.Back == ButtonState.Pressed);
        SetButton(GamepadButton.Start, state.Buttons.Start == ButtonState.Pressed);
        SetButton(GamepadButton.LeftStickButton, state.Buttons.LeftStick == ButtonState.Pressed);
        SetButton(GamepadButton.RightStickButton, state.Buttons.RightStick == ButtonState.Pressed);
        SetButton(GamepadButton.DpadUp, state.DPad.Up == ButtonState.Pressed);
        SetButton(GamepadButton.DpadDown, state.DPad.Down == ButtonState.Pressed);
        SetButton(GamepadButton.DpadLeft, state.DPad.Left == ButtonState.Pressed);
        SetButton(GamepadButton.DpadRight, state.DPad.Right == ButtonState.Pressed);

        // Stick axes arrive from XInput as -1 to 1 and triggers as 0 to 1. They are passed on
        // unscaled.
        SetAxis(GamepadAxis.LeftStickX, state.ThumbSticks.Left.X);
        SetAxis(GamepadAxis.LeftStickY, state.ThumbSticks.Left.Y);
        SetAxis(GamepadAxis.RightStickX, state.ThumbSticks.Right.X);
        SetAxis(GamepadAxis.RightStickY, state.ThumbSticks.Right.Y);
        SetAxis(GamepadAxis.LeftTrigger, state.Triggers.Left);
        SetAxis(GamepadAxis.RightTrigger, state.Triggers.Right);
    }
}
