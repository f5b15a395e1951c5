/*
 * Keeps player preferences in two JSON files: a per-user primary file and a machine-local file.
 * Each file is owned by a PreferencesBase subclass that hands out a default object until a load
 * begins, then swaps in its own data. Loads and saves are queued as loading-screen tasks. A load
 * overlays the file onto a fresh object, or writes the current object back when the file is
 * missing or fails to read. The public properties read current values and, once a load has begun,
 * write the change, dispatch a matching signal and queue a save. Start and player-ID changes both
 * trigger reloads, version migration and, on a player change, a re-broadcast of all values.
 */
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Extension helpers that turn the preference enums into localization keys and parse a UI scale
/// label back into a mode.
/// </summary>
public static class PreferencesLocHelper
{
	/// <summary>
	/// The key embeds the member name, e.g. RedGreen gives ScreenSettings_ColorBlindness_RedGreen,
	/// so renaming a member changes which key is looked up.
	/// </summary>
	public static string GetLocKey(this PreferencesManager.AccessibilityColorMode colorMode)
	{
		return $"ScreenSettings_ColorBlindness_{colorMode}";
	}

	/// <summary>
	/// C# prefers an instance method over an extension, so colorMode.ToString() still calls the
	/// enum's own ToString. This localized text is only reached by calling
	/// PreferencesLocHelper.ToString(colorMode) directly.
	/// </summary>
	public static string ToString(this PreferencesManager.AccessibilityColorMode colorMode)
	{
		return GetLocKey(colorMode).Localize();
	}

	public static string GetLocKey(this PreferencesManager.UIScaleMode uiScaleMode)
	{
		return $"ScreenSettings_UIScaleOption_{uiScaleMode}";
	}

	/// <summary>
	/// Matches by substring in declaration order (Unset, Default, Large) and returns the first hit.
	/// ScreenSettings_UIScaleOption_Large gives Large, while a label containing none of the names
	/// gives Unset. A null label throws.
	/// </summary>
	public static PreferencesManager.UIScaleMode ParseUIScaleMode(string label)
	{
		foreach (PreferencesManager.UIScaleMode value in Enum.GetValues(typeof(PreferencesManager.UIScaleMode)))
		{
			if (label.Contains(value.ToString()))
			{
				return value;
			}
		}
		return PreferencesManager.UIScaleMode.Unset;
	}
}
public sealed class PreferencesManager : MonoBehaviour, IProvider
{
	/// <summary>
	/// Holds the player's hex strings for the Custom color mode and is serialized with the primary
	/// preferences. Its methods read through the static Instance, so Instance must be set before
	/// any of them runs.
	/// </summary>
	[Serializable]
	public sealed class AccessibilityColors
	{
		[SerializeField]
		private string positiveColor = "#FFFFFF";

		[SerializeField]
		private string negativeColor = "#FFFFFF";

		[SerializeField]
		private string persistentColor = "#FFFFFF";

		[SerializeField]
		private string triggerColor = "#FFFFFF";

		public Color GetDefaultColor(ColorDisplayData.ColorType colorType)
		{
			return Instance.colorDisplayData.GetDefaultColor(colorType);
		}

		/// <summary>
		/// Modes other than Custom ignore the stored strings and take that mode's preset from
		/// colorDisplayData. In Custom mode the string matching colorType is chosen, and an
		/// unlisted colorType keeps #FFFFFF.
		/// </summary>
		public Color GetColor(ColorDisplayData.ColorType colorType)
		{
			AccessibilityColorMode colorblindMode = Instance.ColorblindMode;
			if (colorblindMode != AccessibilityColorMode.Custom)
			{
				return Instance.colorDisplayData.GetColor(colorType, colorblindMode);
			}
			string text = "#FFFFFF";
			switch (colorType)
			{
			case ColorDisplayData.ColorType.Positive:
				text = positiveColor;
				break;
			case ColorDisplayData.ColorType.Negative:
				text = negativeColor;
				break;
			case ColorDisplayData.ColorType.Persistent:
				text = persistentColor;
				break;
			case ColorDisplayData.ColorType.Trigger:
				text = triggerColor;
				break;
			}
			// A null or empty stored string falls back to the preset default rather than to white.
			if (string.IsNullOrEmpty(text))
			{
				return Instance.colorDisplayData.GetDefaultColor(colorType);
			}
			// Strips every non-hex character and re-adds a single '#', so " #ff 00 00" becomes
			// "#ff0000". A string with no hex digits, such as "zz", becomes "#", which fails to
			// parse below and falls back to the default.
			text = "#" + Regex.Replace(text, "[^a-fA-F0-9]", string.Empty);
			Color color;
			if (!ColorUtility.TryParseHtmlString(text, out color))
			{
				return Instance.colorDisplayData.GetDefaultColor(colorType);
			}
			return color;
		}
	}

