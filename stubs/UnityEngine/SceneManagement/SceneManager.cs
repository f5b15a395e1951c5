// Stand-in for the Unity engine's scene management: named scenes that hold root objects; no scene files are read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public string name => SceneManager.Info(this)?.name;
        public bool isLoaded => SceneManager.Info(this)?.loaded ?? false;
        public bool IsValid() => SceneManager.Info(this) != null;

        public GameObject[] GetRootGameObjects()
        {
            Scene self = this;
            return World.LiveGameObjects().Where(g => g.transform.parent == null && g.scene == self).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo
        {
            public string name;
            public bool loaded;
        }

        static readonly Dictionary<int, SceneInfo> s_scenes = new Dictionary<int, SceneInfo>();
        static readonly List<int> s_order = new List<int>();
        static readonly List<Action> s_pending = new List<Action>();
        static int s_nextHandle;
        static Scene s_active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static Scene DontDestroyOnLoadScene { get; private set; }

        internal static SceneInfo Info(Scene scene) => s_scenes.TryGetValue(scene.m_Handle, out SceneInfo i) ? i : null;

        static Scene Create(string name, bool loaded)
        {
            var scene = new Scene(++s_nextHandle);
            s_scenes[scene.m_Handle] = new SceneInfo { name = name, loaded = loaded };
            s_order.Add(scene.m_Handle);
            return scene;
        }

        /// <summary>A fresh set: one loaded, active scene, plus the scene that DontDestroyOnLoad moves objects to.</summary>
        internal static void ResetScenes()
        {
            s_scenes.Clear();
            s_order.Clear();
            s_pending.Clear();
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
            s_active = Create("Main", true);
            DontDestroyOnLoadScene = new Scene(-1);
            s_scenes[-1] = new SceneInfo { name = "DontDestroyOnLoad", loaded = true };
        }

        /// <summary>Runs the loads and unloads asked for since the last frame (the engine finishes them on the next frame).</summary>
        internal static void ProcessPending()
        {
            while (s_pending.Count > 0)
            {
                Action[] ops = s_pending.ToArray();
                s_pending.Clear();
                foreach (Action op in ops)
                    op();
            }
        }

        public static int sceneCount => s_order.Count;

        public static Scene GetSceneAt(int index) => new Scene(s_order[index]);

        public static Scene GetActiveScene() => s_active;

        public static bool SetActiveScene(Scene scene)
        {
            SceneInfo info = Info(scene);
            if (info == null || !info.loaded || scene == DontDestroyOnLoadScene)
                return false;
            Scene previous = s_active;
            s_active = scene;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (int h in s_order)
                if (s_scenes[h].name == name)
                    return new Scene(h);
            return default;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            // Any name is accepted, and its scene is created at once. Unity logs an error for a
            // scene that is not in the build and loads nothing.
            Scene scene = Create(sceneName, false);
            s_pending.Add(() =>
            {
                if (Info(scene) == null)
                    return;
                if (mode == LoadSceneMode.Single)
                    foreach (int h in s_order.ToArray())
                        if (h != scene.m_Handle)
                            Unload(new Scene(h));
                Info(scene).loaded = true;
                if (mode == LoadSceneMode.Single)
                    SetActiveScene(scene);
                sceneLoaded?.Invoke(scene, mode);
                op.Complete();
            });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // This stub lets the only loaded scene be unloaded. Unity refuses to unload the last
            // loaded scene.
            if (!scene.IsValid() || scene == DontDestroyOnLoadScene)
                return null;
            var op = new AsyncOperation();
            s_pending.Add(() =>
            {
                Unload(scene);
                op.Complete();
            });
            return op;
        }

        static void Unload(Scene scene)
        {
            if (Info(scene) == null)
                return;
            foreach (GameObject root in scene.GetRootGameObjects())
                Object.DestroyImmediate(root);
            s_order.Remove(scene.m_Handle);
            if (s_active == scene && s_order.Count > 0)
                s_active = new Scene(s_order[0]);
            Info(scene).loaded = false;
            sceneUnloaded?.Invoke(scene);
            s_scenes.Remove(scene.m_Handle);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // This stub silently ignores an object that is not a root and an unknown scene. Unity
            // throws an ArgumentException in these cases.
            if (go.transform.parent == null && Info(scene) != null)
                go.SetScene(scene);
        }
    }
}
