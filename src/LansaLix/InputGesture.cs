namespace LansaLix
{
    /// <summary>
    /// The gesture that makes a control mapping fire.
    /// </summary>
    public enum InputGesture
    {
        None,
        Pressed,
        Released,
        Held,
        Tap,
        DoubleTap,
        Drag,
        Swipe,
        Pinch,
        Expand,
        Moved,
        Tilt
    }
}