	/// <summary>
	/// Owns one preferences file. _preferences stays null until a load starts, and until then
	/// Preferences hands out a separate default object.
	/// </summary>
	private abstract class PreferencesBase<T> where T : class, new()
	{
		private T _preferencesDefault = new T();

		private bool _loading;

		protected T _preferences;

		public T Preferences
		{
			get
			{
				if (!IsUsingDefault())
				{
					return _preferences;
				}
				return _preferencesDefault;
			}
		}

		/// <summary>
		/// The outer setters use this as their gate: while it is true, changes are dropped instead
		/// of being written into the default object.
		/// </summary>
		public bool IsUsingDefault()
		{
			return _preferences == null;
		}

		/// <summary>
		/// Resetting _loading as well lets StartLoadingPreferences queue a fresh load at once, even
		/// if an earlier one has not finished.
		/// </summary>
		public void Clear()
		{
			_preferences = null;
			_loading = false;
		}

		public string GetPreferencesDirectory()
		{
			return GetPreferencesDirectory(LansaLix.Platform.SaveDir);
		}

		public abstract string GetPreferencesDirectory(ISaveDir saveDir);

		public abstract string GetPreferencesFileName();

		public abstract void ClearVersion();

		protected abstract bool IsSavedPerUser();

		/// <summary>
		/// The callback runs immediately, without loading, when data is already present or a load
		/// is in flight. In the second case it can fire before that load completes.
		/// </summary>
		public void StartLoadingPreferences(Action doneCallback = null)
		{
			if (_preferences != null || _loading)
			{
				doneCallback?.Invoke();
				return;
			}
			// Per-user files are skipped when the platform needs a player ID and has none. The
			// object then stays on defaults, and every guarded setter does nothing.
			if (IsSavedPerUser() && !AppManager.PlatformServices.HasPlayerID() && AppManager.PlatformServices.IsPlayerIDNeededForPlay())
			{
				doneCallback?.Invoke();
				return;
			}
			_loading = true;
			// Queues a spinner task. Its error handler logs against the full file path, and its
			// completion handler clears _loading and then runs the callback.
			LoadingScreen.AddTask(new SaveDataFileTask((SaveDataFileTaskBase loadingTask) => LoadPreferencesAsync(loadingTask), LoadingScreen.DisplayStyle.Spinner, $"Load-{GetType().Name}", AppManager.PlatformServices.GetPlayerUniquePlatformID(), flushable: false, 2, delegate(Exception ex)
			{
				SaveManager.LogFileIOError(ex, "SaveManager_SaveErrorText", Path.Combine(GetPreferencesDirectory(), GetPreferencesFileName()));
			}, delegate
			{
				_loading = false;
				doneCallback?.Invoke();
			}), blocking: true);
		}

