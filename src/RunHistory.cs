/// <summary>
/// The run history that is saved and sent to the game's service at the end of a run.
/// </summary>
public static class RunHistory
{
    /// <summary>
    /// Why sending a run failed.
    /// </summary>
    public enum ErrorCode
    {
        FailedToSaveRun,
        FailedToUploadRun
    }
}
