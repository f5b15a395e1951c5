using System;
using System.Diagnostics;
using JetBrains.Annotations;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Logger = LansaLix.Logging.Log;
using UDebug = UnityEngine.Debug;

namespace LansaLix.Logging
{
    /// <summary>
    /// Facade over a swappable log system. The static constructor runs Init on first use of any
    /// member, so no setup call is needed before logging.
    /// </summary>
    public static class Log
    {
        static Log()
        {
            Init();
        }

        private static LogSystem _logSystem;
        private static NullLogSystem _nullLogSystem;
        private static LogSystem _activeLogSystem;

        public static string LogPath => _logSystem.LogPath;
        public static LogLevel LogLevel => _logSystem.LogLevel;

        private static void Init()
        {
            _activeLogSystem = new StandaloneProdLogSystem();
            _nullLogSystem = new NullLogSystem();
            _logSystem = _activeLogSystem;

            // The system is initialized before the Spine callbacks are registered, so Spine
            // messages forwarded below reach an initialized system.
            _logSystem.Init();

            // Spine's first callback is ignored; the others map onto the Animation group. The
            // Debug and Info forwards are compiled out without LANSALIX_LOGGING_ENABLED, while
            // Warning and Error stay.
            SpineLansaLixLogging.SetLoggingCallbacks(
                  (string message) => { }
                , (string message) => { Debug(LogGroups.Animation, message); }
                , (string message) => { Info(LogGroups.Animation, message); }
                , (string message) => { Warning(LogGroups.Animation, message); }
                , (string message) => { Error(LogGroups.Animation, message); }
            );
        }

        /// <summary>
        /// While toggled off, every setter and query here goes to the null system, including
        /// LogPath and LogLevel, so settings made then don't reach the active system.
        /// </summary>
        public static void ToggleLogSystem(bool isActive)
        {
            _logSystem = isActive ? _activeLogSystem : _nullLogSystem;
        }

        public static void OnEditorEnteredPlayMode()
        {
            _logSystem.OnEditorEnteredPlayMode();
        }

        /// <summary>
        /// Add a provider to handle the writes of type log type
        /// </summary>
        public static void AddProvider(ILogProvider logProvider)
        {
            _logSystem.AddProvider(logProvider);
        }

        public static void RemoveProvider(ILogProvider logProvider)
        {
            _logSystem.RemoveProvider(logProvider);
        }

        public static Task<LogFileBytes> GetLogBytes(int maxLogFileSize)
        {
            return _logSystem.GetLogBytes(maxLogFileSize);
        }

        /// <summary>
        /// Manually set the LogGroups.
        /// </summary>
        public static void SetLogGroups(LogGroups logGroups)
        {
            _logSystem.SetLogGroups(logGroups);
        }

        /// <summary>
        /// Set the log level at runtime and return the previous one.
        /// </summary>
        public static LogLevel SetLogLevel(LogLevel logLevelNew)
        {
            // Returns the previous level so a caller can restore it after a temporary change.
            var oldLogLevel = _logSystem.LogLevel;
            _logSystem.LogLevel = logLevelNew;

            return oldLogLevel;
        }

        public static void SetGameIsInPreviewMode(bool isGameInPreviewMode)
        {
            _logSystem.IsGameInPreviewMode = isGameInPreviewMode;
        }

        public static void SetAllowPreviewModeLogs(bool allow)
        {
            _logSystem.AllowPreviewModeLogs = allow;
        }

        public static void SetGameUndoMode(UndoMode undoMode)
        {
            _logSystem.UndoMode = undoMode;
        }

        /// <summary>
        /// Control whether the LogSystem shows debug logs.
        /// </summary>
        public static void SetShowDebugLogs(ShowDebugLogs showDebugLogs)
        {
            _logSystem.SetShowDebugLogs(showDebugLogs);
        }

        public static void SetErrorReporter(IAssertReporter errorReporter)
        {
            _logSystem.SetErrorReporter(errorReporter);
        }

        public static void SetWarningCollector(IWarningCollector warningCollector)
        {
            _logSystem.SetWarningCollector(warningCollector);
        }

        public static void FlushCollectedWarnings()
        {
            _logSystem.FlushCollectedWarnings();
        }
        