		/// <summary>
		/// Assigning a fresh T before the read ends default mode straight away, so setters act on
		/// this object even while the file is still being read.
		/// </summary>
		private async Task LoadPreferencesAsync(SaveDataFileTaskBase loadingTask)
		{
			if (!loadingTask.IsValidUser(IsSavedPerUser()))
			{
				return;
			}
			_preferences = new T();
			string path = Path.Combine(GetPreferencesDirectory(), GetPreferencesFileName());
			if (await Platform.SaveDataIO.FileExists(path))
			{
				Log.Info(LogGroups.Engine, "Initial load of preferences file: " + path);
				try
				{
					// Version is zeroed before the overwrite. A file without a version field
					// therefore reads back as 0, while a file that has the field restores its own
					// value; UpdateVersion relies on this.
					ClearVersion();
					JsonUtility.FromJsonOverwrite(await Platform.SaveDataIO.ReadAllText(path), _preferences);
					return;
				}
				catch (Exception exception)
				{
					// On a read or parse failure the current object, as far as it got, is
					// serialized and written back over the file.
					Log.Error(LogGroups.Engine, "Error loading preferences (defaults will be used): " + path + "\n\n" + exception);
					await SavePreferencesAsync(loadingTask, JsonUtility.ToJson(Preferences));
					return;
				}
			}
			// A missing file is created from a new T, whose version starts at its declared
			// initializer.
			Log.Info(LogGroups.Engine, "Initial creation of preferences file: " + path);
			await SavePreferencesAsync(loadingTask, JsonUtility.ToJson(Preferences));
		}

		/// <summary>
		/// The JSON is captured now, so edits made before the queued task runs are not part of this
		/// write; each call queues its own task.
		/// </summary>
		public void StartSavingPreferences()
		{
			Log.Assert(!IsSavedPerUser() || AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay(), LogGroups.Save, "StartSavingPreferences: No player is signed in");
			string dataAsJson = JsonUtility.ToJson(Preferences);
			LoadingScreen.AddTask(new SaveDataFileTask((SaveDataFileTaskBase loadingTask) => SavePreferencesAsync(loadingTask, dataAsJson), LoadingScreen.DisplayStyle.Background, $"Save-{GetType().Name}", AppManager.PlatformServices.GetPlayerUniquePlatformID(), flushable: true, 2, delegate(Exception ex)
			{
				SaveManager.LogFileIOError(ex, "SaveManager_SaveErrorText", Path.Combine(GetPreferencesDirectory(), GetPreferencesFileName()));
			}), blocking: true);
		}

		/// <summary>
		/// Returns without writing if the task's user check fails. Otherwise it creates the
		/// directory when absent and writes through WriteAllTextWithBackup.
		/// </summary>
		private async Task SavePreferencesAsync(SaveDataFileTaskBase loadingTask, string dataAsJson)
		{
			if (!loadingTask.IsValidUser(IsSavedPerUser()))
			{
				return;
			}
			try
			{
				if (!(await Platform.SaveDataIO.DirectoryExists(GetPreferencesDirectory())))
				{
					await Platform.SaveDataIO.DirectoryCreate(GetPreferencesDirectory());
				}
				string path = Path.Combine(GetPreferencesDirectory(), GetPreferencesFileName());
				await Platform.SaveDataIO.WriteAllTextWithBackup(path, dataAsJson);
			}
			catch (Exception exception)
			{
				// Write errors are logged here and not rethrown, so the save task's own error
				// handler does not see them.
				SaveManager.LogFileIOError(exception, "SaveManager_SaveErrorText", GetPreferencesFileName());
			}
		}
	}

	/// <summary>
	/// Per-user settings in preferences.json. IsSavedPerUser returning true ties loading to a
	/// signed-in player whenever the platform requires one.
	/// </summary>
	private sealed class PreferencesPrimary : PreferencesBase<PreferencesPrimary.PreferenceItems>
	{
		[Serializable]
		public sealed class PreferenceItems
		{
			[SerializeField]
			public SaveManager.GameSpeed gameSpeed;

			[SerializeField]
			public bool titanTrialDefault;

			[SerializeField]
			public bool battleBackgroundStaticEnabled;

			[SerializeField]
			public bool googlyEyesEnabled;

			[SerializeField]
			public bool streamerMode;

			[SerializeField]
			public AccessibilityColorMode colorMode;

			/// <summary>
			/// Older location of the UI scale mode, copied to the local file by UpdateVersion;
			/// GetUIScaleMode reads only the local copy.
			/// </summary>
			[SerializeField]
			public UIScaleMode uiScaleMode;

			[SerializeField]
			public DialogueSpeed dialogueSpeed;

