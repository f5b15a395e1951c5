// Stand-in for the Unity engine's GameObject: a named, activatable holder of components with a Transform.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        bool m_activeSelf = true;
        Transform m_transform;
        Scene m_scene;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_scene = SceneManager.GetActiveScene();
            bool rect = components != null && components.Any(t => t == typeof(RectTransform));
            m_transform = rect ? new RectTransform() : new Transform();
            AttachComponent(m_transform);
            if (components != null)
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t))
                        AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Any string is accepted and CompareTag just compares strings; Unity throws when a tag not
        /// defined in the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept, unlike Unity, which rejects a layer outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        public Scene scene => m_transform.parent == null ? m_scene : m_transform.root.gameObject.scene;

        internal void SetScene(Scene scene) => m_scene = scene;

        /// <summary>A holder of prefab assets (EngineHost.HoldPrefabs).</summary>
        internal bool m_holdsPrefabs;

        /// <summary>Whether lookups count the object as active: as activeInHierarchy, except that within a prefab asset the holder outside the scenes doesn't count.</summary>
        internal bool activeForLookups => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.m_holdsPrefabs || m_transform.parent.gameObject.activeForLookups);

        internal void SetActiveRaw(bool value) => m_activeSelf = value;

        internal void AttachComponent(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        internal void ReplaceTransform(Transform t)
        {
            Transform old = m_transform;
            int index = m_components.IndexOf(old);
            t.m_gameObject = this;
            t.CopyFrom(old);
            m_components[index] = t;
            m_transform = t;
            old.m_destroyed = true;
            World.Untrack(old);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            // A destroyed object just returns here, where Unity throws MissingReferenceException
            // for a destroyed GameObject.
            if (m_activeSelf == value || m_destroyed)
                return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now)
                World.HierarchyActiveChanged(this, now);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Only RequireComponent is honoured: DisallowMultipleComponent is not checked, and asking
        /// for Transform attaches a second one, where Unity refuses both with an error and returns
        /// null.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (t == null || GetComponent(t) != null)
                        continue;
                    if (t == typeof(RectTransform))
                        ReplaceTransform(new RectTransform());
                    else if (!t.IsAbstract && !t.IsInterface)
                        AddComponent(t);
                }
            if (componentType == typeof(RectTransform))
            {
                if (!(m_transform is RectTransform))
                    ReplaceTransform(new RectTransform());
                return m_transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c);
            World.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c))
                    return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public Component[] GetComponents(Type type) => m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        /// <summary>The object it is called on is searched whether or not it is active (once: the walk starts with it); its children as includeInactive says.</summary>
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (GameObject go in new[] { this }.Concat(Walk(includeInactive).Skip(1)))
            {
                Component c = go.GetComponent(type);
                if (c != null)
                    return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(go => go.GetComponents<T>()).ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeForLookups)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null)
                        return c;
                }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeForLookups)
                    list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>This object and its descendants, depth first; inactive branches only when asked for.</summary>
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeForLookups)
                yield break;
            yield return this;
            foreach (Transform child in m_transform.m_children.ToArray())
                foreach (GameObject go in child.gameObject.Walk(includeInactive))
                    yield return go;
        }

        // ---- statics ----

        public static GameObject Find(string name)
        {
            if (name == null)
                return null;
            string[] path = name.Trim('/').Split('/');
            foreach (GameObject go in World.LiveGameObjects())
            {
                if (!go.activeInHierarchy || go.name != path[path.Length - 1])
                    continue;
                Transform t = go.transform;
                bool match = true;
                for (int i = path.Length - 2; i >= 0 && match; i--)
                {
                    t = t.parent;
                    match = t != null && t.name == path[i];
                }
                if (match && (!name.StartsWith("/") || t.parent == null))
                    return go;
            }
            return null;
        }

    }
}
