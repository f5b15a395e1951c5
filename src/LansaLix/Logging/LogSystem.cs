/*
 * Base logging layer shared by every platform. Verbose, Debug, Info and Warning each apply their
 * own mix of level, group and preview-mode checks, build the text in one reused StringBuilder
 * through FormatMessage, and hand it to every registered ILogProvider. Error adds duplicate
 * suppression, caller context and a stack trace, and passes the text to an optional reporter. It
 * keeps the first error for a reporter attached later and may throw. Subclasses choose settings
 * and outputs in Init through SetLogSettings and SetLogProviders; providers can also be added,
 * removed or found afterwards.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Linq;
using System.IO;


namespace LansaLix.Logging
{
    public abstract class LogSystem
    {
        /// <summary>
        /// Bit flags; a group passes IsGroupEnabled only when all of its bits are set here.
        /// </summary>
        protected LogGroups _enabledLogGroups;
        protected LogLevel _logLevel;
        protected IAssertReporter _errorReporter;
        protected IWarningCollector _warningCollector;
        /// <summary>
        /// When true, Error throws after providers and the reporter have the message, and OnError
        /// is not reached.
        /// </summary>
        protected bool _shouldThrowExceptionOnError;
        /// <summary>
        /// None drops every Verbose and Debug message; ShowRecent lets them through marked
        /// Ephemeral.
        /// </summary>
        protected ShowDebugLogs _showDebugLogs;
        /// <summary>
        /// A repeat of a ReduceDuplicates error from the same file and line within this many
        /// seconds is dropped.
        /// </summary>
        protected const float _duplicateFrequencySeconds = 10f;
        /// <summary>
        /// Once this many keys are tracked, new error sites are no longer recorded, so their
        /// repeats are not suppressed.
        /// </summary>
        protected const int _maxTrackedErrrors = 100;

        public string LogPath { get; protected set; } = "";

        public abstract void Init();
        public abstract string GetLogRootDir();

        public LogLevel LogLevel
        {
            get { return _logLevel; }
            set { _logLevel = value; }
        }

        /// <summary>
        /// When true, FormatMessage appends ' (during preview)' and ShouldSkipMessage drops
        /// non-error messages unless preview logs are allowed globally or per message.
        /// </summary>
        public bool IsGameInPreviewMode
        {
            get;
            set;
        } = false;

        public bool AllowPreviewModeLogs
        {
            get;
            set;
        } = false;

        /// <summary>
        /// Undo and ContinueRun add ' (undo)' or ' (cont)' to every formatted message.
        /// </summary>
        public UndoMode UndoMode
        {
            get;
            set;
        }

        public virtual void OnEditorEnteredPlayMode()
        {
        }

        /// <summary>
        /// Passes a null parameter array, so FormatMessage appends the text as is and braces in it
        /// are never parsed as placeholders.
        /// </summary>
        public void Verbose( LogGroups group, LogOptions options, String message ) => Verbose(group, options, message, null);

        /// <summary>
        /// Passes only at LogLevel.All, with the group enabled, outside a blocked preview, and when
        /// debug logs are not set to None.
        /// </summary>
        public void Verbose( LogGroups group, LogOptions options, object format, params object[] paramList )
        {
            if (_logLevel != LogLevel.All)
                return;
            if (!this.IsGroupEnabled(group))
                return;
            if (this.ShouldSkipMessage(group, options, LogType.Verbose))
                return;
            if (this._showDebugLogs == ShowDebugLogs.None)
                return;
            if (this._showDebugLogs == ShowDebugLogs.ShowRecent)
                options |= LogOptions.Ephemeral;
            // A bad format string or a null argument to string.Format becomes an Engine error
            // through LogFormatException instead of reaching the caller.
            try
            {
                string msg = FormatMessage(group, format, paramList);
                foreach (ILogProvider logger in this._loggers)
                    logger.Verbose(msg, options);
            }
            catch (ArgumentNullException ex)
            {
                LogFormatException(ex, format != null ? format.ToString() : null);
            }
            catch (FormatException ex)
            {
                LogFormatException(ex, format != null ? format.ToString() : null);
            }
        }

        /// <summary>
        /// Same null-parameter path as the plain-text Verbose overload.
        /// </summary>
        public void Debug( LogGroups group, LogOptions options, String message ) => Debug(group, options, message, null);

        public void Debug( LogGroups group, LogOptions options, object format, params object[] paramList )
        {
            // Dropped at the Info, Warnings or Errors-only levels, so it passes at All and at any
            // other level.
            if (_logLevel == LogLevel.InfoWarningsAndErrors || _logLevel == LogLevel.WarningsAndErrors || _logLevel == LogLevel.ErrorsOnly)
                return;
            if (!this.IsGroupEnabled(group))
                return;
            if (this.ShouldSkipMessage(group, options, LogType.Debug))
                return;
            if (this._showDebugLogs == ShowDebugLogs.None)
                return;
            if (this._showDebugLogs == ShowDebugLogs.ShowRecent)
                options |= LogOptions.Ephemeral;
            try
            {
                string msg = FormatMessage(group, format, paramList);
                foreach (ILogProvider logger in this._loggers)
                    logger.Debug(msg, options);
            }
            catch (ArgumentNullException ex)
            {
                LogFormatException(ex, format != null ? format.ToString() : null);
            }
            catch (FormatException ex)
            {
                LogFormatException(ex, format != null ? format.ToString() : null);
            }
        }

        /// <summary>
        /// Calls FormatMessage with no parameters, so the text is appended verbatim and nothing
        /// here needs catching.
        /// </summary>
        public void Info( LogGroups group, LogOptions options, String message )
        {
            if (_logLevel == LogLevel.WarningsAndErrors || _logLevel == LogLevel.ErrorsOnly)
                return;
            if (!IsGroupEnabled(group))
                return;
            if (ShouldSkipMessage(group, options, LogType.Info))
                return;
            string msg = FormatMessage(group, message);
            foreach (ILogProvider logger in _loggers)
                logger.Info(msg, options);
        }
        public void Warning( LogGroups group, LogOptions options, String message ) => Warning(group, options, message, null);

        /// <summary>
        /// Unlike Verbose, Debug and Info, this does not check enabled groups; only ErrorsOnly and
        /// a blocked preview drop a warning.
        /// </summary>
        public void Warning( LogGroups group, LogOptions options, object format, params object[] paramList )
        {
            if (this._logLevel == LogLevel.ErrorsOnly)
                return;
            if (this.ShouldSkipMessage(group, options, LogType.Warning))
                return;
            try
            {
                string msg = this.FormatMessage(group, format, paramList);
                foreach (ILogProvider logger in this._loggers)
                    logger.Warning(msg, options);
                // The collector, when set, gets the formatted text unless the caller passed
                // DontCollectWarning.
                if ((options & LogOptions.DontCollectWarning) == LogOptions.None)
                    this._warningCollector?.CollectWarning(msg);
            }
            catch (ArgumentNullException ex)
            {
                LogFormatException(ex, format != null ? format.ToString() : null);
            }
            catch (FormatException ex)
            {
                LogFormatException(ex, format != null ? format.ToString() : null);
            }
        }

        /// <summary>
        /// Errors ignore log level and enabled groups. The caller attributes fill methodName,
        /// sourceFile and lineNumber with the calling site, which both the duplicate key and the
        /// appended context use.
        /// </summary>
        public void Error(
          LogGroups group,
          LogOptions options,
          string message,
          [CallerMemberName] string methodName = "???",
          [CallerFilePath] string sourceFile = "???",
          [CallerLineNumber] int lineNumber = 0,
          bool addContextToMessage = true)
        {
            if (ShouldSkipMessage(group, options, LogType.Error))
                return;

            // The key is the source path followed by the line number. With repeats at 0 s, 4 s and
            // 12 s, the first is logged, the 4 s one is dropped, and the 12 s one is logged and
            // restarts the 10 s window. The timestamp only moves when an error is logged.
            if ((options & LogOptions.ReduceDuplicates) != 0) {
                string key = string.Format("{0}{1}", sourceFile, lineNumber);
                DateTime newErrorRecorded;
                if (_trackedErrors.TryGetValue(key, out newErrorRecorded))
                {
                    if ((DateTime.UtcNow - newErrorRecorded).TotalSeconds < _duplicateFrequencySeconds)
                        return;
                    _trackedErrors[key] = DateTime.UtcNow;
                }
                else if (_trackedErrors.Count < _maxTrackedErrrors)
                    _trackedErrors.Add(key, DateTime.UtcNow);
            }
            // Appends method, file and line, then a newline and the current stack trace, which
            // also includes the logging frames.
            if (addContextToMessage)
                message = string.Format("{0} at {1} {2} line {3}{4}{5}",
                       message, methodName, sourceFile, lineNumber,
                       Environment.NewLine, Environment.StackTrace);
            string formattedMessage = FormatMessage(group, message);
            // Clears the ReduceDuplicates and AllowInPreviewMode bits and keeps only the low eight
            // bits before the options reach providers.
            options &= (LogOptions)(~(int)LogOptions.ReduceDuplicates & ~(int)LogOptions.AllowInPreviewMode & byte.MaxValue);
            foreach (ILogProvider logger in _loggers)
                logger.Error(formattedMessage, options);
            // The null check lets errors be logged before any reporter is set.
            _errorReporter?.Report(new ErrorReported(ErrorReportedType.Error, formattedMessage, null));
            // Only the first error ever logged is kept, so SetErrorReporter can replay it to a
            // reporter attached later.
            if (!_firstError.IsValid())
                _firstError = new ErrorReported(ErrorReportedType.Error, formattedMessage, null);
            // Throwing happens after output and reporting, so OnError runs only when throwing is
            // off.
            if (_shouldThrowExceptionOnError)
                throw new System.Exception(formattedMessage);
            OnError(formattedMessage);
        }

        /// <summary>
        /// Routes to the matching level method. Caller details are passed only to Error, which
        /// would otherwise record LogAType as the caller. A LogType outside the five cases logs
        /// nothing.
        /// </summary>
        public void LogAType(
          LogType logType,
          LogGroups logGroup,
          string message,
          LogOptions options = LogOptions.None,
          [CallerMemberName] string methodName = "???",
          [CallerFilePath] string sourceFile = "???",
          [CallerLineNumber] int lineNumber = 0)
        {
            switch (logType)
            {
                case LogType.Verbose:
                    Verbose(logGroup, options, message);
                    break;
                case LogType.Debug:
                    Debug(logGroup, options, message);
                    break;
                case LogType.Info:
                    Info(logGroup, options, message);
                    break;
                case LogType.Warning:
                    Warning(logGroup, options, message);
                    break;
                case LogType.Error:
                    this.Error(logGroup, options, message, methodName, sourceFile, lineNumber);
                    break;
            }
        }

        /// <summary>
        /// Hook run after each error that does not throw; empty here, for subclasses to override.
        /// </summary>
        public virtual void OnError( string msg )
        {
        }

        /// <summary>
        /// Closes every provider and empties the list, so later messages reach no output until
        /// providers are set or added again.
        /// </summary>
        public void Shutdown()
        {
            foreach (ILogProvider logger in _loggers)
                logger?.CloseLog();
            _loggers.Clear();
        }

        /// <summary>
        /// Returns null when settings are missing, file logging is off or the root is empty; the
        /// last case also logs an error. Environment variables in the root are expanded, and an
        /// empty file name becomes a local timestamp in yyyy-MM-dd-HH-mm-ss form plus .log. The
        /// result is the root, then logFileDir, then the file name.
        /// </summary>
        protected static string CreateLogProviderFilePath(
          LogSettings logSettings,
          string logRootDir)
        {
            if (logSettings == null)
                return null;
            if (!logSettings.logToFile)
                return null;
            if (string.IsNullOrEmpty(logRootDir))
            {
                Log.Error(LogGroups.Engine, "Log root directory must be specified");
                return null;
            }
            string fileName = logSettings.logFileName;
            if (string.IsNullOrEmpty(fileName))
                fileName = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".log";
            return System.IO.Path.Combine(Environment.ExpandEnvironmentVariables(logRootDir), logSettings.logFileDir, fileName);
        }

        /// <summary>
        /// A null or empty path gives no provider, which SetLogProviders later filters out.
        /// </summary>
        protected static LogProviderFile CreateLogProviderFile(string logFilePath, bool append = false) => string.IsNullOrEmpty(logFilePath) ? null : new LogProviderFile(logFilePath, append);

        /// <summary>
        /// Null leaves the current groups, level and debug-log mode untouched.
        /// </summary>
        protected void SetLogSettings(LogSettings logSettings)
        {
            if (logSettings == null)
                return;
            _enabledLogGroups = logSettings.logGroups;
            _logLevel = logSettings.logLevel;
            _showDebugLogs = logSettings.showDebugLogs;
        }

        /// <summary>
        /// If an error was logged before any reporter existed, the new reporter receives that first
        /// error at once.
        /// </summary>
        public void SetErrorReporter(IAssertReporter errorReporter)
        {
            Log.Info(LogGroups.Engine, "Setting error reporter");
            _errorReporter = errorReporter;
            if (!_firstError.IsValid())
                return;
            _errorReporter.Report(_firstError);
        }

        public void SetWarningCollector(IWarningCollector warningCollector) => _warningCollector = warningCollector;

        public void FlushCollectedWarnings()
        {
            if (_warningCollector == null)
                return;
            _warningCollector.FlushCollectedWarnings();
        }

        public void SetErrorThrowsException( bool set ) => _shouldThrowExceptionOnError = set;

        public void SetShowDebugLogs( ShowDebugLogs showDebugLogs ) => _showDebugLogs = showDebugLogs;

        /// <summary>
        /// Null entries are dropped. Old providers absent from the new list are closed, while those
        /// passed again stay open. The new list then replaces the old one and keeps the order
        /// given.
        /// </summary>
        protected void SetLogProviders( params ILogProvider[] providers )
        {
            List<ILogProvider> ilogProviderList = providers.Where(p => p != null).Select(p => p).ToList();
            foreach (ILogProvider logger in _loggers)
            {
                if (!ilogProviderList.Contains(logger))
                    logger.CloseLog();
            }
            _loggers.Clear();
            _loggers = ilogProviderList;
        }

        /// <summary>
        /// Ignores null and any provider already registered, so no provider is called twice per
        /// message.
        /// </summary>
        public void AddProvider( ILogProvider logProvider )
        {
            if (logProvider == null)
                return;
            if (_loggers.Contains(logProvider))
                return;
            _loggers.Add(logProvider);
        }

        public void RemoveProvider( ILogProvider logProvider )
        {
            if (logProvider == null)
                return;
            _loggers.Remove(logProvider);
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift unvisited entries. IsAssignableFrom also
        /// matches subclasses and implementers of type, and each removed provider is closed.
        /// </summary>
        protected void RemoveProviders( Type type )
        {
            for (int index = _loggers.Count - 1; index >= 0; --index)
            {
                if (type.IsAssignableFrom(_loggers[index].GetType()))
                {
                    _loggers[index].CloseLog();
                    _loggers.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// First provider of type T in registration order, or null.
        /// </summary>
        public T FindProvider<T>() where T : class, ILogProvider
        {
            foreach (ILogProvider logger in _loggers)
            {
                if (logger is T)
                    return logger as T;
            }
            return default(T);
        }

        public void SetLogGroups( LogGroups groups ) => _enabledLogGroups = groups;

        protected void EnableLogGroup( LogGroups group ) => _enabledLogGroups |= group;

        protected void DisableLogGroup( LogGroups group ) => _enabledLogGroups &= ~group;

        /// <summary>
        /// -1 sets every bit, so every group passes IsGroupEnabled.
        /// </summary>
        protected void EnableAllLogGroups() => _enabledLogGroups = (LogGroups)(-1);

        /// <summary>
        /// Requires all bits of group: a combined group passes only when each part is enabled, and
        /// a zero group always passes.
        /// </summary>
        protected bool IsGroupEnabled( LogGroups group ) => (_enabledLogGroups & group) == group;

        /// <summary>
        /// Reports the failure as an Engine error with the raw format text; that error takes the
        /// normal Error path, including throwing if enabled.
        /// </summary>
        protected virtual void LogFormatException( Exception ex, string msg ) => Error(LogGroups.Engine, LogOptions.None, "Log Format Exception: " + ex.ToString() + " for message " + msg);

        /// <summary>
        /// Clears and refills the one shared builder on every call. string.Format runs only with at
        /// least one parameter and a string format; otherwise the object is appended as it stands.
        /// For 'Hit {0}' with 5, in preview and undo mode, the result is 'Hit 5 (during preview)
        /// (undo)'.
        /// </summary>
        protected string FormatMessage( LogGroups group, object format, params object[] paramList )
        {
            this._logMessageBuilder.Clear();
            if (paramList != null && paramList.Length >= 1 && format is string formatString)
                this._logMessageBuilder.Append(string.Format(formatString, paramList));
            else
                this._logMessageBuilder.Append(format);
            if (this.IsGameInPreviewMode)
                this._logMessageBuilder.Append(" (during preview)");
            if (this.UndoMode == UndoMode.Undo)
                this._logMessageBuilder.Append(" (undo)");
            else if (this.UndoMode == UndoMode.ContinueRun)
                this._logMessageBuilder.Append(" (cont)");
            return this._logMessageBuilder.ToString();
        }

        protected bool ShouldSkipMessage( LogGroups group, LogOptions options, LogType logType )
        {
            // Only a non-error message in preview mode is skipped, and then only if neither
            // AllowPreviewModeLogs nor the message's AllowInPreviewMode flag permits it.
            if (IsGameInPreviewMode && !AllowPreviewModeLogs && logType != LogType.Error && (options & LogOptions.AllowInPreviewMode) == 0)
                return true;
            return false;
        }


        /// <summary>
        /// Hands the path, the *.log pattern and the limit to CoreUtil.DeleteExcessFiles.
        /// </summary>
        protected void DeleteExcessLogs(string logPath, int maxNumLogFiles) => CoreUtil.DeleteExcessFiles(logPath, "*.log", maxNumLogFiles);

        /// <summary>
        /// Reads from the first file provider; without one it returns a LogFileBytes built from
        /// 'unknown.log' and a not-found message.
        /// </summary>
        public virtual Task<LogFileBytes> GetLogBytes(int maxLogFileSize) {
            var provider = FindProvider<LogProviderFile>();
            return provider != null ? provider.GetLogBytes(maxLogFileSize) : Task.FromResult(new LogFileBytes("unknown.log", "No LogProviderFile found"));
        }

        /// <summary>
        /// Like SetLogSettings, but leaves the debug-log mode alone and returns false for null
        /// settings.
        /// </summary>
        public bool LoadLogSettingsFromLogSettingsAsset( LogSettings logSettings ) {
            if (logSettings == null)
                return false;
            _enabledLogGroups = logSettings.logGroups;
            _logLevel = logSettings.logLevel;
            return true;
        }

        /// <summary>
        /// Providers in the order they are called for each message.
        /// </summary>
        protected List<ILogProvider> _loggers = new List<ILogProvider>();
        protected StringBuilder _logMessageBuilder = new StringBuilder(1024);
        /// <summary>
        /// Starts as a default ErrorReported; Error fills it while IsValid reports false.
        /// </summary>
        protected ErrorReported _firstError = new ErrorReported();
        /// <summary>
        /// Static, so duplicate timestamps are shared across all LogSystem instances.
        /// </summary>
        protected static readonly Dictionary<string, DateTime> _trackedErrors = new Dictionary<string, DateTime>();

        protected LogSystem() { }

        /// <summary>
        /// One recorded log call; PCLogSystem reads these back from the memory provider to replay
        /// them into the file.
        /// </summary>
        public struct LogEntry
        {
            public LogType logType;
            public LogGroups group;
            public string log;
            public LogOptions options;

            public LogEntry( LogType setLogType, LogGroups setGroup, string setLog, LogOptions setOptions ) {
                this.logType = setLogType;
                this.group = setGroup;
                this.log = setLog;
                this.options = setOptions;
            }
        }
    }
}
