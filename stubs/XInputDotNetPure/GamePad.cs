// Stand-in for the XInputDotNetPure gamepad wrapper: a pad reads as connected, with its buttons down, only as the host presses them (EngineHost.SetGamepadButton); otherwise disconnected.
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

        internal GamePadState(GamePadButtons buttons, GamePadDPad dpad) : this(true)
        {
            Buttons = buttons;
            DPad = dpad;
        }

        public bool IsConnected { get; }
        public GamePadButtons Buttons { get; }
        public GamePadDPad DPad { get; }
        public GamePadThumbSticks ThumbSticks { get; }
        public GamePadTriggers Triggers { get; }
    }

    public static class GamePad
    {
        static readonly GamePadState?[] s_states = new GamePadState?[4];

        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            // The thumbsticks and triggers always read zero in this stub. XInputDotNetPure reads
            // their values from the controller.
            return s_states[(int)playerIndex] ?? new GamePadState(false);
        }

        /// <summary>The host connects a pad and presses or lets go of one of its buttons (A, B, X, Y, Start, Back, LeftShoulder, RightShoulder, Up, Down, Left, Right).</summary>
        internal static void SetButton(PlayerIndex playerIndex, string button, bool down)
        {
            GamePadState state = GetState(playerIndex);
            object buttons = state.IsConnected ? state.Buttons : new GamePadState(true).Buttons;
            object dpad = state.IsConnected ? state.DPad : new GamePadState(true).DPad;
            ButtonState value = down ? ButtonState.Pressed : ButtonState.Released;
            System.Reflection.FieldInfo field = typeof(GamePadButtons).GetField(button);
            if (field != null)
                field.SetValue(buttons, value);
            else
                typeof(GamePadDPad).GetField(button).SetValue(dpad, value);
            s_states[(int)playerIndex] = new GamePadState((GamePadButtons)buttons, (GamePadDPad)dpad);
        }

        internal static void DisconnectAll()
        {
            for (int i = 0; i < s_states.Length; i++)
                s_states[i] = null;
        }
    }
}
