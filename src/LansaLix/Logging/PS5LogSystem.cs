/*
 * Keeps logs in memory: Init enables all groups, sets debug logs to ShowRecent, and makes a fixed
 * 1 MB memory provider the only output. It also turns off Unity stack traces for plain logs and
 * warnings, leaving errors unchanged.
 */
using UnityEngine;
using System.Threading.Tasks;

namespace LansaLix.Logging
{
    public sealed class PS5LogSystem : LogSystem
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

        public override Task<LogFileBytes> GetLogBytes(int maxLogFileSize) {
            // Reads from the memory provider, or yields null before Init has created it.
            return memoryLogProvider != null ? memoryLogProvider.GetLogBytes(maxLogFileSize) : Task.FromResult((LogFileBytes)null);
        }

        public override string GetLogRootDir() {
            return Application.persistentDataPath;
        }
    }
}
