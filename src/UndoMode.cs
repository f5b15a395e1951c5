/// <summary>
/// Whether the game is replaying a battle: to undo the current turn, or to continue a run.
/// </summary>
public enum UndoMode
{
    None,
    Undo,
    ContinueRun
}
