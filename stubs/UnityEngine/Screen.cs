// Stand-in for the Unity engine's Screen, display modes and quality settings: a fixed-size virtual display.
using System;

namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public struct RefreshRate : IEquatable<RefreshRate>
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;

        public bool Equals(RefreshRate other) => (ulong)numerator * other.denominator == (ulong)other.numerator * denominator;
        public override bool Equals(object obj) => obj is RefreshRate r && Equals(r);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio + "Hz";
    }

    public static class Screen
    {
        static int s_width = 1920;
        static int s_height = 1080;

        internal static void ResetDisplay()
        {
            s_width = 1920;
            s_height = 1080;
            fullScreenMode = FullScreenMode.FullScreenWindow;
            QualitySettings.Reset();
            Application.targetFrameRate = -1;
        }

        public static int width => s_width;
        public static int height => s_height;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        static Resolution Make(int w, int h) => new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        /// <summary>The monitor's own size, which the game's window or display mode doesn't change.</summary>
        internal static readonly Resolution Monitor = Make(1920, 1080);

        /// <summary>The desktop's resolution, or the display mode that an exclusive full screen sets.</summary>
        public static Resolution currentResolution => fullScreenMode == FullScreenMode.ExclusiveFullScreen ? Make(s_width, s_height) : Monitor;

        /// <summary>
        /// Always the same two 60 Hz modes, 1280 x 720 and 1920 x 1080, in this stub, whereas Unity
        /// lists the modes the monitor supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { Make(1280, 720), Make(1920, 1080) };

        /// <summary>
        /// Width, height and mode change at once here, unlike Unity, where the switch takes effect
        /// when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            s_width = width;
            s_height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;

        internal static void Reset() => vSyncCount = 1;
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is rendered, so the capture is a blank image of the screen's size.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);

        /// <summary>
        /// The file is written before this returns, unlike Unity, where the screenshot is captured
        /// and saved asynchronously.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            string dir = System.IO.Path.GetDirectoryName(filename);
            if (!string.IsNullOrEmpty(dir))
                System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllBytes(filename, CaptureScreenshotAsTexture().EncodeRaw());
        }
    }
}

namespace UnityEngine
{
    public sealed class Display
    {
        public static Display[] displays { get; } = { new Display() };
        public bool active { get; private set; } = true;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
        public int systemWidth => Screen.Monitor.width;
        public int systemHeight => Screen.Monitor.height;
    }
}
