// Stand-in for the XInputDotNetPure gamepad wrapper: no XInput device is present, so every pad reads as disconnected.
namespace XInputDotNetPure
{
    public enum PlayerIndex
    {
        One,
        Two,
        Three,
        Four
    }

    public struct GamePadState
    {
        public GamePadState(bool isConnected)
        {
            IsConnected = isConnected;
        }

        public bool IsConnected { get; }
    }

    public static class GamePad
    {
        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            return new GamePadState(false);
        }
    }
}
