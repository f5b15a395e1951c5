// Stand-in for the Unity engine's Debug: messages go to the console (errors to stderr).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Fixed at true, unlike Unity, where a player build that is not a development build gives
        /// false.
        /// </summary>
        public static bool isDebugBuild => true;

        /// <summary>
        /// context is never used; Unity uses it to highlight the object in the Editor.
        /// </summary>
        static void Write(LogType type, object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            if (type == LogType.Log || type == LogType.Warning)
                Console.Out.WriteLine(prefix + text);
            else
                Console.Error.WriteLine(prefix + text);
            Application.RaiseLog(text, "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            Console.Error.WriteLine("[Exception] " + exception);
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
    }
}
