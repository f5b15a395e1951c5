/// <summary>
/// Game-wide definitions.
/// </summary>
public static class GameUtil
{
    /// <summary>
    /// The floors of the train by room index; the bottom floor is room 0.
    /// </summary>
    public enum BattleLane
    {
        Bottom = 0
    }
}