			/// <summary>
			/// Starts at 1 for new objects; only a loaded file lacking the field leaves it at 0.
			/// </summary>
			[SerializeField]
			public int version = 1;

			[SerializeField]
			public SoundManager.GameAudioSettings audioSettings = SoundManager.GameAudioSettings.CreateDefault();

			[SerializeField]
			public bool roomDragScroll = true;

			[SerializeField]
			public UserKeyMappings keyMappings = new UserKeyMappings();

			[SerializeField]
			public string language = string.Empty;

			[SerializeField]
			public bool livePresenceUIEnabled = true;

			[SerializeField]
			public int scrollSensitivity = 100;

			[SerializeField]
			public bool enableCameraShake = true;

			[SerializeField]
			public AccessibilityColors accessibilityColors = new AccessibilityColors();
		}

		public override string GetPreferencesDirectory(ISaveDir saveDir)
		{
			return saveDir.GetPreferencesDirectory();
		}

		public override string GetPreferencesFileName()
		{
			return "preferences.json";
		}

		public override void ClearVersion()
		{
			_preferences.version = 0;
		}

		protected override bool IsSavedPerUser()
		{
			return true;
		}
	}

	/// <summary>
	/// Machine-local settings in preferences-local.json, loaded and saved regardless of player
	/// sign-in.
	/// </summary>
	private sealed class PreferencesLocal : PreferencesBase<PreferencesLocal.PreferenceLocalItems>
	{
		[Serializable]
		public sealed class PreferenceLocalItems
		{
			[SerializeField]
			public GraphicsSettingsManager.ScreenSettings screenSettings = GraphicsSettingsManager.ScreenSettings.CreateDefault();

			[SerializeField]
			public GraphicsSettingsManager.GraphicsQuality graphicsQuality = GraphicsSettingsManager.GraphicsQuality.CreateDefault();

			[SerializeField]
			public float safeZoneAdjustPct;

			[SerializeField]
			public bool hasSafeZoneBeenSet;

			[SerializeField]
			public UIScaleMode uiScaleMode;

			[SerializeField]
			public int version = 1;
		}

		public override string GetPreferencesDirectory(ISaveDir saveDir)
		{
			return saveDir.GetPreferencesLocalDirectory();
		}

		public override string GetPreferencesFileName()
		{
			return "preferences-local.json";
		}

		public override void ClearVersion()
		{
			_preferences.version = 0;
		}

		protected override bool IsSavedPerUser()
		{
			return false;
		}
	}

	/// <summary>
	/// JsonUtility stores enum fields as numbers, so these values, including 99 for Custom, are
	/// part of the saved files. The names also form localization keys.
	/// </summary>
	public enum AccessibilityColorMode
	{
		Default,
		RedGreen,
		BlueYellow,
		Custom = 99
	}

	/// <summary>
	/// Unset means no choice is stored; GetUIScaleMode replaces it with the platform's initial
	/// mode.
	/// </summary>
	public enum UIScaleMode
	{
		Unset,
		Default,
		Large
	}

	private const string AccessibilityColorRegex = "[^a-fA-F0-9]";

	public const string PrimaryPrefsFileName = "preferences.json";

	public const string LocalPrefsFileName = "preferences-local.json";

	public const string UnknownField = "UNKNOWN";

	public const int CurrentVersion = 1;

	public static bool IsCurrentDefaultFocusedCardPositionDown { get; set; }

	[SerializeField]
	private ColorDisplayData colorDisplayData;

	/// <summary>
	/// Both stores are created in Start, and every property below dereferences them, so none can be
	/// used before Start runs.
	/// </summary>
	private PreferencesPrimary _preferencesPrimary;

	private PreferencesLocal _preferencesLocal;

	/// <summary>
	/// Set in Start and cleared in OnDestroy only if it still points at this object;
	/// AccessibilityColors depends on it.
	/// </summary>
	public static PreferencesManager Instance;

	public Signal<SoundManager.GameAudioSettings> audioPreferencesChanged = new Signal<SoundManager.GameAudioSettings>();