        public static void SetErrorThrowsException(bool set)
        {
            _logSystem.SetErrorThrowsException(set);
        }

        public static void LoadLogSettingsFromLogSettingsAsset(LogSettingsData logSettings)
        {
            // A null settings asset passes null through instead of failing here.
            _logSystem.LoadLogSettingsFromLogSettingsAsset(logSettings?.logSettings);
        }

        public static T FindProvider<T>() where T : class, ILogProvider
        {
            return _logSystem.FindProvider<T>();
        }

        /// <summary>
        /// Needs both LANSALIX_DEVELOPMENT and LANSALIX_LOGGING_ENABLED: each attribute removes its
        /// call when its symbol is undefined, including evaluation of the arguments.
        /// </summary>
        [Conditional("LANSALIX_DEVELOPMENT")]
        public static void Verbose(LogGroups group, 
                                 string message, 
                                 LogOptions options = LogOptions.None)
        {
            VerboseLoggingEnabled( group, 
                                      message, 
                                      options );
        }
        
        [Conditional("LANSALIX_LOGGING_ENABLED")]
        private static void VerboseLoggingEnabled(LogGroups group,
                                                  string message,
                                                  LogOptions options )
        {
            _logSystem.Verbose(group, options, message);
        }

        // Send a log message that doesn't identify a bug, but still carries value as a debugging tool. Useful for key information required during client/server sync or debug sleuthing sessions.
        [Conditional("LANSALIX_LOGGING_ENABLED")]
        public static void Debug(LogGroups group, 
                                 string message, 
                                 LogOptions options = LogOptions.None)
        {
            _logSystem.Debug(group, options, message);
        }

        // Send a log message that can be recorded for live games as general information -- like starting server, loaded from library, etc. Note - This wouldn't correspond to an ERROR in the way we track errors for live games.
        [Conditional("LANSALIX_LOGGING_ENABLED")]
        public static void Info(LogGroups group, 
                                string message, 
                                LogOptions options = LogOptions.None)
        {
            _logSystem.Info(group, options, message);
        }

        // Send a log message that indicates undesired behavior, that should be understood and resolved -- but also that the problem isn't too severe, and won't wreck an already-compromised state. Could be a sign of a deeper bug, but that might not always be true. -- Checks that cost little on success and can fail without crashing the program are a great way to use this log.
        public static void Warning(LogGroups group, 
                                   string message, 
                                   LogOptions options = LogOptions.None)
        {
            _logSystem.Warning(group, options, message);
        }
        
        /// <summary>
        /// Removed without LANSALIX_DEVELOPMENT; when kept it goes through Warning, which is
        /// unconditional.
        /// </summary>
        [Conditional("LANSALIX_DEVELOPMENT")]
        public static void WarningDev(LogGroups group, string message, LogOptions options = LogOptions.None)
        {
            Warning(group, message, options);
        }

        // Send a log message that isn't excepted -- this is a bug, and likely indicates an unrecoverable (or very unlikely to be handled) error that needs attention. -- Good place for `else` when we aren't sure how to handle some value.
        public static void Error(LogGroups group, 
                                 string message, 
                                 LogOptions options = LogOptions.None, 
                                 [CallerMemberName] string methodName = "???", 
                                 [CallerFilePath]   string sourceFile = "???", 
                                 [CallerLineNumber] int lineNumber = 0)
        {
            _logSystem.Error(group, options, message, methodName, sourceFile, lineNumber, true);
        }

        /// <summary>
        /// A debug message that names the place it was logged from.
        /// </summary>
        [Conditional("LANSALIX_LOGGING_ENABLED")]
        public static void TraceHere(LogGroups group,
                                     string message,
                                     [CallerMemberName] string methodName = "???",
                                     [CallerFilePath]   string sourceFile = "???",
                                     [CallerLineNumber] int lineNumber = 0)
        {
            _logSystem.Debug(group, LogOptions.None, String.Format("{0} at {1} {2} line {3}", message, methodName, sourceFile, lineNumber));
        }

