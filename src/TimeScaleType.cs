/// <summary>
/// The sources of a time scale. Values run 0..n-1: they index the time scale table.
/// </summary>
public enum TimeScaleType
{
    Cheat,
    KillCam,
    Replay,
    StoppingCombat,
    ContinueUndo
}
