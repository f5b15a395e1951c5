public enum ReplayPauseAt
{
    None,
    PauseBeforeLast, // Pause before last action to allow UI inspection 
    PauseAtStart,
    PauseBeforeIndex,
    /// <summary>
    /// With 0 the last step runs; with 3 the replay pauses three steps before the end.
    /// </summary>
    PauseNumBeforeLast, // Number of steps from the end to pause at (0 == last step done, > 0 == pause X steps from the end)
}
