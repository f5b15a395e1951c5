// Stand-in for the Unity engine's Application: data paths under the folder EngineHost.Reset gives, quitting, platform.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum StackTraceLogType
    {
        None = 0,
        ScriptOnly = 1,
        Full = 2
    }

    public static class Application
    {
        static string s_root = Path.Combine(Path.GetTempPath(), "engine-standin");

        internal static void SetRoot(string root)
        {
            s_root = root;
            foreach (string p in new[] { persistentDataPath, dataPath, streamingAssetsPath, temporaryCachePath })
                Directory.CreateDirectory(p);
        }

        public static string persistentDataPath => Path.Combine(s_root, "persistent");
        public static string dataPath => Path.Combine(s_root, "data");
        public static string streamingAssetsPath => Path.Combine(s_root, "data", "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(s_root, "cache");

        /// <summary>
        /// These are fixed here. Unity reports the actual editor, play-mode and window-focus state.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        internal static void ResetEvents()
        {
            wantsToQuit = null;
            quitting = null;
            logMessageReceived = null;
        }

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        public static void Quit() => Quit(0);

        /// <summary>Asks the wantsToQuit handlers; if none refuses, the host is told to stop (with the exit code).</summary>
        public static void Quit(int exitCode)
        {
            Func<bool> handlers = wantsToQuit;
            if (handlers != null)
                foreach (Func<bool> h in handlers.GetInvocationList())
                    if (!h())
                        return;
            quitting?.Invoke();
            World.SendToAll("OnApplicationQuit");
            EngineHost.ExitCode = exitCode;
            EngineHost.QuitRequested = true;
        }

        /// <summary>
        /// Only prints the link, where Unity opens it with the system's browser or handler.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[Application.OpenURL] " + url);

        /// <summary>
        /// Empty body. Unity changes which stack traces are logged for that log type; here logging
        /// is unaffected.
        /// </summary>
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { }
    }
}
