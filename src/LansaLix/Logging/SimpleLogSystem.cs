/*
 * Writes all groups at every level to one logfile.log directly under the persistent data path.
 * Init builds that path from the fixed settings, creates the file provider, applies the settings
 * and makes the file the only output; LogPath stays empty if no path results.
 */
using UnityEngine;

namespace LansaLix.Logging
{
    public abstract class SimpleLogSystem : LogSystem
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

        public override void Init() {
            // setup settings
            var logFilePath = LogSystem.CreateLogProviderFilePath(this.RuntimeLogSettings, GetLogRootDir());
            var logProviderFile = LogSystem.CreateLogProviderFile(logFilePath);
            this.SetLogSettings(this.RuntimeLogSettings);
            this.SetLogProviders(new ILogProvider[] { logProviderFile });
            this.LogPath = logFilePath ?? "";
        }

        public override string GetLogRootDir() {
            return Application.persistentDataPath;
        }
    }
}
