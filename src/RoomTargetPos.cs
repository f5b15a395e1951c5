/// <summary>
/// Positions with explicit values; Unknown is -1 even though it is declared last.
/// </summary>
public enum RoomTargetPos
{
    Center = 0,
    Low = 1,
    Left = 2,
    Right = 3,
    Unknown = -1
}
