/*
 * Development desktop setup: each run gets a new timestamp-named log under debug-logs in the
 * persistent data path, then older logs are pruned to the PCLogSystem limit and a Unity console
 * provider is added. All groups and levels are logged, with debug logs shown in full.
 */
namespace LansaLix.Logging
{
    public sealed class StandaloneDevLogSystem : PCLogSystem
    {
        private readonly LogSettings RuntimeLogSettings = new LogSettings()
        {
            logGroups = (LogGroups)(-1),
            logLevel = LogLevel.All,
            showDebugLogs = ShowDebugLogs.Show,
            logToFile = true,
            logFileDir = "debug-logs",
            logFileName = "",
        };

        protected override void InitPCLogSystem() {
            var logFilePath = LogSystem.CreateLogProviderFilePath(this.GetRuntimeLogSettings(), GetLogRootDir());
            this._loggerFileRuntime = LogSystem.CreateLogProviderFile(logFilePath);
            this.DeleteExcessLogs();
            this._loggerConsole = new LogProviderUnityConsole(true);
        }

        protected override LogSettings GetRuntimeLogSettings() {
            return this.RuntimeLogSettings;
        }

        protected override LogSettings GetEditorLogSettings() {
            return null;
        }

        public override string GetLogRootDir() {
            return UnityEngine.Application.persistentDataPath;
        }
    }
}
