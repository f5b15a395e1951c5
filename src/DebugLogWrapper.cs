using UnityEngine;

/// <summary>
/// Writes to the engine's log.
/// </summary>
public static class DebugLogWrapper
{
    public static void LogWarning(string message)
    {
        Debug.LogWarning(message);
    }
}
