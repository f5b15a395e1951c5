// Stand-in for the Unity engine: the engine's own control surface (not a Unity API); the start and the tests step the world with it.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class EngineHost
    {
        static readonly Dictionary<string, object> s_assets = new Dictionary<string, object>();

        public static bool QuitRequested { get; internal set; }

        /// <summary>The code the game gave Application.Quit.</summary>
        public static int ExitCode { get; internal set; }

        /// <summary>A fresh world: no live objects, time 0, PlayerPrefs cleared, paths under dataPath, Random seeded, no assets.</summary>
        public static void Reset(string dataPath = null, int seed = 0)
        {
            World.Clear();
            MainThreadContext.Install();
            Time.ResetClock();
            QuitRequested = false;
            ExitCode = 0;
            if (string.IsNullOrEmpty(dataPath))
                dataPath = Path.Combine(Path.GetTempPath(), "engine-standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataPath);
            Application.SetRoot(dataPath);
            Application.ResetEvents();
            PlayerPrefs.ResetAll();
            Random.InitState(seed);
            Screen.ResetDisplay();
            Input.ResetDevices();
            XInputDotNetPure.GamePad.DisconnectAll();
            s_assets.Clear();
            SceneManagement.SceneManager.ResetScenes();
        }

        /// <summary>One frame: Start, Update, coroutines, LateUpdate, end-of-frame coroutines, then the destroy queue.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            World.RunFrame();
            Input.EndFrame();
        }

        public static int RunFrames(int count)
        {
            int run = 0;
            for (; run < count && !QuitRequested; run++)
                RunFrame();
            return run;
        }

        public static bool RunUntil(Func<bool> done, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done())
                    return true;
                RunFrame();
            }
            return done();
        }

        /// <summary>Presses (down) or lets go of a key or mouse button, as a player would before the next frame.</summary>
        public static void SetKey(KeyCode key, bool down) => Input.SetKey(key, down);

        public static void SetMousePosition(Vector2 position) => Input.SetMousePosition(position);

        /// <summary>Text typed on the keyboard, for the next frame.</summary>
        public static void TypeText(string text) => Input.Type(text);

        /// <summary>Connects pad 0-3 if need be and presses (down) or lets go of one of its buttons (A, B, X, Y, Start, Back, LeftShoulder, RightShoulder, or the pad's Up, Down, Left, Right).</summary>
        public static void SetGamepadButton(int pad, string button, bool down) => XInputDotNetPure.GamePad.SetButton((XInputDotNetPure.PlayerIndex)pad, button, down);

        /// <summary>
        /// Makes the object a holder of prefab assets, which the engine keeps outside the scenes:
        /// it stays inactive, so that they never wake, and a lookup within a prefab
        /// (GetComponentInChildren, GetComponentInParent …) counts the prefab's objects as active
        /// as their own active states say, as the engine's lookups do on a prefab asset.
        /// </summary>
        public static void HoldPrefabs(GameObject holder)
        {
            holder.SetActive(false);
            holder.m_holdsPrefabs = true;
        }

        public static void RegisterAsset(string key, object asset)
        {
            s_assets[key] = asset;
        }

        public static bool TryGetAsset(string key, out object asset)
        {
            if (key != null && s_assets.TryGetValue(key, out asset))
                return true;
            asset = null;
            return false;
        }

        internal static IEnumerable<object> AllAssets => s_assets.Values;
    }
}
