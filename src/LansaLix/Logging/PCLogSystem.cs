/*
 * Desktop base: subclasses create the providers in InitPCLogSystem and supply runtime and editor
 * settings, and Init then runs RefreshLogSettings to apply them. Runtime settings are used when a
 * runtime file provider exists, editor settings otherwise, and all non-null providers are
 * registered. LogPath then names the runtime file, else the editor file, else, inside the Unity
 * editor only, the default editor log.
 */
namespace LansaLix.Logging
{
    public abstract class PCLogSystem : LogSystem
    {

        protected LogProviderUnityConsole _loggerConsole;
        protected LogProviderFile _loggerFileEditor;
        protected LogProviderFile _loggerFileRuntime;
        protected LogProviderMemory _loggerMemory;
        protected LogProviderSignal _loggerSignal;
        protected const int MaxNumLogFiles = 10;

        protected abstract void InitPCLogSystem();
        protected abstract LogSettings GetRuntimeLogSettings();
        protected abstract LogSettings GetEditorLogSettings();


        /// <summary>
        /// An exception from InitPCLogSystem is logged rather than thrown, and RefreshLogSettings
        /// still runs. If no provider was added beforehand, that error reaches no output and
        /// survives only as the stored first error.
        /// </summary>
        public override void Init()
        {
            try
            {
                this.InitPCLogSystem();
            }
            catch (System.Exception ex)
            {
                this.Error(LogGroups.Engine, LogOptions.None, string.Format("Exception configuring Log: {0}", ex));
            }
            this.RefreshLogSettings();
        }

        /// <summary>
        /// Does nothing without a runtime file provider; otherwise passes its path and the limit of
        /// 10.
        /// </summary>
        protected virtual void DeleteExcessLogs()
        {
            if (this._loggerFileRuntime == null)
                return;
            this.DeleteExcessLogs(this._loggerFileRuntime.GetFilePath(), MaxNumLogFiles);
        }

        /// <summary>
        /// Replays each buffered entry into the runtime file in order, then closes the memory
        /// provider and drops this reference; without both providers it does nothing.
        /// </summary>
        protected void ApplyMemoryLogsToFileLog()
        {
            if (this._loggerMemory == null || this._loggerFileRuntime == null)
                return;
            foreach (LogSystem.LogEntry log in this._loggerMemory.GetLogs())
                this._loggerFileRuntime.Write(log.log, log.options);
            this._loggerMemory.CloseLog();
            this._loggerMemory = null;
        }

        protected void RefreshLogSettings()
        {
            // A null editor setting, as StandaloneDevLogSystem and StandaloneProdLogSystem return,
            // leaves the current settings unchanged.
            this.SetLogSettings(this._loggerFileRuntime == null ? this.GetEditorLogSettings() : this.GetRuntimeLogSettings());
            // The editor file provider is left out while the editor is in play mode.
            LogProviderFile fileLogProvider = EditorPlayMode.IsPlaying ? null : this._loggerFileEditor;
            this.SetLogProviders(this._loggerConsole, fileLogProvider, this._loggerFileRuntime, this._loggerMemory, this._loggerSignal);
            this.LogPath = this._loggerFileRuntime?.GetFilePath() ?? "";
            string str;
            if (!string.IsNullOrEmpty(this.LogPath))
                str = this.LogPath;
            else
                str = this._loggerFileEditor?.GetFilePath() ?? "";
            this.LogPath = str;
            // Outside the editor, or once a path was found, LogPath keeps its value; only an
            // editor without file providers falls back to the editor log under %APPDATA%.
            if (!string.IsNullOrEmpty(this.LogPath) || !UnityEngine.Application.isEditor)
                return;
            this.LogPath = System.Environment.ExpandEnvironmentVariables("%APPDATA%\\..\\Local\\Unity\\Editor\\Editor.log");
        }

        protected PCLogSystem()
        {

        }
    }
}
