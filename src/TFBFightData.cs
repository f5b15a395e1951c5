/// <summary>
/// The final boss fight at the end of a run.
/// </summary>
public static class TFBFightData
{
    /// <summary>
    /// Distance index of a run with no final boss fight (FTUE and region runs). No battle has it,
    /// so such a run never counts a final boss win or loss.
    /// </summary>
    public const int NO_DISTANCE_INDEX = -1;
}
