// Stand-in for the Unity engine's Input: the keyboard and mouse that the host works through EngineHost (SetKey, SetMousePosition); no touch.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        LeftBracket = 91,
        RightBracket = 93,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        LeftWindows = 311,
        RightWindows = 312,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
    }

    public static class Input
    {
        static readonly System.Collections.Generic.HashSet<KeyCode> s_held = new System.Collections.Generic.HashSet<KeyCode>();
        static readonly System.Collections.Generic.HashSet<KeyCode> s_down = new System.Collections.Generic.HashSet<KeyCode>();
        static readonly System.Collections.Generic.HashSet<KeyCode> s_up = new System.Collections.Generic.HashSet<KeyCode>();
        static Vector3 s_mousePosition;
        static string s_typed = "";

        public static Vector3 mousePosition => s_mousePosition;
        public static bool anyKeyDown => s_down.Count > 0;
        public static bool multiTouchEnabled { get; set; } = true;
        /// <summary>
        /// Always 0, and GetTouch throws for every index, so no touches ever arrive and
        /// multiTouchEnabled is only stored; Unity reports the device's current touches.
        /// </summary>
        public static int touchCount => 0;

        public static Touch GetTouch(int index) => throw new UnityException("Index out of bounds.");
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => s_up.Contains(KeyCode.Mouse0 + button);

        /// <summary>The keys pressed this frame (not the mouse's buttons).</summary>
        internal static KeyCode[] KeysDown() => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(s_down, k => k < KeyCode.Mouse0 || k > KeyCode.Mouse2));

        internal static EventModifiers Modifiers() =>
            (GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift) ? EventModifiers.Shift : 0)
            | (GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl) ? EventModifiers.Control : 0)
            | (GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt) ? EventModifiers.Alt : 0);

        /// <summary>The host presses or lets go of a key or mouse button; it counts as down (or up) for the next frame.</summary>
        internal static void SetKey(KeyCode key, bool down)
        {
            if (down && s_held.Add(key))
                s_down.Add(key);
            else if (!down && s_held.Remove(key))
                s_up.Add(key);
        }

        internal static void SetMousePosition(Vector2 position) => s_mousePosition = position;

        /// <summary>The host types text on the keyboard; its characters come as the GUI's key events of the next frame.</summary>
        internal static void Type(string text) => s_typed += text;

        internal static string typed => s_typed;

        /// <summary>The frame is over: presses and releases are no longer new.</summary>
        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
            s_typed = "";
        }

        internal static void ResetDevices()
        {
            s_held.Clear();
            EndFrame();
            s_mousePosition = Vector3.zero;
        }
    }

    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        /// <summary>
        /// An empty body: the cursor image never changes and visible is only stored, unlike Unity,
        /// which applies both to the system cursor.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
}
