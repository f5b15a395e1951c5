/*
 * Logs only to memory: Init enables every group, sets debug logs to ShowRecent, and registers a
 * single fixed 1 MB memory provider. It disables Unity stack traces for plain logs and warnings,
 * while errors keep theirs.
 */
using UnityEngine;
using System.Threading.Tasks;

namespace LansaLix.Logging
{
    public sealed class XBoxSeriesLogSystem : LogSystem
    {
        private LogProviderMemoryFixedSize memoryLogProvider = null;
        public const int NumLogBytes = 1024 * 1024; // bytes = 1 MB

        public override void Init() {
            EnableAllLogGroups();
            SetShowDebugLogs(ShowDebugLogs.ShowRecent);
            memoryLogProvider = new LogProviderMemoryFixedSize(NumLogBytes);
            SetLogProviders(memoryLogProvider);
            Application.SetStackTraceLogType(UnityEngine.LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(UnityEngine.LogType.Warning, StackTraceLogType.None);
        }

        /// <summary>
        /// Returns the memory provider's bytes, or null if Init has not run yet.
        /// </summary>
        public override Task<LogFileBytes> GetLogBytes(int maxLogFileSize) {
            return memoryLogProvider != null ? memoryLogProvider.GetLogBytes(maxLogFileSize) : Task.FromResult((LogFileBytes)null);
        }

        public override string GetLogRootDir() {
            return Application.persistentDataPath;
        }
    }
}
