using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LansaLix;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Start
{
    /// <summary>
    /// The player's hands and eyes: lines of text, read a line at a time on a thread of their own
    /// so that the frames go on, each taken between frames once the line before it has had its
    /// effect, and turned into the input that the engine takes from the devices:
    /// key NAME, hold NAME N (a key, or the mouse on a part), pad BUTTON, click PATH, type TEXT, wait N, look.
    /// </summary>
    public class TypedInput
    {
        static readonly Vector2 ScreenMiddle = new Vector2(960f, 540f);

        readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
        readonly TextWriter _output;
        volatile bool _ended;
        IEnumerator _current;

        /// <summary>Reads <paramref name="reader"/> to its end on a background thread; <paramref name="output"/> gets what look prints.</summary>
        public TypedInput(TextReader reader, TextWriter output)
        {
            _output = output;
            new Thread(() =>
            {
                for (string line; (line = reader.ReadLine()) != null;)
                    _lines.Enqueue(line);
                _ended = true;
            }) { IsBackground = true, Name = "TypedInput" }.Start();
        }

        /// <summary>Every line has been read and has had its effect.</summary>
        public bool Done => _ended && _current == null && _lines.IsEmpty;

        /// <summary>Between frames: the line under way sets the input of the coming frame, or the next lines are taken.</summary>
        public void BeforeFrame()
        {
            while (true)
            {
                if (_current != null && _current.MoveNext())
                    return;
                _current = null;
                if (!_lines.TryDequeue(out string line))
                    return;
                _current = Run(line.Trim());
            }
        }

        /// <summary>A line's input, a frame at a time (each yield lets a frame run).</summary>
        IEnumerator Run(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "key" when Keys(rest) is KeyCode[] keys:
                    return Press(down => Array.ForEach(keys, key => EngineHost.SetKey(key, down)));
                case "hold" when rest.LastIndexOf(' ') is int at && at > 0 && int.TryParse(rest.Substring(at + 1), out int count) && count > 0:
                    if (Keys(rest.Substring(0, at)) is KeyCode[] held)
                        return Press(down => Array.ForEach(held, key => EngineHost.SetKey(key, down)), count);
                    if (Find(rest.Substring(0, at)) is GameObject button)
                        return ClickSteps(button.transform, count);
                    _output.WriteLine($"[input] no part at {rest.Substring(0, at)}");
                    return null;
                case "pad" when typeof(XInputDotNetPure.GamePadButtons).GetField(rest) != null || typeof(XInputDotNetPure.GamePadDPad).GetField(rest) != null:
                    return Press(down => EngineHost.SetGamepadButton(0, rest, down));
                case "wait" when int.TryParse(rest, out int frames) && frames >= 0:
                    return Enumerable.Repeat<object>(null, frames).GetEnumerator();
                case "click" when rest.Length > 0:
                    if (Find(rest) is GameObject part)
                        return ClickSteps(part.transform);
                    _output.WriteLine($"[input] no part at {rest}");
                    return null;
                case "type" when rest.Length > 0:
                    // The characters come with the coming frame's events.
                    Type(line.Substring(space + 1));
                    return Enumerable.Repeat<object>(null, 1).GetEnumerator();
                case "look" when rest.Length == 0:
                    Look();
                    return null;
            }
            _output.WriteLine(line.Length == 0 ? "[input] an empty line: nothing done" : $"[input] not a line that the start takes: {line}");
            return null;
        }

        /// <summary>The keys of a key line: one name, or names joined by + pressed together (LeftControl+Return); null if one isn't a key.</summary>
        static KeyCode[] Keys(string names)
        {
            var keys = new List<KeyCode>();
            foreach (string name in names.Split('+'))
            {
                if (!Enum.TryParse(name.Trim(), true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
                    return null;
                keys.Add(key);
            }
            return keys.ToArray();
        }

        /// <summary>A key or button pressed for a frame (or as many as given) and let go for the next.</summary>
        static IEnumerator Press(Action<bool> set, int frames = 1)
        {
            set(true);
            for (int i = 0; i < frames; i++)
                yield return null;
            set(false);
            yield return null;
        }

        /// <summary>
        /// A mouse click on a part of a screen: the part gets a drawn, hit-tested rect at the middle
        /// of the screen (the scene's art), and the mouse goes there and clicks; the event system's
        /// raycast finds it and hands the click to the game's UI.
        /// </summary>
        public static void Click(Component part)
        {
            for (IEnumerator steps = ClickSteps(part); steps.MoveNext();)
                Boot.Frame();
        }

        static IEnumerator ClickSteps(Component part, int frames = 1)
        {
            var rect = part.GetComponent<RectTransform>() ?? part.gameObject.AddComponent<RectTransform>();
            if (part.GetComponent<UnityEngine.UI.Graphic>() == null)
                part.gameObject.AddComponent<UnityEngine.UI.Image>();
            EngineHost.SetMousePosition(ScreenMiddle);
            // A frame over the part, then the press (held for as many frames as given) and the
            // release; the part stays under the mouse though the game moves and sizes it (a hand's
            // card rises as the mouse comes over it), and art with no width or height is drawn at a plain size.
            IEnumerator press = Press(down => EngineHost.SetKey(KeyCode.Mouse0, down), frames);
            for (bool over = true; over || press.MoveNext(); over = false)
            {
                if (rect.rect.width <= 0f || rect.rect.height <= 0f)
                    rect.sizeDelta = new Vector2(100f, 100f);
                rect.position = ScreenMiddle;
                yield return null;
            }
            // Off again, so that the next click's part is the only one under the mouse.
            rect.position = new Vector3(-1000f, -1000f, 0f);
        }

        /// <summary>The text goes into the input field that has the focus, as typed keys would; with none, it is typed on the keyboard (the GUI's text area with the focus takes it).</summary>
        void Type(string text)
        {
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            TMPro.TMP_InputField field = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_InputField>().FirstOrDefault(f => f.isFocused);
            if (field != null)
                field.text += text;
            else if (selected != null && selected.GetComponent<UnityEngine.UI.InputField>() is { } plain)
                plain.text += text;
            else
                EngineHost.TypeText(text);
        }

        /// <summary>The open screens, top first, as the screen manager keeps them; the loading screen and the HUD while they show.</summary>
        static List<IScreen> OpenScreens()
        {
            var sorted = (IList)Boot.GetField(Boot.Get<ScreenManager>(), "activeScreensSorted");
            return sorted.Cast<object>().Where(data => data != null).Select(data => (IScreen)Boot.GetField(data, "screen"))
                .Where(screen => screen is Component c && c != null && (!(screen is LansaLix.Loading.LoadingScreen) || LansaLix.Loading.LoadingScreen.IsDisplaying())
                    && (!(screen is Hud) || Boot.Get<ScreenManager>().GetHudState() == Hud.State.Normal)).ToList();
        }

        /// <summary>
        /// The open screens top first, the selected part, and each active, interactable part that
        /// can be clicked on the screens that take input (down to the first that blocks those beneath it),
        /// and the text that each of those screens shows beside its parts.
        /// </summary>
        void Look()
        {
            List<IScreen> screens = OpenScreens();
            _output.WriteLine("[look] screens: " + (screens.Count == 0 ? "none" : string.Join(", ", screens.Select(s => s.GetScreenName()))));
            Component selected = InputManager.Inst?.GetSelectedGameUIComponent()?.component;
            _output.WriteLine("[look] selected: " + (selected != null ? PathOf(selected.transform) : "none"));
            foreach (IScreen screen in screens)
            {
                var seen = new HashSet<GameObject>();
                // A part is clicked through the event system, or through the game's input, which
                // hands a click to the game's UI part under the mouse (a floor's spawn point).
                foreach (Behaviour part in Roots(screen).SelectMany(root => root.GetComponentsInChildren<Behaviour>().Where(c => c is IPointerClickHandler || c is IGameUIComponent)))
                {
                    if (!part.isActiveAndEnabled || part is UnityEngine.UI.Selectable { } selectable && !selectable.IsInteractable() || !seen.Add(part.gameObject))
                        continue;
                    string text = string.Join(" ", part.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.enabled).Select(t => t.text).Where(t => !string.IsNullOrWhiteSpace(t)));
                    _output.WriteLine($"[look]   {PathOf(part.transform)}" + (text.Length > 0 ? $" \"{text}\"" : string.Empty));
                }
                // The text that the screen shows beside those parts (a story's line); a canvas turned
                // off draws none of its own (a card that the hand has hidden).
                foreach (TMPro.TMP_Text shown in Roots(screen).SelectMany(root => root.GetComponentsInChildren<TMPro.TMP_Text>()))
                {
                    if (shown.isActiveAndEnabled && shown.GetComponentsInParent<Canvas>().All(canvas => canvas.enabled) && !string.IsNullOrWhiteSpace(shown.text) && !seen.Any(part => shown.transform.IsChildOf(part.transform)))
                        _output.WriteLine($"[look]   text {PathOf(shown.transform)} \"{shown.text}\"");
                }
                if (screen.DoesBlockInteractions())
                    break;
            }
        }

        /// <summary>Names from the scene's root down.</summary>
        static string PathOf(Transform t)
        {
            var names = new List<string>();
            for (; t != null; t = t.parent)
                names.Insert(0, NameOf(t));
            return string.Join("/", names);
        }

        /// <summary>The object's name; a name that siblings share takes its place among them, as name[i].</summary>
        static string NameOf(Transform t)
        {
            string name = t.gameObject.name;
            // Roots of a scene that share a name (the train's floors) take their place among its roots.
            var same = (t.parent == null ? t.gameObject.scene.GetRootGameObjects().Select(root => root.transform) : Children(t.parent)).Where(c => c.gameObject.name == name).ToList();
            return same.Count > 1 ? $"{name}[{same.IndexOf(t)}]" : name;
        }

        /// <summary>The active part at a path that look printed, on one of the open screens.</summary>
        static GameObject Find(string path)
        {
            string[] names = path.Split('/');
            foreach (Transform root in OpenScreens().SelectMany(Roots))
            {
                Transform t = root;
                if (NameOf(t).Trim() != names[0])
                    continue;
                for (int i = 1; i < names.Length && t != null; i++)
                    t = Children(t).FirstOrDefault(c => NameOf(c).Trim() == names[i]);
                if (t != null && t.gameObject.activeInHierarchy)
                    return t.gameObject;
            }
            return null;
        }

        /// <summary>The root objects of the screen's scene, the screen's own first (the game screen's scene holds the hand and the train beside it).</summary>
        static IEnumerable<Transform> Roots(IScreen screen)
        {
            Transform own = ((Component)screen).transform.root;
            return new[] { own }.Concat(own.gameObject.scene.GetRootGameObjects().Select(root => root.transform).Where(root => root != own));
        }

        static IEnumerable<Transform> Children(Transform parent)
        {
            for (int i = 0; i < parent.childCount; i++)
                yield return parent.GetChild(i);
        }
    }
}