	public Signal<SaveManager.GameSpeed> gameSpeedChanged = new Signal<SaveManager.GameSpeed>();

	public Signal<GraphicsSettingsManager.ScreenSettings> screenSettingsPreferenceChanged = new Signal<GraphicsSettingsManager.ScreenSettings>();

	public Signal<GraphicsSettingsManager.GraphicsQuality> graphicsQualityPreferenceChanged = new Signal<GraphicsSettingsManager.GraphicsQuality>();

	public Signal<UserKeyMappings> keyMappingsChanged = new Signal<UserKeyMappings>();

	public Signal<string> languageChanged = new Signal<string>();

	public Signal<int> scrollSensitivityChanged = new Signal<int>();

	public Signal<bool> battleBackgroundStaticChanged = new Signal<bool>();

	public Signal<bool> enableCameraShakeChanged = new Signal<bool>();

	public Signal<bool> streamerModeChanged = new Signal<bool>();

	public Signal<UIScaleMode> uiScaleModeChanged = new Signal<UIScaleMode>();

	public Signal<DialogueSpeed> dialogueSpeedChanged = new Signal<DialogueSpeed>();

	public Signal<AccessibilityColorMode> accessiblityColorModeChanged = new Signal<AccessibilityColorMode>();

	public SoundManager.GameAudioSettings AudioSettings => _preferencesPrimary.Preferences.audioSettings;

