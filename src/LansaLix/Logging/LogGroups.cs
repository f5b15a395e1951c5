using System;

namespace LansaLix.Logging
{
    /// <summary>
    /// The part of the game a message comes from. Flags, so that a log system can enable any set
    /// of them.
    /// </summary>
    [Flags]
    public enum LogGroups
    {
        None = 0,
        Engine = 1 << 0,
        Gameplay = 1 << 1,
        Gameflow = 1 << 2,
        Save = 1 << 3,
        AssetLoading = 1 << 4,
        UI = 1 << 5,
        Ink = 1 << 6,
        Network = 1 << 7,
        Localization = 1 << 8,
        Animation = 1 << 9,
        Analytics = 1 << 10,
        LoadingScreen = 1 << 11,
        Tools = 1 << 12,
        Stats = 1 << 13,
        Audio = 1 << 14,
        Compendium = 1 << 15,
        Determinism = 1 << 16,
        StoryEvents = 1 << 17,
        TrueFinalBoss = 1 << 18,
        RunHistory = 1 << 19,
        Random = 1 << 20,
        Input = 1 << 21,
        Console = 1 << 22,
        CharacterManager = 1 << 23,
        Achievements = 1 << 24,
    }

    /// <summary>
    /// The kind of a message, as LogAType takes it.
    /// </summary>
    public enum LogType
    {
        Verbose,
        Debug,
        Info,
        Warning,
        Error,
        Assert,
        Exception,
        ExceptionAndStrackTrace,
    }

    /// <summary>
    /// From the most to the fewest messages let through.
    /// </summary>
    public enum LogLevel
    {
        All,
        InfoWarningsAndErrors,
        WarningsAndErrors,
        ErrorsOnly,
    }

    /// <summary>
    /// Whether debug and verbose messages show at all, or only as recent (ephemeral) lines.
    /// </summary>
    public enum ShowDebugLogs
    {
        None,
        Show,
        ShowRecent,
    }

    public enum ErrorReportedType
    {
        Unknown,
        Error,
        Exception,
        Desync,
    }

    /// <summary>
    /// Where log messages are written.
    /// </summary>
    public interface ILogProvider
    {
        void Verbose(string log, LogOptions options);
        void Debug(string log, LogOptions options);
        void Info(string log, LogOptions options);
        void Warning(string log, LogOptions options);
        void Error(string log, LogOptions options);
        void CloseLog();
    }

    /// <summary>
    /// Told of every error the log system writes.
    /// </summary>
    public interface IAssertReporter
    {
        void Report(ErrorReported error);
    }

    /// <summary>
    /// Gathers warnings and sends them on when flushed.
    /// </summary>
    public interface IWarningCollector
    {
        void CollectWarning(string message);
        void FlushCollectedWarnings();
    }

    /// <summary>
    /// Where the Spine runtime's messages go: the log system hands in one callback for each level,
    /// the first for the runtime's most detailed messages.
    /// </summary>
    public static class SpineLansaLixLogging
    {
        private static Action<string>[] _callbacks = new Action<string>[5];

        public static void SetLoggingCallbacks(Action<string> verbose, Action<string> debug, Action<string> info, Action<string> warning, Action<string> error)
        {
            _callbacks = new[] { verbose, debug, info, warning, error };
        }
    }
}
