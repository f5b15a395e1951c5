// Stand-in for the XInputDotNetPure gamepad wrapper: no XInput device is present, so every pad reads as disconnected, with nothing pressed.
namespace XInputDotNetPure
{
    public enum PlayerIndex
    {
        One,
        Two,
        Three,
        Four
    }

    public enum ButtonState
    {
        Pressed,
        Released
    }

    public struct GamePadButtons
    {
        public ButtonState A, B, X, Y, LeftShoulder, RightShoulder, Back, Start, LeftStick, RightStick;
    }

    public struct GamePadDPad
    {
        public ButtonState Up, Down, Left, Right;
    }

    public struct GamePadThumbSticks
    {
        public struct StickValue
        {
            public float X, Y;
        }

        public StickValue Left, Right;
    }

    public struct GamePadTriggers
    {
        public float Left, Right;
    }

    public struct GamePadState
    {
        public GamePadState(bool isConnected)
        {
            IsConnected = isConnected;
            Buttons = new GamePadButtons { A = ButtonState.Released, B = ButtonState.Released, X = ButtonState.Released, Y = ButtonState.Released, LeftShoulder = ButtonState.Released, RightShoulder = ButtonState.Released, Back = ButtonState.Released, Start = ButtonState.Released, LeftStick = ButtonState.Released, RightStick = ButtonState.Released };
            DPad = new GamePadDPad { Up = ButtonState.Released, Down = ButtonState.Released, Left = ButtonState.Released, Right = ButtonState.Released };
            ThumbSticks = default;
            Triggers = default;
        }

        public bool IsConnected { get; }
        public GamePadButtons Buttons { get; }
        public GamePadDPad DPad { get; }
        public GamePadThumbSticks ThumbSticks { get; }
        public GamePadTriggers Triggers { get; }
    }

    public static class GamePad
    {
        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            return new GamePadState(false);
        }
    }
}
