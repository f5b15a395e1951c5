/*
 * Keeps Unity's screen resolution, fullscreen mode, display choice, vsync and frame cap in step
 * with saved preferences, and builds the lists of resolutions and frame rates that options can
 * offer. A preference change from the preferences manager goes through
 * HandleScreenPreferencesChanged, which applies it to Screen, QualitySettings and Application. It
 * then starts a coroutine that waits two frames and reads the real state back into
 * currentScreenSettings through UpdateCurrentResolution. While no coroutine runs, Update polls
 * every frame; a changed monitor resolution rebuilds the shared lists, signals listeners and
 * starts a retry loop that snaps the window to a supported size and saves it after three successes
 * in a row. RefreshResolutions fills the four shared collections, and the lookup helpers read
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

#pragma warning disable 0649
/// <summary>
/// Registers itself with DepInjector after Init in Start. As a client it receives the preferences
/// manager and the cheat screen whenever they become available, possibly after Start.
/// </summary>
public class GraphicsSettingsManager : MonoBehaviour, IProvider, IClient
{
    // This is the order in the dropdown in OptionsScreen
    public enum FullscreenOptions
    {
        No,
        /// <summary>
        /// Borderless becomes FullScreenMode.FullScreenWindow and Exclusive becomes
        /// ExclusiveFullScreen through ScreenSettings.FullScreenMode.
        /// </summary>
        Borderless,
        Exclusive,
    }

    /// <summary>
    /// Snapshot of the display state, used both as the saved preference and as the state read back
    /// from Unity. Equality covers all six fields, including version, vsync and frame cap, so a
    /// read-back only matches a preference when every field agrees.
    /// </summary>
    [Serializable]
    public struct ScreenSettings : IEquatable<ScreenSettings>
    {
        /// <summary>
        /// Zero marks settings never saved under CurrentVersion; HandleScreenPreferencesChanged
        /// replaces any version below CurrentVersion with a freshly built default set.
        /// </summary>
        public int version;
        /// <summary>
        /// Index into Display.displays, mirrored into the player preference that GetCurrentDisplay
        /// reads.
        /// </summary>
        public int display;
        public ResolutionSetting resolution;
        /// <summary>
        /// Only meaningful while resolution.fullScreen is true; together the two flags encode the
        /// three FullscreenOptions.
        /// </summary>
        public bool exclusiveWhenInFullScreen;
        /// <summary>
        /// Copied to QualitySettings.vSyncCount only when it is 0 through 4; any other value is
        /// logged and left unapplied.
        /// </summary>
        public int vSyncCount;
        /// <summary>
        /// Written to Application.targetFrameRate only when it is at least 5 or exactly -1.
        /// </summary>
        public int framerateForVsyncCount0;
        
        public const int CurrentVersion = 1;

        /// <summary>
        /// Leaves version at 0 and resolution width at 0, and either one makes
        /// HandleScreenPreferencesChanged build and save a complete default set the first time
        /// preferences are loaded. vSyncCount is 2 when CoreUtil.IsSwitchBuild() is true and 0
        /// otherwise.
        /// </summary>
        public static ScreenSettings CreateDefault()
        {
            return new ScreenSettings
            {
                version = 0, // Version not set in order to save preferences first time
                display = 0,
                resolution = new ResolutionSetting(),  // Will be set to supportedFullScreenMax in GraphicsSettingsManager
                exclusiveWhenInFullScreen = false,
                vSyncCount = CoreUtil.IsSwitchBuild() ? 2 : 0,
                framerateForVsyncCount0 = 60,
            };
        }

        /// <summary>
        /// Maps the two stored flags to the dropdown choice and back. Setting No clears both flags,
        /// so an exclusive choice is not kept through a windowed round trip made with this setter.
        /// </summary>
        public FullscreenOptions FullscreenOption
        {
            get
            {
                if (!resolution.fullScreen)
                {
                    return FullscreenOptions.No;
                }
                else
                {
                    return exclusiveWhenInFullScreen ? FullscreenOptions.Exclusive : FullscreenOptions.Borderless;
                }
            }

            set
            {
                resolution.fullScreen = value != FullscreenOptions.No;
                exclusiveWhenInFullScreen = value == FullscreenOptions.Exclusive;
            }
        }

        /// <summary>
        /// Turns the same two flags into the mode passed to Screen.SetResolution. For example,
        /// fullScreen true with exclusive false gives FullScreenWindow, and fullScreen false gives
        /// Windowed whatever the exclusive flag holds.
        /// </summary>
        public FullScreenMode FullScreenMode
        {
            get
            {
                if (!resolution.fullScreen)
                {
                    return FullScreenMode.Windowed;
                }
                if (!exclusiveWhenInFullScreen)
                {
                    return FullScreenMode.FullScreenWindow;
                }

                return FullScreenMode.ExclusiveFullScreen;
            }
        }

        /// <summary>
        /// JSON of the serialized fields, used only in log lines.
        /// </summary>
        public string DebugDesc => JsonUtility.ToJson(this);

        /// <summary>
        /// A boxed ScreenSettings is compared through the typed Equals; any other object, null
        /// included, gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ScreenSettings)
            {
                ScreenSettings screenSettings = (ScreenSettings) obj;
                return Equals(screenSettings);
            }

            return false;
        }

        public bool Equals(ScreenSettings other)
        {
            return version == other.version &&
                   display == other.display &&
                   EqualityComparer<ResolutionSetting>.Default.Equals(resolution, other.resolution) &&
                   exclusiveWhenInFullScreen == other.exclusiveWhenInFullScreen &&
                   vSyncCount == other.vSyncCount &&
                   framerateForVsyncCount0 == other.framerateForVsyncCount0;
        } 

        /// <summary>
        /// Hashes the same six fields that Equals compares, so equal values hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            HashCode hash = new HashCode();
            hash.Add(version);
            hash.Add(display);
            hash.Add(resolution);
            hash.Add(exclusiveWhenInFullScreen);
            hash.Add(vSyncCount);
            hash.Add(framerateForVsyncCount0);
            return hash.ToHashCode();
        }
        
        /// <summary>
        /// Both operators go through the typed Equals, so == and Equals always agree.
        /// </summary>
        public static bool operator ==(ScreenSettings left, ScreenSettings right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ScreenSettings left, ScreenSettings right)
        {
            return !(left == right);
        }
    }

    /// <summary>
    /// Size plus fullscreen flag, used as list entries and as the key of refreshRates. The flag is
    /// part of equality, so lookups against the full-screen list or the rate table first force it
    /// to true (see IsSupportedResolution and GetRefreshRate).
    /// </summary>
    [Serializable]
    public struct ResolutionSetting : IEquatable<ResolutionSetting>
    {
        public int width;
        public int height;
        public bool fullScreen;

        public static ResolutionSetting Create(int width, int height, bool fullScreen)
        {
            return new ResolutionSetting
            {
                width = width,
                height = height,
                fullScreen = fullScreen,
            };
        }

        /// <summary>
        /// Copies only width and height from Unity's Resolution; the refresh rate is dropped.
        /// </summary>
        public static ResolutionSetting Create(Resolution resolution, bool fullScreen)
        {
            return Create(resolution.width, resolution.height, fullScreen);
        }

        /// <summary>
        /// Copies the size and replaces the flag, which is how a size moves between the full-screen
        /// and windowed lists.
        /// </summary>
        public static ResolutionSetting Create(ResolutionSetting resolution, bool fullScreen)
        {
            return Create(resolution.width, resolution.height, fullScreen);
        }

        /// <summary>
        /// Width over height scaled by 1000 and truncated, so ratios compare as integers. 1920 x
        /// 1080 gives 1.777… × 1000, truncated to 1777, and 1280 x 720 also gives 1777, so the two
        /// match. 1680 x 1050 gives 1600 and does not match them.
        /// </summary>
        public int GetAspectRatio()
        {
            return (int) ((width / (float) height) * 1000);
        }

        /// <summary>
        /// Size only; DebugDesc adds the window mode for logs.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} x {1}", width, height);
        }

        public string DebugDesc => string.Format("{0} x {1} {2}", width, height, (fullScreen ? "Full Screen" : "Windowed"));

        public override bool Equals(object obj)
        {
            if (obj is ResolutionSetting)
            {
                ResolutionSetting resolutionSetting = (ResolutionSetting) obj;
                return Equals(resolutionSetting);
            }

            return false;
        }

        public bool Equals(ResolutionSetting other)
        {
            // All three fields must match, so the same size in windowed and full-screen form
            // counts as two different values.
            return width == other.width && height == other.height && fullScreen == other.fullScreen;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(width, height, fullScreen);
        }

        public static bool operator ==(ResolutionSetting left, ResolutionSetting right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ResolutionSetting left, ResolutionSetting right)
        {
            return !(left == right);
        }
    }

    /// <summary>
    /// Rendering toggles stored as a serializable value; equality covers all seven stored flags,
    /// the two inverted private ones included.
    /// </summary>
    [Serializable]
    public struct GraphicsQuality : IEquatable<GraphicsQuality>
    {
        public bool msaa;
        public bool ambientOcclusion;
        public bool motionBlur;
        public bool bloom;
        public bool fastBloom;

        /// <summary>
        /// Stored negated so that a default struct, where every bool is false, has shadows and ice
        /// refraction on; the public properties flip the value back.
        /// </summary>
        [SerializeField]
        private bool lightsCastShadowsOff;
        [SerializeField]
        private bool iceRefractionOff;

        public bool LightsCastShadows
        {
            get { return !lightsCastShadowsOff; }
            set { lightsCastShadowsOff = !value; }
        }

        public bool IceRefraction
        {
            get { return !iceRefractionOff; }
            set { iceRefractionOff = !value; }
        }

        /// <summary>
        /// Takes the positive meaning of every option and inverts only the last two when storing
        /// them.
        /// </summary>
        public static GraphicsQuality Create(bool msaa, bool ambientOcclusion, bool motionBlur, bool bloom, bool fastBloom, bool lightsCastShadows, bool iceRefraction)
        {
            return new GraphicsQuality
            {
                msaa = msaa,
                ambientOcclusion = ambientOcclusion,
                motionBlur = motionBlur,
                bloom = bloom,
                fastBloom = fastBloom,
                lightsCastShadowsOff = !lightsCastShadows,
                iceRefractionOff = !iceRefraction,
            };
        }
        
        public static GraphicsQuality CreateDefault()
        {
            return CreateHighQuality();
        }

        public static GraphicsQuality CreateHighQuality()
        {
            // Turns every option on except fastBloom.
            return Create(true, true, true, true, false, true, true);
        }

        public static GraphicsQuality CreateLowQuality()
        {
            // Turns every option off, including shadows and ice refraction.
            return Create(false, false, false, false, false, false, false);
        }

        public override bool Equals(object obj)
        {
            if (obj is GraphicsQuality)
            {
                GraphicsQuality graphicsQuality = (GraphicsQuality) obj;
                return Equals(graphicsQuality);
            }

            return false;
        }

        /// <summary>
        /// Compares the raw stored fields, so two values with the same visible property values are
        /// equal.
        /// </summary>
        public bool Equals(GraphicsQuality other)
        {
            return msaa == other.msaa &&
                   ambientOcclusion == other.ambientOcclusion &&
                   motionBlur == other.motionBlur &&
                   bloom == other.bloom &&
                   fastBloom == other.fastBloom &&
                   lightsCastShadowsOff == other.lightsCastShadowsOff &&
                   iceRefractionOff == other.iceRefractionOff;
        } 

        public override int GetHashCode()
        {
            HashCode hash = new HashCode();
            hash.Add(msaa);
            hash.Add(ambientOcclusion);
            hash.Add(motionBlur);
            hash.Add(bloom);
            hash.Add(fastBloom);
            hash.Add(lightsCastShadowsOff);
            hash.Add(iceRefractionOff);
            return hash.ToHashCode();
        }
        
        public static bool operator ==(GraphicsQuality left, GraphicsQuality right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(GraphicsQuality left, GraphicsQuality right)
        {
            return !(left == right);
        }
    }

    // Valid managed window resolutions https://docs.unity3d.com/ScriptReference/Screen-resolutions.html
    private static ResolutionSetting[] resolutionsSpecial = new ResolutionSetting[]
    {
        ResolutionSetting.Create(1280, 720, true), // 720p
        ResolutionSetting.Create(1920, 1080, true), // 1080p
    };
    
    /// <summary>
    /// Shared by every instance; Init fills it, and HasScreenResolution refreshes it at most every
    /// half second so that per-frame checks do not query Screen.resolutions each time.
    /// </summary>
    private static List<Resolution> resolutionCache = new List<Resolution>();
    /// <summary>
    /// Starts running when the type is first used and restarts at each cache refresh in
    /// HasScreenResolution.
    /// </summary>
    private static Stopwatch resolutionCacheTimer = Stopwatch.StartNew();
    
    /// <summary>
    /// Offered as frame caps only when below the highest rate already collected. For a 144 Hz
    /// monitor the loop adds 20, 30, 60 and 75 but skips 144 and 240; 144 is already present from
    /// the monitor.
    /// </summary>
    private static int[] targetFrameratesSpecial = new int[] { 20, 30, 60, 75, 144, 240 };

    /// <summary>
    /// Every accepted resolution, all flagged fullScreen true, sorted by ascending width at the end
    /// of RefreshResolutions and exposed as SupportedResolutions.
    /// </summary>
    private List<ResolutionSetting> supportedFullScreenResolutions = new List<ResolutionSetting>(20);
    public List<ResolutionSetting> SupportedResolutions => supportedFullScreenResolutions;

    /// <summary>
    /// Copies of accepted sizes no wider than 80% of the monitor, flagged windowed and sorted by
    /// descending width, so index 0 is the widest.
    /// </summary>
    private List<ResolutionSetting> supportedWindowedResolutions = new List<ResolutionSetting>(20);

    /// <summary>
    /// Rate stored per full-screen-flagged size; it holds the monitor's current rate rather than
    /// each mode's own rate.
    /// </summary>
    private Dictionary<ResolutionSetting, int> refreshRates = new Dictionary<ResolutionSetting, int>();

    /// <summary>
    /// Kept free of duplicates and sorted highest first by AddTargetFramerate.
    /// </summary>
    private List<int> targetFramerates = new List<int>();
    /// <summary>
    /// Read-only view over the live list, so later rebuilds show through it.
    /// </summary>
    public ReadOnlyCollection<int> TargetFramerates => targetFramerates.AsReadOnly();
    
    /// <summary>
    /// Dispatched when a read-back after an in-game change finds a state different from
    /// currentScreenSettings.
    /// </summary>
    public Signal<ScreenSettings> screenSettingsChangedSignal = new Signal<ScreenSettings>();
    /// <summary>
    /// Dispatched after a monitor change rebuilds the lists, so screens that show the options can
    /// re-read them.
    /// </summary>
    public Signal screenSettingsOptionsChangedSignal = new Signal();

    private PreferencesManager preferencesManager;

    /// <summary>
    /// Monitor size at the last rebuild, flagged full screen; it caps candidate widths and is the
    /// base for the 80% windowed rule.
    /// </summary>
    private ResolutionSetting systemResolution;

    /// <summary>
    /// Widest full-screen entry. It serves as the default resolution and as the target when
    /// switching from windowed to full screen.
    /// </summary>
    private ResolutionSetting supportedFullScreenMax;

    /// <summary>
    /// Last state read back from Unity; it is all zero until Init takes the first snapshot.
    /// </summary>
    private ScreenSettings currentScreenSettings;
    public ScreenSettings CurrentScreenSettings => currentScreenSettings;

    /// <summary>
    /// Starts as a default Resolution, so on platforms that can change resolution the first
    /// comparison in UpdateCurrentResolution counts as a change and builds the lists.
    /// </summary>
    private Resolution monitorResolution;

    /// <summary>
    /// Non-null while a read-back after applying preferences is running; Update stops polling in
    /// that time.
    /// </summary>
    private Coroutine waitForResolutionChangeCoroutine = null;

    /// <summary>
    /// Retry loop started after the monitor resolution changes from outside the game; it is checked
    /// through IsRunning because stopping it does not clear the field.
    /// </summary>
    private CoroutineController tryMonitorResolutionChangeCoroutine;

    private CheatScreen cheatScreen;

    /// <summary>
    /// Limits the fallback messages in GetCurrentMonitorResolution to one until a resolution is set
    /// again, which resets the flag.
    /// </summary>
    private bool hasLoggedGetCurrentMonitorResolution = false;

    /// <summary>
    /// Init runs first, so the lists and currentScreenSettings are filled before this object is
    /// registered with DepInjector.
    /// </summary>
    private void Start()
    {
        Init();

        DepInjector.AddProvider(this);
    }

    /// <summary>
    /// The null-conditional calls cover the preferences manager or cheat screen never having
    /// arrived.
    /// </summary>
    private void OnDestroy()
    {
        StopResolutionChangeCoroutine();
        StopMonitorResolutionChangeCoroutine();
        preferencesManager?.screenSettingsPreferenceChanged.RemoveListener(HandleScreenPreferencesChanged);

        cheatScreen?.RemoveCheats(nameof(GraphicsSettingsManager));
        DepInjector.Remove(this);
    }

    /// <summary>
    /// When the preferences manager arrives, subscribes to it and immediately applies its current
    /// settings, so stored preferences take effect without waiting for a change event.
    /// </summary>
    public void NewProviderAvailable(IProvider newProvider)
    {
        if (DepInjector.MapProvider(newProvider, ref preferencesManager))
        {
            preferencesManager.screenSettingsPreferenceChanged.AddListener(HandleScreenPreferencesChanged);
            HandleScreenPreferencesChanged(preferencesManager.ScreenSettings);
        }

        if (DepInjector.MapProvider(newProvider, ref cheatScreen))
        {
            AddCheats();
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }
    public void ProviderRemoved(IProvider removeProvider)
    {
    }

    /// <summary>
    /// UpdateCurrentResolution(false) builds the lists if needed and takes the real screen state as
    /// currentScreenSettings, dispatching the change signal because it differs from the zeroed
    /// start value.
    /// </summary>
    private void Init()
    {
        // Refresh cached screen resolutions in case graphics card settings changed after app started
        resolutionCache.Clear();
        resolutionCache.AddRange(Screen.resolutions);
        
        UpdateCurrentResolution(false);
    }

    /// <summary>
    /// Rebuilds the four shared collections from scratch. Where resolution can change, candidates
    /// come from Screen.resolutions filtered to the monitor's aspect ratio, then fallbacks if a
    /// list stays empty, then the two special sizes. Otherwise only the system resolution is
    /// listed.
    /// </summary>
    private void RefreshResolutions()
    {
        Resolution monitorResolution = GetCurrentMonitorResolution();
        systemResolution = ResolutionSetting.Create(monitorResolution.width, monitorResolution.height, true);
        int aspectRatio = systemResolution.GetAspectRatio();
        // refreshRateRatio.value is a double, and the cast truncates it, so 59.94 becomes 59.
        int refreshRate = (int)monitorResolution.refreshRateRatio.value;

        supportedFullScreenResolutions.Clear();
        supportedWindowedResolutions.Clear();
        refreshRates.Clear();
        targetFramerates.Clear();

        Log.Info(LogGroups.Engine,
                    string.Format("GraphicsSettingsManager Init: systemResolution [{0}], systemAspectRatio [{1}], systemRefreshRate [{2}]",
                        systemResolution, aspectRatio, refreshRate), LogOptions.Essential);

        if (DoesSupportChangingResolution())
        {
            Log.Info(LogGroups.Engine, "GraphicsSettingsManager Init: Adding Unity reported resolutions:");
            Resolution[] resolutions = Screen.resolutions;
            foreach (Resolution resolution in resolutions)
            {
                // Only a mode that is accepted adds its own refresh rate as a frame-cap option. A
                // second entry of the same size with another rate is rejected as a duplicate, so
                // its rate is not added here.
                if (AddSupportedResolution(ResolutionSetting.Create(resolution, true), refreshRate, aspectRatio))
                {
                    AddTargetFramerate((int)resolution.refreshRateRatio.value);
                }
            }

            // Falls back to the monitor size without an aspect check when every reported mode was
            // filtered out.
            if (supportedFullScreenResolutions.Count == 0)
            {
                Log.Info(LogGroups.Engine, "GraphicsSettingsManager Init: Adding system resolution:");
                AddSupportedResolution(systemResolution, refreshRate);
            }

            // Computed here because the windowed fallback below scales from it; special sizes can
            // widen it afterwards.
            supportedFullScreenMax = supportedFullScreenResolutions.OrderByDescending(res => res.width).FirstOrFallback(systemResolution);

            // When no size fits the 80% rule, adds 75% and 50% scaled copies of the widest size.
            // From 1920 x 1080 that gives 1440 x 810 and 960 x 540; both also enter the
            // full-screen list.
            if (supportedWindowedResolutions.Count == 0)
            {
                Log.Info(LogGroups.Engine, "GraphicsSettingsManager Init: Adding workaround window resolutions");
                
                float[] percentages = {0.75f, 0.5f};
                foreach (float percent in percentages)
                {
                    ResolutionSetting resolution = ResolutionSetting.Create((int) (supportedFullScreenMax.width * percent),
                        (int) (supportedFullScreenMax.height * percent), true);
                    AddSupportedResolution(resolution, GetRefreshRate(supportedFullScreenMax, refreshRate));
                }
            }

            Log.Info(LogGroups.Engine, "GraphicsSettingsManager Init: Adding special resolutions:");
            // Special sizes skip the aspect check but still must fit the monitor width. On a 1366
            // x 768 monitor, 1280 x 720 is kept and 1920 x 1080 is rejected as larger.
            foreach (ResolutionSetting resolution in resolutionsSpecial)
            {
                AddSupportedResolution(resolution, refreshRate);
            }

            supportedFullScreenMax = supportedFullScreenResolutions.OrderByDescending(res => res.width).FirstOrFallback(systemResolution);
            // Used only in the log line.
            ResolutionSetting supportedWindowedMax = supportedWindowedResolutions.OrderByDescending(res => res.width).FirstOrFallback(systemResolution);
            Log.Info(LogGroups.Engine, string.Format("GraphicsSettingsManager Init: Max windowed resolution [{0}]", supportedWindowedMax));

            // Full-screen entries go ascending and windowed entries descending, so
            // FindBestWindowedResolution meets the largest matching windowed size first.
            supportedFullScreenResolutions.Sort((resA, resB) => resA.width.CompareTo(resB.width));
            supportedWindowedResolutions.Sort((resA, resB) => resB.width.CompareTo(resA.width));

            // Adds the monitor rate even if every candidate was rejected, which keeps the list
            // non-empty before Max is taken below.
            AddTargetFramerate(refreshRate);

            // Mark common refresh rates as being supported
            int maxRefreshRate = targetFramerates.Max();
            foreach (int framerate in targetFrameratesSpecial)
            {
                if (framerate < maxRefreshRate)
                {
                    AddTargetFramerate(framerate);
                }
            }
        }
        else
        {
            // The same size in both lists, one flagged full screen and one windowed, so both
            // lookups always find an entry.
            supportedFullScreenResolutions.Add(ResolutionSetting.Create(systemResolution, true));
            supportedWindowedResolutions.Add(ResolutionSetting.Create(systemResolution, false));
            supportedFullScreenMax = supportedFullScreenResolutions[0];

            // Only one refresh rate
            refreshRates.Add(supportedFullScreenMax, refreshRate);
            targetFramerates.Add(refreshRate);
        }
    }

    /// <summary>
    /// Accepts a candidate only if it is at least 320 x 200, matches requiredAspectRatio when that
    /// is positive (the -1 default skips the check), is not already listed and is no wider than the
    /// monitor. An accepted size enters the full-screen list, the windowed list when it passes the
    /// 80% rule, and refreshRates, and its rate becomes a frame-cap option. Returns whether it was
    /// added.
    /// </summary>
    private bool AddSupportedResolution(ResolutionSetting resolution, int refreshRate, int requiredAspectRatio = -1)
    {
        if (!IsValidResolution(resolution.width, resolution.height))
        {
            Log.Info(LogGroups.Engine,
                string.Format("GraphicsSettingsManager Init: Supported resolution filtered out [{0}], aspect ratio [{1}] (Is too small)", resolution,
                    resolution.GetAspectRatio()));
            return false;
        }

        if (requiredAspectRatio > 0 && resolution.GetAspectRatio() != requiredAspectRatio)
        {
            Log.Info(LogGroups.Engine,
                string.Format("GraphicsSettingsManager Init: Supported resolution filtered out [{0}], aspect ratio [{1}] (Has a different aspect ratio than monitor)", resolution,
                    resolution.GetAspectRatio()));
            return false;
        }

        // Every caller passes fullScreen true, so this amounts to a size check. It also keeps
        // refreshRates.Add below from meeting a repeated key, which would throw.
        if (supportedFullScreenResolutions.Contains(resolution))
        {
            Log.Info(LogGroups.Engine,
                string.Format("GraphicsSettingsManager Init: Supported resolution filtered out [{0}], aspect ratio [{1}] (Is a duplicate)", resolution,
                    resolution.GetAspectRatio()));
            return false;
        }

        // Only width is compared with the monitor; a taller size of equal width passes.
        if (resolution.width > systemResolution.width)
        {
            Log.Info(LogGroups.Engine,
                string.Format("GraphicsSettingsManager Init: Supported resolution filtered out [{0}], aspect ratio [{1}] (Larger than monitor resolution)", resolution,
                    resolution.GetAspectRatio()));
            return false;
        }

        Log.Info(LogGroups.Engine,
            string.Format("GraphicsSettingsManager Init: Supported resolution [{0}], refresh rate [{1}]", resolution,
                refreshRate));
                
        supportedFullScreenResolutions.Add(resolution);
        if (IsResolutionSmallEnoughForWindowed(resolution))
        {
            supportedWindowedResolutions.Add(ResolutionSetting.Create(resolution, false));
        }
        refreshRates.Add(resolution, refreshRate);

        AddTargetFramerate(refreshRate);

        return true;
    }

    /// <summary>
    /// Sorts descending after each insert; adding 75 to [144, 60] gives [144, 75, 60].
    /// </summary>
    private void AddTargetFramerate(int framerate)
    {
        if (!targetFramerates.Contains(framerate))
        {
            targetFramerates.Add(framerate);
            targetFramerates.Sort((fpsA, fpsB) => fpsB.CompareTo(fpsA));
        }
    }

    /// <summary>
    /// False in the editor or when platform services report a fixed resolution; every resolution
    /// change in this class is gated on it.
    /// </summary>
    private bool DoesSupportChangingResolution()
    {
        return !CoreUtil.IsEditor() && !AppManager.PlatformServices.HasFixedResolution();
    }

    private bool DoesSupportChangingFrameRate()
    {
        return !CoreUtil.IsEditor() && !AppManager.PlatformServices.HasFixedFrameRate();
    }

    /// <summary>
    /// Uses the stored monitor preference, and PlayerPrefs.GetInt gives 0 when the key is absent.
    /// </summary>
    private int GetCurrentDisplay()
    {
        if (!DoesSupportChangingResolution())
        {
            return 0;
        }

        return PlayerPrefs.GetInt("UnitySelectMonitor");
    }

    /// <summary>
    /// Polling is skipped while either coroutine runs, so their own resolution changes are not
    /// mistaken for outside changes.
    /// </summary>
    private void Update()
    {
        // The NVIDIA control panel sets the window resolution to the monitor's resolution when an application starts in full screen window mode
        if (DoesSupportChangingResolution() && waitForResolutionChangeCoroutine == null && !IsMonitorResolutionChangeCoroutineRunning())
        {
            UpdateCurrentResolution(true);
        }
    }

    /// <summary>
    /// wasSetFromOutsideGame separates per-frame polling from read-backs after this class's own
    /// SetResolution calls. On a read-back, a differing snapshot becomes currentScreenSettings and
    /// is signalled. When polled, a differing snapshot with a supported size is written to
    /// preferences instead, and currentScreenSettings stays unchanged on this path.
    /// </summary>
    private void UpdateCurrentResolution(bool wasSetFromOutsideGame)
    {
        if (DoesSupportChangingResolution())
        {
            Resolution currentMonitorResolution = GetCurrentMonitorResolution();
            if (!UnityEngineResolutionExtensions.Equals(monitorResolution, currentMonitorResolution))
            {
                Log.Info(LogGroups.Engine, string.Format("Monitor resolution changed from [{0}] to [{1}]", monitorResolution, currentMonitorResolution));
                monitorResolution = currentMonitorResolution;
                RefreshResolutions();
                screenSettingsOptionsChangedSignal.Dispatch();

                if (wasSetFromOutsideGame)
                {
                    TryToSetMonitorChangeResolution();
                }
            }
        }
        else if (supportedFullScreenResolutions.Count == 0)
        {
            // On fixed-resolution platforms the lists are built once, on the first call.
            RefreshResolutions();
        }

        ScreenSettings newScreenSettings = currentScreenSettings;
        newScreenSettings.version = ScreenSettings.CurrentVersion;
        newScreenSettings.display = GetCurrentDisplay();
        newScreenSettings.resolution = ResolutionSetting.Create(Screen.width, Screen.height, Screen.fullScreen);

        // While windowed, Screen.fullScreenMode is not trusted, so the previous exclusive flag is
        // carried over.
        newScreenSettings.exclusiveWhenInFullScreen =
            Screen.fullScreen ? Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen : currentScreenSettings.exclusiveWhenInFullScreen;
        newScreenSettings.vSyncCount = QualitySettings.vSyncCount;
        newScreenSettings.framerateForVsyncCount0 = Application.targetFrameRate;

        if (!newScreenSettings.Equals(currentScreenSettings))
        {
            if (!wasSetFromOutsideGame)
            {
                Log.Info(LogGroups.Engine, "Updating currentScreenSettings to [" + newScreenSettings.DebugDesc + "]");
                currentScreenSettings = newScreenSettings;
                screenSettingsChangedSignal.Dispatch(currentScreenSettings);
            }
            else
            {
                // The check ignores the window flag, so a windowed 1440 x 810 counts as supported
                // when that size is in the full-screen list.
                if (IsSupportedResolution(newScreenSettings.resolution))
                {
                    if (preferencesManager != null)
                    {
                        preferencesManager.ScreenSettings = newScreenSettings;
                    }
                }
            }
        }
    }

    /// <summary>
    /// On a 1920-wide monitor, going windowed from full-screen 1920 x 1080 fails the 80% rule
    /// (1920/1920 = 1.0), so the widest windowed entry with ratio 1777 is returned, such as 1440 x
    /// 810. Going to full screen always returns supportedFullScreenMax. Otherwise the size is kept
    /// with the new flag.
    /// </summary>
    public ResolutionSetting GetToggledFullscreenResolution(bool fullScreenDesired)
    {
        ResolutionSetting resolution = ResolutionSetting.Create(currentScreenSettings.resolution, fullScreenDesired);

        // When changing to windowed, try to make the screen slightly smaller than the monitor so the user knows they're in windowed mode
        if (currentScreenSettings.resolution.fullScreen && !resolution.fullScreen)
        {
            ResolutionSetting newResolution = FindBestWindowedResolution(resolution);
            if (!newResolution.Equals(resolution))
            {
                Log.Info(LogGroups.Engine,
                    string.Format("Shrinking screen resolution when going from full screen to windowed from [{0}] to [{1}]", resolution.DebugDesc,
                        newResolution));
            }

            return newResolution;
        }
        else if (!currentScreenSettings.resolution.fullScreen && resolution.fullScreen)
        {
            return supportedFullScreenMax;
        }

        return resolution;
    }

    /// <summary>
    /// Applies a settings value in three stages: resolution, display and mode where the platform
    /// allows it; vsync and frame cap where allowed; then, in every remaining case, a read-back
    /// coroutine. Outdated or empty preferences are instead replaced by defaults handed back to the
    /// preferences manager, and this call returns without applying anything.
    /// </summary>
    private void HandleScreenPreferencesChanged(ScreenSettings settingsPref)
    {
        if (DoesSupportChangingResolution())
        {
            // Either a version below CurrentVersion or a zero width, both produced by
            // ScreenSettings.CreateDefault, triggers the default set.
            if (settingsPref.version < ScreenSettings.CurrentVersion || settingsPref.resolution.width == 0)
            {
                ScreenSettings newSettingsPref = ScreenSettings.CreateDefault();
                newSettingsPref.version = ScreenSettings.CurrentVersion;
                newSettingsPref.display = 0;
                newSettingsPref.resolution = supportedFullScreenMax;
                newSettingsPref.resolution.fullScreen = true;
                newSettingsPref.resolution = FindNearestSupportedResolution(newSettingsPref.resolution);
                // The frame cap becomes the rate stored for the current size if that size is
                // listed, otherwise 60.
                newSettingsPref.framerateForVsyncCount0 = GetRefreshRate(currentScreenSettings.resolution, 60);
                newSettingsPref.vSyncCount = 1;
                preferencesManager.ScreenSettings = newSettingsPref;

                Log.Info(LogGroups.Engine, string.Format("Old screen settings version {0}.  Setting defaults: {1}", settingsPref.version, newSettingsPref.DebugDesc));
                return;
            }

            // On forced-fullscreen platforms a windowed preference first takes the current flag;
            // if it is still windowed, it is replaced by full screen at the size nearest
            // supportedFullScreenMax.
            if (AppManager.PlatformServices.IsForcedFullscreen())
            {
                if (!settingsPref.resolution.fullScreen)
                {
                    settingsPref.resolution.fullScreen = currentScreenSettings.resolution.fullScreen;
                }

                if (!settingsPref.resolution.fullScreen)
                {
                    settingsPref.resolution = supportedFullScreenMax;
                    settingsPref.resolution.fullScreen = true;
                    settingsPref.resolution = FindNearestSupportedResolution(settingsPref.resolution);
                }
            }

            // The index is stored only when it names an existing display; a changed index also
            // makes the resolution branch below call SetResolution.
            if (settingsPref.display != currentScreenSettings.display)
            {
                if (settingsPref.display >= 0 && settingsPref.display < Display.displays.Length)
                {
                    PlayerPrefs.SetInt("UnitySelectMonitor", settingsPref.display);
                    PlayerPrefs.Save();
                }
                else
                {
                    Log.Warning(LogGroups.Engine, string.Format("Didn't set display to [{0}].  Num displays [{1}]", settingsPref.display, Display.displays.Length));
                }
            }

            if (!settingsPref.resolution.Equals(currentScreenSettings.resolution) || settingsPref.FullScreenMode != currentScreenSettings.FullScreenMode || settingsPref.display != currentScreenSettings.display)
            {
                Log.Info(LogGroups.Engine, "Setting screen resolution to [" + settingsPref.DebugDesc + "]");

                if (IsValidResolution(settingsPref.resolution.width, settingsPref.resolution.height))
                {
                    Screen.SetResolution(settingsPref.resolution.width, settingsPref.resolution.height, settingsPref.FullScreenMode);
                    // Resets the one-time log so a fallback after this change is reported again.
                    hasLoggedGetCurrentMonitorResolution = false;
                }
                else
                {
                    Log.Info(LogGroups.Engine, "Not setting screen resolution to [" + settingsPref.DebugDesc + "] because it's too small");
                }
            }
            else if (!IsValidResolution(settingsPref.resolution.width, settingsPref.resolution.height))
            {
                // Reached when the preference already matches the current state but is below 320 x
                // 200, so the screen is set to the listed size nearest in height.
                ResolutionSetting newResolution = FindNearestSupportedResolution(settingsPref.resolution);
                Log.Info(LogGroups.Engine, "Screen resolution in preferences [" + settingsPref.DebugDesc + "] is too small, so setting it to the nearest supported resolution [" + newResolution.DebugDesc + "]");
                Screen.SetResolution(newResolution.width, newResolution.height, settingsPref.FullScreenMode);
                hasLoggedGetCurrentMonitorResolution = false;
            }
        }

        if (DoesSupportChangingFrameRate())
        {
            int[] validVsyncCounts = { 0, 1, 2, 3, 4 };
            if (validVsyncCounts.Contains(settingsPref.vSyncCount))
            {
                QualitySettings.vSyncCount = settingsPref.vSyncCount;
                Log.Info(LogGroups.Engine, string.Format("Setting VSync count to: {0}", settingsPref.vSyncCount));
            }
            else
            {
                Log.Warning(LogGroups.Engine, string.Format("Did not set VSync to invalid value: {0}.  Valid values: {1}", settingsPref.vSyncCount, string.Join(", ", validVsyncCounts)));
            }

            // -1 is allowed through, while any other value below 5 is refused.
            if (settingsPref.framerateForVsyncCount0 >= 5 || settingsPref.framerateForVsyncCount0 == -1)  // Cannot limit below 5
            {
                Application.targetFrameRate = settingsPref.framerateForVsyncCount0;
                Log.Info(LogGroups.Engine, string.Format("Setting target framerate when VSync is off: {0}", settingsPref.framerateForVsyncCount0));
            }
            else
            {
                Log.Warning(LogGroups.Engine, string.Format("Did not set target framerate when VSync is off to invalid value: {0}.  Value cannot be less than: {1}", settingsPref.framerateForVsyncCount0, 5));
            }

            // Adds an applied custom cap, such as 50, to the options so it can be shown; -1 is not
            // added.
            if (Application.targetFrameRate > 0)
            {
                AddTargetFramerate(Application.targetFrameRate);
            }
        }

        // Both coroutines stop first, so a preference change ends a running monitor retry and any
        // earlier read-back.
        StopResolutionChangeCoroutine();
        StopMonitorResolutionChangeCoroutine();
        // The callback clears the field, which lets Update resume polling.
        waitForResolutionChangeCoroutine = StartCoroutine(WaitForResolutionChangeCoroutine(settingsPref,
                                                                    delegate (bool result)
                                                                    {
                                                                        waitForResolutionChangeCoroutine = null;
                                                                    }));
    }

    /// <summary>
    /// Waits two frames, reads the state back with wasSetFromOutsideGame false, and reports whether
    /// it equals the target. It runs on its own after preferences are applied, and nested inside
    /// the monitor retry loop.
    /// </summary>
    private IEnumerator WaitForResolutionChangeCoroutine(ScreenSettings resolutionPref, Action<bool> completedCallback)
    {
        // Wait for it to actually change, and check the next frame just in case
        yield return null;
        yield return null;

        UpdateCurrentResolution(false);

        if (!currentScreenSettings.resolution.fullScreen)
        {
            // Screen.fullScreenMode returns 0/ExclusiveFullScreen even when in windowed mode, so preserve whatever setting we already have
            currentScreenSettings.exclusiveWhenInFullScreen = resolutionPref.exclusiveWhenInFullScreen;
        }

        // Equality covers every field, so a mismatch in vsync or frame cap also counts as
        // unsuccessful, not only a size mismatch.
        bool wasSuccessful = currentScreenSettings.Equals(resolutionPref);
        if (!wasSuccessful)
        {
            Log.Info(LogGroups.Engine, "Screen resolution wasn't set to [" + resolutionPref.DebugDesc + "] it was set to [" + currentScreenSettings.DebugDesc + "]");
        }

        completedCallback?.Invoke(wasSuccessful);
    }

    /// <summary>
    /// Clears the field even when nothing was running, so later null checks stay accurate.
    /// </summary>
    private void StopResolutionChangeCoroutine()
    {
        if (waitForResolutionChangeCoroutine != null)
        {
            StopCoroutine(waitForResolutionChangeCoroutine);
        }
        waitForResolutionChangeCoroutine = null;
    }

    /// <summary>
    /// Starts the retry loop only when no read-back is pending, replacing any earlier loop.
    /// </summary>
    private void TryToSetMonitorChangeResolution()
    {
        if (waitForResolutionChangeCoroutine != null)
        {
            // Unity was reporting the same monitor resolution multiple times, so let that coroutine finish
            return;
        }

        StopMonitorResolutionChangeCoroutine();
        tryMonitorResolutionChangeCoroutine = this.StartCoroutineController(TryToSetMonitorChangeResolutionCoroutine());
    }

    /// <summary>
    /// Makes up to 13 attempts. Each attempt calls SetResolution, waits for the nested read-back,
    /// then waits half a second; the waits alone add up to 6.5 seconds over 13 tries. Three
    /// successes in a row save the target to preferences and end the loop.
    /// </summary>
    private IEnumerator TryToSetMonitorChangeResolutionCoroutine()
    {
        const int numTries = 3 * 4 + 1;
        const int reqSuccess = 3;

        // Wait for it to actually change, and check the next frame just in case
        yield return null;
        yield return null;

        // The target is fixed once, from the current state snapped to the nearest listed height,
        // and reused for every try.
        ScreenSettings settings = currentScreenSettings;
        settings.resolution = FindNearestSupportedResolution(settings.resolution);

        int numSuccesses = 0;
        for (int i = 0; i < numTries; i++)
        {
            // The loop expects no standalone read-back to run beside it, since both write
            // currentScreenSettings.
            Log.Assert(waitForResolutionChangeCoroutine == null, LogGroups.Engine, "GraphicsSettingsManager.TryToSetMonitorChangeResolutionCoroutine: waitForResolutionChangeCoroutine isn't null");

            Log.Info(LogGroups.Engine, string.Format("Monitor resolution changed: Setting window to nearest supported resolution [{0}] try {1}/{2}", settings.resolution.DebugDesc, i + 1, numTries));
            Screen.SetResolution(settings.resolution.width, settings.resolution.height, settings.FullScreenMode);

            bool wasSuccessful = false;
            // The nested coroutine runs to completion before the loop continues, and the lambda
            // hands its result to the local flag.
            yield return WaitForResolutionChangeCoroutine(settings,
                                                            delegate (bool result)
                                                            {
                                                                wasSuccessful = result;
                                                            });

            if (wasSuccessful)
            {
                ++numSuccesses;
                // Reset so Screen Preferences prints the correct caps next time it opens
                hasLoggedGetCurrentMonitorResolution = false;

                if (numSuccesses >= reqSuccess)
                {
                    if (preferencesManager != null)
                    {
                        preferencesManager.ScreenSettings = settings;
                    }

                    yield break;
                }
            }
            else
            {
                // A failure resets the count, so the sequence success, success, failure, success,
                // success, success saves on the sixth try.
                numSuccesses = 0;
            }

            // The half-second wait also follows a success that has not yet reached three.
            yield return new WaitForSeconds(0.5f);
        }

        // Don't overwrite the preferences file with a default resolution - if it's misconfigured, we want to try this again    
        yield break;
    }

    /// <summary>
    /// Stops the loop through its controller but keeps the reference, so
    /// IsMonitorResolutionChangeCoroutineRunning asks the controller.
    /// </summary>
    private void StopMonitorResolutionChangeCoroutine()
    {
        tryMonitorResolutionChangeCoroutine?.Stop();
    }

    private bool IsMonitorResolutionChangeCoroutineRunning()
    {
        return tryMonitorResolutionChangeCoroutine != null && tryMonitorResolutionChangeCoroutine.IsRunning();
    }

    /// <summary>
    /// The parameter is a struct copy, so forcing the flag to true here does not affect the caller;
    /// full-screen list entries always carry true.
    /// </summary>
    private bool IsSupportedResolution(ResolutionSetting resolution)
    {
        resolution.fullScreen = true;
        foreach (ResolutionSetting res in supportedFullScreenResolutions)
        {
            if (res.Equals(resolution))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tries three steps in order: keep the desired size if it passes the 80% rule, else the widest
    /// windowed entry with the same aspect ratio, else the widest with the monitor's ratio. The
    /// last resort is index 0, the widest windowed entry overall.
    /// </summary>
    private ResolutionSetting FindBestWindowedResolution(ResolutionSetting resolutionDesired)
    {
        // If desired is small enough for a windowed resolution, allow it
        if (IsResolutionSmallEnoughForWindowed(resolutionDesired))
        {
            return resolutionDesired;
        }

        // If there's a supported resolution for this aspect ratio, use that
        foreach (ResolutionSetting res in supportedWindowedResolutions)
        {
            if (res.GetAspectRatio() == resolutionDesired.GetAspectRatio())
            {
                return res;
            }
        }

        // Otherwise, use supported resolution whose aspect ratio matches the monitor
        foreach (ResolutionSetting res in supportedWindowedResolutions)
        {
            if (res.GetAspectRatio() == systemResolution.GetAspectRatio())
            {
                return res;
            }
        }

        return supportedWindowedResolutions[0];
    }

    /// <summary>
    /// Matches on height only, and the first of equal distances wins. For a current height of 800
    /// with listed heights 720, 900 and 1080, the distances are 80, 100 and 280, so the 720 entry
    /// is chosen. The input's flag is copied to the result, and the list used must not be empty.
    /// </summary>
    private ResolutionSetting FindNearestSupportedResolution(ResolutionSetting resolutionCurrent)
    {
        List<ResolutionSetting> resolutions = resolutionCurrent.fullScreen ? supportedFullScreenResolutions : supportedWindowedResolutions;
        ResolutionSetting res = resolutions[0];
        int diffMin = Math.Abs(res.height - resolutionCurrent.height);
        foreach (ResolutionSetting resolutionSupported in resolutions)
        {
            int diff = Math.Abs(resolutionSupported.height - resolutionCurrent.height);
            if (diff < diffMin)
            {
                diffMin = diff;
                res = resolutionSupported;
            }
        }

        res.fullScreen = resolutionCurrent.fullScreen;
        return res;
    }

    /// <summary>
    /// On a 1920-wide monitor, 1536 passes (exactly 0.8) and 1600 does not; height is not
    /// considered.
    /// </summary>
    private bool IsResolutionSmallEnoughForWindowed(ResolutionSetting resolution)
    {
        return ((float) resolution.width / systemResolution.width) <= 0.8f;
    }

    /// <summary>
    /// Forces the flag to true on the copy so the lookup matches the full-screen keys, and returns
    /// the fallback when the size is not listed.
    /// </summary>
    private int GetRefreshRate(ResolutionSetting resolution, int refreshRateFallback)
    {
        resolution.fullScreen = true;
        int refreshRate;
        if (!refreshRates.TryGetValue(resolution, out refreshRate))
        {
            return refreshRateFallback;
        }
        return refreshRate;
    }

    /// <summary>
    /// Logs the current settings and, for each display, whether it is active, with its rendering
    /// and system sizes.
    /// </summary>
    private void DebugPrintResolution()
    {
        Log.Debug(LogGroups.Engine, "current res: [" + currentScreenSettings.DebugDesc + "]");
        int index = 0;
        foreach (Display display in Display.displays)
        {
            Log.Debug(LogGroups.Engine, string.Format("display {0}: active: {1}, rendering: [{2} x {3}], system: [{4} x {5}]",
                index, display.active, display.renderingWidth, display.renderingHeight, display.systemWidth, display.systemHeight));
            ++index;
        }
    }

    /// <summary>
    /// Minimum of 320 x 200, used to filter candidates, reported monitor sizes and preferences.
    /// </summary>
    private static bool IsValidResolution(int width, int height)
    {
        const int minSupportedWidth = 320;
        const int minSupportedHeight = 200;
        return width >= minSupportedWidth && height >= minSupportedHeight;
    }

    /// <summary>
    /// Windowed mode reads the desktop size from Screen.currentResolution, and full screen reads
    /// the selected display's system size. The reported size is kept if it is at least 320 x 200
    /// and appears in the cached mode list. Otherwise the valid mode with the longest side is used,
    /// and if none exists the reported size is returned anyway.
    /// </summary>
    private Resolution GetCurrentMonitorResolution()
    {
        int display = GetCurrentDisplay();
        // An index out of range falls back to the first display, so a stale preference cannot
        // index past Display.displays.
        if (display < 0 || display >= Display.displays.Length)
        {
            display = 0;
        }

        int width = !Screen.fullScreen ? Screen.currentResolution.width : Display.displays[display].systemWidth;
        int height = !Screen.fullScreen ? Screen.currentResolution.height : Display.displays[display].systemHeight;

        Resolution resolution = new Resolution { width = width, height = height, refreshRateRatio = Screen.currentResolution.refreshRateRatio };

        if (IsValidResolution(resolution.width, resolution.height) && HasScreenResolution(resolution.width, resolution.height))
        {
            return resolution;
        }

        // If the reported resolution isn't valid (like 2x2), find the highest resolution from Screen.resolutions
        Resolution fallbackResolution = new Resolution();
        bool foundFallbackResolution = false;
        Resolution[] resolutions = Screen.resolutions;
        foreach (Resolution possibleResolution in resolutions)
        {
            // The 0 x 0 start means any valid mode beats it, and because the comparison is strict,
            // the first mode with the longest side wins a tie.
            if (IsValidResolution(possibleResolution.width, possibleResolution.height) &&
                Math.Max(possibleResolution.width, possibleResolution.height) > Math.Max(fallbackResolution.width, fallbackResolution.height))
            {
                fallbackResolution = possibleResolution;
                foundFallbackResolution = true;
            }
        }
        if (foundFallbackResolution)
        {
            if (!hasLoggedGetCurrentMonitorResolution)
            {
                hasLoggedGetCurrentMonitorResolution = true;
                Log.Info(LogGroups.Engine,
                    string.Format("The reported monitor resolution [{0}] seems too small or isn't in Screen.resolutions, so we're going to use Screen.resolutions entry [{1}]",
                        resolution, fallbackResolution));
            }
            return fallbackResolution;
        }

        if (!hasLoggedGetCurrentMonitorResolution)
        {
            hasLoggedGetCurrentMonitorResolution = true;
            Log.Info(LogGroups.Engine,
                string.Format("The reported monitor resolution [{0}] seems too small or isn't in Screen.resolutions, but there weren't any valid Screen.resolutions, so we're keeping it",
                    resolution));
        }
        return resolution;
    }

    /// <summary>
    /// Refreshes the shared cache when half a second or more has passed, then matches on size only,
    /// ignoring refresh rate.
    /// </summary>
    private static bool HasScreenResolution(int width, int height)
    {
        // Refresh cached screen resolutions in case graphics card settings changed after app started
        if (resolutionCacheTimer.Elapsed >= TimeSpan.FromSeconds(0.5))
        {
            resolutionCache.Clear();
            resolutionCache.AddRange(Screen.resolutions);

            resolutionCacheTimer.Restart();
        }

        foreach (Resolution resolution in resolutionCache)
        {
            if (resolution.width == width && resolution.height == height)
            {
                return true;
            }
        }

        return false;
    }

    private void AddCheats()
    {
    }
}
#pragma warning restore 0649
