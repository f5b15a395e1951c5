using System.IO;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class FeedbackEntryUI : UIScreen
{
    private SaveManager _saveManager;
    private string _feedbackBody;
    [SerializeField] private GUIStyle _windowGuiStyle;

    private const int BUFFER_PIXELS = 80;
    private const int FONT_SIZE = 20;
    private const string TEXT_ENTRY_CONTROL_NAME = "text_entry_control"; // Any string can be used, used by GUI calls to filter events to a specific named control

    public static string ScreenshotPathFilePathRaw => Path.Combine(AppManager.PlatformServices.SaveDir.GetRootDirectory(), "capture.png");
    public static string ScreenshotPathFilePathCompressed => Path.Combine(AppManager.PlatformServices.SaveDir.GetRootDirectory(), "capture.jpg");

    private bool _allowSubmit;

    public override ScreenName GetScreenName()
    {
        return ScreenName.FeedbackEntry;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.NONE;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority()
    {
        return ScreenManager.ScreenPriority.Top;
    }

    public override void SetScreenActive( bool active )
    {
        // Submission is only sent while the screen is active; closing still happens otherwise.
        _allowSubmit = active;
        base.SetScreenActive( active );
    }

    private void OnGUI()
    {
        // IMGUI calls OnGUI several times per frame, once per event.
        if (Event.current.isKey)
        {
            // Focus the text entry control once any key is pressed - allows user to begin typing without manually selecting the text field
            GUI.FocusControl(TEXT_ENTRY_CONTROL_NAME);
        }

        // This layout is created here including a padding buffer (using FlexibleSPace doesn't seem to be able to center the Window properly)
        var windowRect = new Rect(
            BUFFER_PIXELS,
            BUFFER_PIXELS,
            Screen.width - (BUFFER_PIXELS * 2),
            Screen.height - (BUFFER_PIXELS * 2)
        );

        // Window id 0 must stay unique among IMGUI windows shown at the same time.
        windowRect = GUILayout.Window(0, windowRect, WindowFunction, "Game Feedback", _windowGuiStyle);
    }

    private void WindowFunction(int windowID)
    {
        // Label configuration - easier for future maintenance to create a temporary GUIStyle - using the SetFontSize is problematic here since we don't know what font the label is using and can't create a new one
        var labelStyle = new GUIStyle("label")
        {
            fontSize = FONT_SIZE
        };

        // Instructions Label
        GUILayout.Label("Submitting feedback will capture your log file, save game, and a screenshot.", labelStyle);

        GUILayout.Space(30);

        GUILayout.Label("Enter your comments below:", labelStyle);

        // This is for focusing text control easier above
        GUI.SetNextControlName(TEXT_ENTRY_CONTROL_NAME);

        var textAreaStyle = new GUIStyle("textarea")
        {
            fontSize = FONT_SIZE
        };

        // Height leaves room for the padding on both sides plus the labels and buttons, e.g. 1080
        // high gives 1080 - 320 - 25 = 735.
        _feedbackBody = GUILayout.TextArea(_feedbackBody, textAreaStyle, GUILayout.MinHeight(Screen.height - (BUFFER_PIXELS*4)-25));
        GUILayout.Space(40);
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        var buttonStyle = new GUIStyle("button")
        {
            fontSize = FONT_SIZE
        };

        // The Ctrl+Enter check reads the current event, so it also fires while the text area has
        // focus.
        if (GUILayout.Button("Submit\n(Ctrl+Enter)", buttonStyle, GUILayout.MaxWidth(200), GUILayout.MinHeight(50)) || (Event.current.modifiers & EventModifiers.Control) == EventModifiers.Control && Event.current.keyCode == KeyCode.Return)
        {
            if(_allowSubmit)
            {
                Log.Info(LogGroups.Network, "Submitted feedback: " + _feedbackBody);
                // Convert before sending so the JPG path points at this capture; if no PNG exists,
                // an older JPG or none may be sent.
                ConvertCapturedPngToJpg();
                _saveManager.SendFeedback(_feedbackBody, ScreenshotPathFilePathCompressed);
            }

            Close();
            // The body is cleared only after submit, so cancelling keeps the typed text.
            _feedbackBody = string.Empty;
        }

        // Escape is checked on any event with that key code.
        if (GUILayout.Button("Cancel\n(Escape)", buttonStyle, GUILayout.MaxWidth(200), GUILayout.MinHeight(50)) || Event.current.keyCode == KeyCode.Escape)
        {
            Close();
        }

        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        DepInjector.MapProvider<SaveManager>(newProvider, ref _saveManager);
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);
        DepInjector.UnmapProvider<SaveManager>(removeProvider, ref _saveManager);
    }

    /// <summary>
    /// Reads the captured PNG, shrinks it to at most 1920 wide, and writes a JPG beside it.
    /// </summary>
    public static void ConvertCapturedPngToJpg()
    {
        // Get the raw screenshot
        if (!File.Exists(ScreenshotPathFilePathRaw))
        {
            // Nothing is written when no capture exists.
            return;
        }

        var raw = File.ReadAllBytes(ScreenshotPathFilePathRaw);
        // LoadImage replaces the size, so the initial dimensions are only a placeholder.
        var tex2d = new Texture2D(Screen.width, Screen.height);
        tex2d.LoadImage(raw);

        if (tex2d.width > 1920)
        {
            // Height follows the aspect ratio, e.g. 3840x2160 gives 1920 / 1.777 ≈ 1080.
            float aspectRatio = ((float)tex2d.width / tex2d.height);

            // Reminder that quality is awful below 480x270
            TextureScale.Bilinear(tex2d, 1920, (int)(1920/aspectRatio));
        }

        // EncodeToJPG without arguments uses quality 75.
        var compressed = tex2d.EncodeToJPG();

        // Seems to be good enough at 75 - a bit of visible artifacting but not awful, preferring size for our purposes.
        // Compared to a standard 1920x1080 PNG screenshot this is 3.5MB vs 640KB
        File.WriteAllBytes(ScreenshotPathFilePathCompressed, compressed);
    }
}