        [Conditional("LANSALIX_LOGGING_ENABLED")]
        public static void LogAType(LogType logType, 
                                   LogGroups logGroup, 
                                   string message, 
                                   LogOptions options = LogOptions.None,
                                   [CallerMemberName] string methodName = "???",
                                   [CallerFilePath]string sourceFile = "???",
                                   [CallerLineNumber] int lineNumber = 0)
        {
            _logSystem.LogAType(logType, logGroup, message, options, methodName, sourceFile, lineNumber);
        }

        [Conditional("LANSALIX_LOGGING_ENABLED")]
        public static void Shutdown()
        {
            _logSystem.Shutdown();
        }

        /// <summary>
        /// Assert is unconditional, so its condition is evaluated in every build. The message is
        /// built only on failure.
        /// </summary>
        public static void Assert(bool exprTrue, 
                                  LogGroups group = LogGroups.Engine, 
                                  string message = "", 
                                  LogOptions options = LogOptions.None,
                                  [CallerMemberName] string methodName = "???",
                                  [CallerFilePath]   string sourceFile = "???", 
                                  [CallerLineNumber] int lineNumber = 0)
        {
            if( !exprTrue )
            {
                string text = String.Format("Assert at {0} {1} line {2}{3}", 
                                            methodName, 
                                            sourceFile, 
                                            lineNumber, 
                                            !string.IsNullOrEmpty(message) ? (", " + message) : "" );

                // Environment.StackTrace adds the full stack at the assert, including this method.
                text += Environment.NewLine + Environment.StackTrace;

                // The call site is already in the text, so the location fields get fixed
                // placeholder values.
                _logSystem.Error(group, options, text, "Assert", "", 0, false);
            }
        }

        // This function behaves as Assert when the game runs in development build while doing nothing when in the production build.
        [Conditional("LANSALIX_DEVELOPMENT")]
        public static void AssertDev(  bool exprTrue, 
                                       LogGroups group, 
                                       string message = "", 
                                       LogOptions options = LogOptions.None,
                                       [CallerMemberName] string methodName = "???",
                                       [CallerFilePath] string sourceFile = "???", 
                                       [CallerLineNumber] int lineNumber = 0)
        {
            // Passes the caller fields through so the report names the AssertDev call site, not
            // this line.
            Assert(   exprTrue, 
                      group, 
                      message, 
                      options, 
                      methodName, 
                      sourceFile, 
                      lineNumber);
        }

        // Identical to Assert, with an exception that Warning is called instead of Error
        [Conditional("LANSALIX_LOGGING_ENABLED")]
        public static void AssertWarning(bool exprTrue, 
                                  LogGroups group, 
                                  string message = "", 
                                  LogOptions options = LogOptions.None,
                                  [CallerMemberName] string methodName = "???",
                                  [CallerFilePath]   string sourceFile = "???", 
                                  [CallerLineNumber] int lineNumber = 0)
        {
            // Unlike Assert, this whole method is compiled out without LANSALIX_LOGGING_ENABLED,
            // condition included.
            if( !exprTrue )
            {
                string text = String.Format("Assert at {0} {1} line {2}{3}", 
                                            methodName, 
                                            sourceFile, 
                                            lineNumber, 
                                            !string.IsNullOrEmpty(message) ? (", " + message) : "" );

                text += Environment.NewLine + Environment.StackTrace;

                _logSystem.Warning(group, options, text);
            }
        }

        // This function behaves as Error in a development build, and as Warning otherwise.
        [Conditional("LANSALIX_LOGGING_ENABLED")]
        public static void ProdWarningDevError(LogGroups group, 
                                               string message, 
                                               LogOptions options = LogOptions.None,
                                               [CallerMemberName] string methodName = "???",
                                               [CallerFilePath]   string sourceFile = "???", 
                                               [CallerLineNumber] int lineNumber = 0)
        {
            // The build check happens at run time, but the method itself still needs
            // LANSALIX_LOGGING_ENABLED; without it neither the Error nor the Warning is logged.
            if( CoreUtil.IsDevelopmentBuild() )
            {
                _logSystem.Error(group, options, message, methodName, sourceFile, lineNumber, true);
            }
            else
            {
                _logSystem.Warning(group, options, message);
            }
        }
    }
}
