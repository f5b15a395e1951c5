/*
 * Init enables all groups, sets debug logs to ShowRecent, and registers a Unity console provider
 * followed by a fixed 1 MB memory provider. It also turns off Unity stack traces for plain logs
 * and warnings; GetLogBytes reads back from the memory buffer.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace LansaLix.Logging
{
    public sealed class SwitchLogSystem : LogSystem
    {
        private LogProviderMemoryFixedSize memoryLogProvider = null;
        public const int NumLogBytes = 1024 * 1024; // bytes = 1 MB

        public override void Init() {
            EnableAllLogGroups();
            SetShowDebugLogs(ShowDebugLogs.ShowRecent);
            memoryLogProvider = new LogProviderMemoryFixedSize(NumLogBytes);
            SetLogProviders(new LogProviderUnityConsole(false), memoryLogProvider);
            Application.SetStackTraceLogType(UnityEngine.LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(UnityEngine.LogType.Warning, StackTraceLogType.None);
        }

        /// <summary>
        /// Yields null until Init has created the memory provider.
        /// </summary>
        public override Task<LogFileBytes> GetLogBytes(int maxLogFileSize) {
            return memoryLogProvider != null ? memoryLogProvider.GetLogBytes(maxLogFileSize) : Task.FromResult((LogFileBytes)null);
        }

        public override string GetLogRootDir() {
            return Application.persistentDataPath;
        }
    }
}
