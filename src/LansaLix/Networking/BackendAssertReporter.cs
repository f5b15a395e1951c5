/*
 * Sends an assert error to AppManager's error tracking. With an exception, it sends the
 * exception's message and stack trace plus the current CoroutineController callstack; without one,
 * it sends just the error's message.
 */
using System;

namespace LansaLix.Networking
{
    public class BackendAssertReporter : Logging.IAssertReporter
    {
        public void Report(Logging.ErrorReported error)
        {
            string customData = (error.exception != null) ?
                $"{error.exception.Message}{Environment.NewLine}{error.exception.StackTrace}" +
                $"{Environment.NewLine}" +
                $"CoroutineController callstack:{Environment.NewLine}{CoroutineController.CurrentExecuting}{Environment.NewLine}"
                : error.message;

            AppManager.SendErrorTracking(customData);
        }
    }
}
