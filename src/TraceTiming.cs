using System.Diagnostics;
using LansaLix;

/// <summary>
/// Every hook is empty. The Before call always returns null, so whatever Timer is passed to the
/// After call may be null.
/// </summary>
public static class TraceTiming
{
    // The return value is used to match the Begin and End
    // There is no ability to restrict overlaps, or stop its execution
    public class Timer
    {
        public int frameBeg;
        public Stopwatch stopwatch = new Stopwatch();
    }

    // Called from SM as Coroutine
    public static void TraceWaitForSecondsOrBreak(float seconds, string sourceFile, int lineNumber)
    {
        // Do nothing
    }

    public static Timer TraceCoroutineControllerYieldBefore()
    {
        // Do nothing
        return null;
    }

    public static void TraceCoroutineControllerYieldAfter(ref Timer stopwatch, object yieldInstruction, CoroutineController coroutineController)
    {
        // Do nothing
    }
    
    public static string AddLogPrefix(string log)
    {
        // The log text comes back unchanged, with no prefix added.
        return log;
    }
}
