/// <summary>
/// Where a tooltip opens relative to the element that shows it. The Auto sides pick the side
/// with room on the screen.
/// </summary>
public enum TooltipSide
{
    Auto,
    HorizontalAuto,
    VerticalAuto,
    Left,
    Right,
    Top,
    Bottom,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}
