namespace LansaLix
{
    /// <summary>
    /// The kinds of input device. The values index the input drivers' table (seven slots).
    /// </summary>
    public enum InputDeviceType
    {
        Invalid = -1,
        None = 0,
        Keyboard = 1,
        Mouse = 2,
        Gamepad = 4,
        MultiTouch = 5
    }
}
