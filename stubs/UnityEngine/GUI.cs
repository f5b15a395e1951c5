// Stand-in for the Unity engine's immediate-mode GUI: OnGUI is sent for each key pressed and each character typed (World), and the text area that has the focus takes the typed characters; nothing is drawn, so these calls lay out nothing and report no clicks.
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8
    }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event();

        public EventType type { get; set; } = EventType.Layout;
        public KeyCode keyCode { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 mousePosition { get; set; }
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        internal char character { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; }
        public static implicit operator GUIStyle(string str) => new GUIStyle();

        public int fontSize { get; set; }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool enabled { get; set; } = true;

        static string s_nextControlName;
        static string s_focusedControl;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => clientRect;
        public static void SetNextControlName(string name) => s_nextControlName = name;
        public static void FocusControl(string name) => s_focusedControl = name;

        /// <summary>Whether the next control is the one with the focus (the name set for it goes with it).</summary>
        internal static bool NextControlHasFocus()
        {
            bool focused = s_nextControlName != null && s_nextControlName == s_focusedControl;
            s_nextControlName = null;
            return focused;
        }
    }

    public static class GUILayout
    {
        /// <summary>The window's function runs for the event, as the engine runs it.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            func(id);
            return screenRect;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.NextControlHasFocus();
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.NextControlHasFocus();
            return false;
        }

        /// <summary>The text, with the character typed (or the last one taken off by Backspace) when the area has the focus.</summary>
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Event e = Event.current;
            if (!GUI.NextControlHasFocus() || e.type != EventType.KeyDown)
                return text;
            if (e.character != '\0')
                return text + e.character;
            return e.keyCode == KeyCode.Backspace && !string.IsNullOrEmpty(text) ? text.Substring(0, text.Length - 1) : text;
        }

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption();
    }

    public static class GUIUtility
    {
        static string s_clipboard = "";

        public static string systemCopyBuffer
        {
            get => s_clipboard;
            set => s_clipboard = value ?? "";
        }
    }
}
