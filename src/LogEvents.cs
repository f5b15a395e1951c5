/// <summary>
/// Names used in analytics logs.
/// </summary>
public static class LogEvents
{
    /// <summary>
    /// Where a granted item came from; the name of the value is what the log records.
    /// </summary>
    public enum DataOrigins
    {
        Soul
    }
}
