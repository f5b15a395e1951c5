/*
 * Release desktop setup: all logs go to a fixed logfile.log in the persistent data path. Before
 * the file provider is created, RotateLogs shifts the earlier copies up one number and copies the
 * previous file to the .01 slot, so up to ten earlier copies are kept. DeleteExcessLogs is
 * overridden to do nothing, leaving rotation as the only pruning.
 */
using System.IO;
using UnityEngine;

namespace LansaLix.Logging
{
    public class StandaloneProdLogSystem : PCLogSystem
    {
        
        private readonly LogSettings RuntimeLogSettings = new LogSettings()
        {
            logGroups = (LogGroups)(-1),
            logLevel = LogLevel.All,
            showDebugLogs = ShowDebugLogs.ShowRecent,
            logToFile = true,
            logFileDir = "",
            logFileName = "logfile.log",
        };
        /// <summary>
        /// The numbered logs that RotateLogs keeps: logfile.01.log to logfile.10.log.
        /// </summary>
        private const int NumLogFilesToRotateThrough = 10;

        protected override void InitPCLogSystem() {
            string logFilePath = LogSystem.CreateLogProviderFilePath(this.GetRuntimeLogSettings(), GetLogRootDir());
            this.RotateLogs(logFilePath);
            this._loggerFileRuntime = LogSystem.CreateLogProviderFile(logFilePath);
        }

        protected override LogSettings GetRuntimeLogSettings() {
            return this.RuntimeLogSettings;
        }

        protected override LogSettings GetEditorLogSettings() {
            return null;
        }

        public override string GetLogRootDir() {
            return Application.persistentDataPath;
        }

        protected override void DeleteExcessLogs() {
        }

        /// <summary>
        /// Deletes the .10 copy first, then moves 9 to 10 and so on down to 1 to 2, highest first
        /// so each target is free. Finally it copies the current file to .01. Each step swallows
        /// its own failure, so a missing or locked file skips just that step.
        /// </summary>
        private void RotateLogs(string logFilePath) {
            try {
                File.Delete(GetNumberedLogFilePath(logFilePath, NumLogFilesToRotateThrough));
            }
            catch {
            }
            for (int i = NumLogFilesToRotateThrough; i > 1; --i) {
                try {
                    File.Move(GetNumberedLogFilePath(logFilePath, i - 1), GetNumberedLogFilePath(logFilePath, i));
                }
                catch {
                }
            }
            try {
                File.Copy(logFilePath, GetNumberedLogFilePath(logFilePath, 1), true);
            }
            catch {
            }
        }
        
        /// <summary>
        /// Inserts a two-digit number before the extension: logfile.log with 3 gives logfile.03.log
        /// in the same folder, and with 10 gives logfile.10.log.
        /// </summary>
        private static string GetNumberedLogFilePath(string logFilePath, int number) {
            return Path.Combine(Path.GetDirectoryName(logFilePath), string.Format("{0}.{1}{2}", Path.GetFileNameWithoutExtension(logFilePath), number.ToString("D2"), Path.GetExtension(logFilePath)));
        }
    }
}