	/// <summary>
	/// Like the other guarded setters, this writes only once a load has begun. It then dispatches
	/// the whole audio settings object and queues a save of the primary file.
	/// </summary>
	public bool GlobalAudioMuted
	{
		get
		{
			return AudioSettings.globalMuted;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.audioSettings.globalMuted = value;
				audioPreferencesChanged.Dispatch(_preferencesPrimary.Preferences.audioSettings);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public bool SfxAudioMuted
	{
		get
		{
			return AudioSettings.sfxMuted;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.audioSettings.sfxMuted = value;
				audioPreferencesChanged.Dispatch(_preferencesPrimary.Preferences.audioSettings);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public bool MusicAudioMuted
	{
		get
		{
			return AudioSettings.musicMuted;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.audioSettings.musicMuted = value;
				audioPreferencesChanged.Dispatch(_preferencesPrimary.Preferences.audioSettings);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public bool MutedInBackground
	{
		get
		{
			return AudioSettings.mutedInBackground;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.audioSettings.mutedInBackground = value;
				audioPreferencesChanged.Dispatch(_preferencesPrimary.Preferences.audioSettings);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public float GlobalAudioVolume
	{
		get
		{
			return AudioSettings.globalVolume;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.audioSettings.globalVolume = value;
				audioPreferencesChanged.Dispatch(_preferencesPrimary.Preferences.audioSettings);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public float SfxAudioVolume
	{
		get
		{
			return AudioSettings.sfxVolume;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.audioSettings.sfxVolume = value;
				audioPreferencesChanged.Dispatch(_preferencesPrimary.Preferences.audioSettings);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public float MusicAudioVolume
	{
		get
		{
			return AudioSettings.musicVolume;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.audioSettings.musicVolume = value;
				audioPreferencesChanged.Dispatch(_preferencesPrimary.Preferences.audioSettings);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public SaveManager.GameSpeed GameSpeedMode
	{
		get
		{
			return _preferencesPrimary.Preferences.gameSpeed;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.gameSpeed = value;
				gameSpeedChanged?.Dispatch(_preferencesPrimary.Preferences.gameSpeed);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public AccessibilityColorMode ColorblindMode
	{
		get
		{
			return _preferencesPrimary.Preferences.colorMode;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.colorMode = value;
				accessiblityColorModeChanged?.Dispatch(_preferencesPrimary.Preferences.colorMode);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	/// <summary>
	/// Cycles Normal, Fast, Ultra, SuperUltra, then back to Normal through GameSpeedMode, so each
	/// step dispatches and saves. Any other value is left unchanged.
	/// </summary>
	public void ToggleGameSpeed()
	{
		switch (_preferencesPrimary.Preferences.gameSpeed)
		{
		case SaveManager.GameSpeed.Normal:
			GameSpeedMode = SaveManager.GameSpeed.Fast;
			break;
		case SaveManager.GameSpeed.Fast:
			GameSpeedMode = SaveManager.GameSpeed.Ultra;
			break;
		case SaveManager.GameSpeed.Ultra:
			GameSpeedMode = SaveManager.GameSpeed.SuperUltra;
			break;
		case SaveManager.GameSpeed.SuperUltra:
			GameSpeedMode = SaveManager.GameSpeed.Normal;
			break;
		}
	}

	/// <summary>
	/// This flag and TitanTrialDefault, CameraShakeEnabled, GooglyEyesEnabled and
	/// LivePresenceUIEnabled save without dispatching a signal, so readers must query the property.
	/// </summary>
	public bool RoomDragScroll
	{
		get
		{
			return _preferencesPrimary.Preferences.roomDragScroll;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.roomDragScroll = value;
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public bool TitanTrialDefault
	{
		get
		{
			return _preferencesPrimary.Preferences.titanTrialDefault;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.titanTrialDefault = value;
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public bool BattleBackgroundStaticEnabled
	{
		get
		{
			return _preferencesPrimary.Preferences.battleBackgroundStaticEnabled;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.battleBackgroundStaticEnabled = value;
				battleBackgroundStaticChanged?.Dispatch(_preferencesPrimary.Preferences.battleBackgroundStaticEnabled);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public bool CameraShakeEnabled
	{
		get
		{
			return _preferencesPrimary.Preferences.enableCameraShake;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.enableCameraShake = value;
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public bool GooglyEyesEnabled
	{
		get
		{
			return _preferencesPrimary.Preferences.googlyEyesEnabled;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.googlyEyesEnabled = value;
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public bool StreamerModeEnabled
	{
		get
		{
			return _preferencesPrimary.Preferences.streamerMode;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.streamerMode = value;
				streamerModeChanged?.Dispatch(_preferencesPrimary.Preferences.streamerMode);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	/// <summary>
	/// The setter reads the current settings, swaps in the resolution and assigns the whole value
	/// back through ScreenSettings. The guard, signal and local save all happen there.
	/// </summary>
	public GraphicsSettingsManager.ResolutionSetting ScreenResolution
	{
		get
		{
			return ScreenSettings.resolution;
		}
		set
		{
			GraphicsSettingsManager.ScreenSettings screenSettings = ScreenSettings;
			screenSettings.resolution = value;
			ScreenSettings = screenSettings;
		}
	}

	public bool FullScreen
	{
		get
		{
			return ScreenResolution.fullScreen;
		}
		set
		{
			// Builds a new resolution from the current one with only the full-screen flag
			// replaced.
			ScreenResolution = GraphicsSettingsManager.ResolutionSetting.Create(ScreenResolution, value);
		}
	}

	public GraphicsSettingsManager.ScreenSettings ScreenSettings
	{
		get
		{
			return _preferencesLocal.Preferences.screenSettings;
		}
		set
		{
			if (!_preferencesLocal.IsUsingDefault())
			{
				_preferencesLocal.Preferences.screenSettings = value;
				screenSettingsPreferenceChanged.Dispatch(_preferencesLocal.Preferences.screenSettings);
				_preferencesLocal.StartSavingPreferences();
			}
		}
	}

	public GraphicsSettingsManager.GraphicsQuality GraphicsQuality
	{
		get
		{
			return _preferencesLocal.Preferences.graphicsQuality;
		}
		set
		{
			if (!_preferencesLocal.IsUsingDefault())
			{
				_preferencesLocal.Preferences.graphicsQuality = value;
				graphicsQualityPreferenceChanged.Dispatch(_preferencesLocal.Preferences.graphicsQuality);
				_preferencesLocal.StartSavingPreferences();
			}
		}
	}

	/// <summary>
	/// True only when the current quality equals the high preset; any other mix reads false.
	/// Setting false applies the low preset.
	/// </summary>
	public bool HighGraphicsQuality
	{
		get
		{
			return GraphicsQuality.Equals(GraphicsSettingsManager.GraphicsQuality.CreateHighQuality());
		}
		set
		{
			GraphicsQuality = (value ? GraphicsSettingsManager.GraphicsQuality.CreateHighQuality() : GraphicsSettingsManager.GraphicsQuality.CreateLowQuality());
		}
	}

	/// <summary>
	/// Keeps the currently stored full-screen flag while applying the new resolution.
	/// </summary>
	public void SetScreenResolutionButPreserveFullScreen(GraphicsSettingsManager.ResolutionSetting newResolution)
	{
		ScreenResolution = GraphicsSettingsManager.ResolutionSetting.Create(newResolution, FullScreen);
	}

	/// <summary>
	/// Reading, storing and dispatching each go through Copy(). A null value is ignored, and a
	/// change also fires CoreSignals.ControlMappingChanged.
	/// </summary>
	public UserKeyMappings KeyMappings
	{
		get
		{
			return _preferencesPrimary.Preferences.keyMappings.Copy();
		}
		set
		{
			if (value != null && !_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.keyMappings = value.Copy();
				keyMappingsChanged.Dispatch(_preferencesPrimary.Preferences.keyMappings.Copy());
				CoreSignals.ControlMappingChanged.Dispatch();
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public string Language
	{
		get
		{
			return _preferencesPrimary.Preferences.language;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.language = value;
				languageChanged.Dispatch(_preferencesPrimary.Preferences.language);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public bool LivePresenceUIEnabled
	{
		get
		{
			return _preferencesPrimary.Preferences.livePresenceUIEnabled;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.livePresenceUIEnabled = value;
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	public int ScrollSensitivity
	{
		get
		{
			return _preferencesPrimary.Preferences.scrollSensitivity;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.scrollSensitivity = value;
				scrollSensitivityChanged.Dispatch(_preferencesPrimary.Preferences.scrollSensitivity);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	/// <summary>
	/// Returns the stored object itself, or the default object if no load has begun.
	/// </summary>
	public AccessibilityColors GetAccessibilityColors()
	{
		return _preferencesPrimary.Preferences.accessibilityColors;
	}

	/// <summary>
	/// Setting any value, even 0, also sets hasSafeZoneBeenSet. This is how HasSafeZoneBeenSet
	/// tells a chosen 0 apart from a value never set.
	/// </summary>
	public float SafeZoneAdjustPct
	{
		get
		{
			return _preferencesLocal.Preferences.safeZoneAdjustPct;
		}
		set
		{
			if (!_preferencesLocal.IsUsingDefault())
			{
				_preferencesLocal.Preferences.safeZoneAdjustPct = value;
				_preferencesLocal.Preferences.hasSafeZoneBeenSet = true;
				CoreSignals.SafeZoneAdjustmentChanged.Dispatch(value);
				_preferencesLocal.StartSavingPreferences();
			}
		}
	}

	public bool HasSafeZoneBeenSet => _preferencesLocal.Preferences.hasSafeZoneBeenSet;

	/// <summary>
	/// Unset is resolved from the platform on each call and is not written back.
	/// </summary>
	public UIScaleMode GetUIScaleMode()
	{
		UIScaleMode uIScaleMode = _preferencesLocal.Preferences.uiScaleMode;
		if (uIScaleMode == UIScaleMode.Unset)
		{
			return AppManager.PlatformServices.GetInitialUIScaleMode();
		}
		return uIScaleMode;
	}

	public void SetUIScaleMode(UIScaleMode uiScaleMode)
	{
		if (!_preferencesLocal.IsUsingDefault())
		{
			_preferencesLocal.Preferences.uiScaleMode = uiScaleMode;
			uiScaleModeChanged.Dispatch(uiScaleMode);
			_preferencesLocal.StartSavingPreferences();
		}
	}

	public bool UseLargeUIScale()
	{
		return GetUIScaleMode() == UIScaleMode.Large;
	}

	public DialogueSpeed DialogueSpeed
	{
		get
		{
			return _preferencesPrimary.Preferences.dialogueSpeed;
		}
		set
		{
			if (!_preferencesPrimary.IsUsingDefault())
			{
				_preferencesPrimary.Preferences.dialogueSpeed = value;
				dialogueSpeedChanged?.Dispatch(_preferencesPrimary.Preferences.dialogueSpeed);
				_preferencesPrimary.StartSavingPreferences();
			}
		}
	}

	/// <summary>
	/// Instance is set before the loads are queued. Only the local load gets a callback, which
	/// migrates versions and then registers this object with DepInjector. UpdateVersion sees the
	/// primary data as it stands then, which is the defaults if that load has not begun.
	/// </summary>
	private void Start()
	{
		_preferencesPrimary = new PreferencesPrimary();
		_preferencesLocal = new PreferencesLocal();
		AppManager.PlatformServices.PlayerIDChanged += HandleUserIdChanged;
		Instance = this;
		_preferencesPrimary.StartLoadingPreferences();
		_preferencesLocal.StartLoadingPreferences(delegate
		{
			UpdateVersion();
			DepInjector.AddProvider(this);
		});
	}

	private void OnDestroy()
	{
		AppManager.PlatformServices.PlayerIDChanged -= HandleUserIdChanged;
		DepInjector.Remove(this);
		if (Instance == this)
		{
			Instance = null;
		}
	}

	/// <summary>
	/// A player change drops both files and reloads them, including the local one. Once the local
	/// load completes, versions are updated and every listener is sent the current values.
	/// </summary>
	private void HandleUserIdChanged()
	{
		_preferencesPrimary.Clear();
		_preferencesPrimary.StartLoadingPreferences();
		_preferencesLocal.Clear();
		_preferencesLocal.StartLoadingPreferences(delegate
		{
			UpdateVersion();
			NotifyAllPrimaryChanged();
			NotifyAllLocalChanged();
		});
	}

	/// <summary>
	/// Re-sends the primary values that have signals; UI scale mode is not among them.
	/// </summary>
	private void NotifyAllPrimaryChanged()
	{
		audioPreferencesChanged.Dispatch(_preferencesPrimary.Preferences.audioSettings);
		gameSpeedChanged?.Dispatch(_preferencesPrimary.Preferences.gameSpeed);
		battleBackgroundStaticChanged?.Dispatch(_preferencesPrimary.Preferences.battleBackgroundStaticEnabled);
		streamerModeChanged?.Dispatch(_preferencesPrimary.Preferences.streamerMode);
		keyMappingsChanged.Dispatch(_preferencesPrimary.Preferences.keyMappings.Copy());
		languageChanged.Dispatch(_preferencesPrimary.Preferences.language);
		scrollSensitivityChanged.Dispatch(_preferencesPrimary.Preferences.scrollSensitivity);
		dialogueSpeedChanged?.Dispatch(_preferencesPrimary.Preferences.dialogueSpeed);
		accessiblityColorModeChanged?.Dispatch(_preferencesPrimary.Preferences.colorMode);
	}

	/// <summary>
	/// Local counterpart to the method above; the safe zone goes out through CoreSignals rather
	/// than a field signal.
	/// </summary>
	private void NotifyAllLocalChanged()
	{
		screenSettingsPreferenceChanged.Dispatch(_preferencesLocal.Preferences.screenSettings);
		graphicsQualityPreferenceChanged.Dispatch(_preferencesLocal.Preferences.graphicsQuality);
		CoreSignals.SafeZoneAdjustmentChanged.Dispatch(_preferencesLocal.Preferences.safeZoneAdjustPct);
	}

	/// <summary>
	/// For example, a local file saved without a version field loads as 0 and so takes the
	/// primary's uiScaleMode. Afterwards both objects carry version 1, which the next save of each
	/// file writes out.
	/// </summary>
	private void UpdateVersion()
	{
		if (_preferencesLocal.Preferences.version < 1)
		{
			_preferencesLocal.Preferences.uiScaleMode = _preferencesPrimary.Preferences.uiScaleMode;
		}
		_preferencesPrimary.Preferences.version = 1;
		_preferencesLocal.Preferences.version = 1;
	}
}
