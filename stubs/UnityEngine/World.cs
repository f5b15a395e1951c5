// Stand-in for the Unity engine's player loop: live objects, lifecycle messages, coroutines and the destroy queue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class World
    {
        enum Phase { Immediate, Frame, EndOfFrame }

        static List<Object> s_objects = new List<Object>();
        static List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static List<Coroutine> s_coroutines = new List<Coroutine>();
        static List<Animator> s_animators = new List<Animator>();
        static readonly List<Object> s_destroyQueue = new List<Object>();
        static readonly List<(Object obj, float at)> s_delayedDestroy = new List<(Object, float)>();
        static readonly HashSet<MonoBehaviour> s_awoken = new HashSet<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> s_started = new HashSet<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal static int s_suppressLifecycle;
        static float s_fixedAccumulator;

        internal static void Clear()
        {
            foreach (Object o in s_objects)
                o.m_destroyed = true;
            foreach (Coroutine c in s_coroutines)
                c.m_done = true;
            s_objects = new List<Object>();
            s_behaviours = new List<MonoBehaviour>();
            s_coroutines = new List<Coroutine>();
            s_animators = new List<Animator>();
            s_destroyQueue.Clear();
            s_delayedDestroy.Clear();
            s_awoken.Clear();
            s_started.Clear();
            s_suppressLifecycle = 0;
            s_fixedAccumulator = 0f;
        }

        internal static void Track(Object o) => s_objects.Add(o);

        internal static void Untrack(Object o) => s_objects.Remove(o);

        internal static IEnumerable<GameObject> LiveGameObjects() => s_objects.OfType<GameObject>().Where(g => !g.m_destroyed).ToArray();

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (Object o in s_objects.ToArray())
            {
                if (o.m_destroyed || !type.IsInstanceOfType(o))
                    continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go != null && !includeInactive && !go.activeInHierarchy)
                    continue;
                yield return o;
            }
        }

        // ---- messages ----

        static MethodInfo FindMessage(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out MethodInfo found))
                return found;
            MethodInfo m = null;
            for (Type t = type; t != null && t.Assembly != typeof(World).Assembly; t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                    break;
            }
            if (m == null)
                for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                    if (t.Assembly == typeof(World).Assembly)
                    {
                        m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null)
                            break;
                    }
            s_messages[(type, name)] = m;
            return m;
        }

        internal static object Send(Object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null)
                return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
            return null;
        }

        /// <summary>Sends a message to the active, enabled behaviours on the given objects.</summary>
        internal static void SendTo(IEnumerable<GameObject> objects, string message)
        {
            if (s_suppressLifecycle > 0)
                return;
            foreach (GameObject go in objects.ToArray())
                foreach (MonoBehaviour b in go.m_components.OfType<MonoBehaviour>().ToArray())
                    if (!b.m_destroyed && b.isActiveAndEnabled)
                        Send(b, message);
        }

        internal static void SendToAll(string message)
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray())
                if (!b.m_destroyed && b.isActiveAndEnabled)
                    Send(b, message);
        }

        internal static void SendToAll(string message, object arg)
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray())
            {
                if (b.m_destroyed || !b.isActiveAndEnabled)
                    continue;
                MethodInfo m = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { arg.GetType() }, null);
                try { m?.Invoke(b, new[] { arg }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, b); }
            }
        }

        /// <summary>An animation event: the method of that name on each of the object's behaviours that has it.</summary>
        internal static void SendAnimationEvent(GameObject go, string function)
        {
            // Only parameterless methods are found and called as animation event receivers here.
            // Unity also calls an event function that takes one float, int, string, Object or
            // AnimationEvent argument, and passes it the event's value.
            MonoBehaviour[] receivers = go.m_components.OfType<MonoBehaviour>().Where(b => !b.m_destroyed && FindMessage(b.GetType(), function) != null).ToArray();
            if (receivers.Length == 0)
                Debug.LogError($"'{go.name}' AnimationEvent '{function}' has no receiver! Are you missing a component?");
            foreach (MonoBehaviour b in receivers)
                Send(b, function);
        }

        // ---- lifecycle ----

        internal static void ComponentAdded(Component c)
        {
            if (c is Animator animator)
                s_animators.Add(animator);
            if (!(c is MonoBehaviour b))
                return;
            s_behaviours.Add(b);
            if (s_suppressLifecycle == 0 && b.gameObject.activeInHierarchy)
                Activate(b);
        }

        static void Activate(MonoBehaviour b)
        {
            if (s_awoken.Add(b))
            {
                Send(b, "Awake");
                if (b.m_destroyed || !b.gameObject.activeInHierarchy)
                    return;
            }
            if (b.enabled)
                Send(b, "OnEnable");
        }

        internal static void HierarchyActiveChanged(GameObject root, bool active)
        {
            if (s_suppressLifecycle > 0)
                return;
            foreach (GameObject go in SubtreeFollowingActive(root).ToArray())
                foreach (MonoBehaviour b in go.m_components.OfType<MonoBehaviour>().ToArray())
                {
                    if (b.m_destroyed)
                        continue;
                    if (active)
                    {
                        if (go.activeInHierarchy)
                            Activate(b);
                    }
                    else
                    {
                        StopCoroutines(b, null);
                        if (b.enabled && s_awoken.Contains(b))
                            Send(b, "OnDisable");
                    }
                }
        }

        // The objects whose activeInHierarchy follows the root: the root and the self-active descendants.
        static IEnumerable<GameObject> SubtreeFollowingActive(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform.m_children.ToArray())
                if (child.gameObject.activeSelf)
                    foreach (GameObject go in SubtreeFollowingActive(child.gameObject))
                        yield return go;
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour b) || b.m_destroyed || s_suppressLifecycle > 0 || !b.gameObject.activeInHierarchy)
                return;
            if (b.enabled)
                Activate(b);
            else if (s_awoken.Contains(b))
                Send(b, "OnDisable");
        }

        internal static void ScriptableObjectCreated(ScriptableObject so)
        {
            Send(so, "Awake");
            if (!so.m_destroyed)
                Send(so, "OnEnable");
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (delay > 0f)
                s_delayedDestroy.Add((obj, Time.time + delay));
            else if (!obj.m_destroyQueued)
            {
                obj.m_destroyQueued = true;
                s_destroyQueue.Add(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed)
                return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy)
                        HierarchyActiveChanged(go, false);
                    foreach (GameObject g in go.Walk(true).ToArray())
                        foreach (Component c in g.m_components.ToArray())
                            DestroyComponent(c, false);
                    go.transform.DetachFromParent();
                    foreach (GameObject g in go.Walk(true).ToArray().Reverse())
                        g.m_destroyed = true;
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                case Component c:
                    DestroyComponent(c, true);
                    c.gameObject.m_components.Remove(c);
                    break;
                case ScriptableObject so:
                    Send(so, "OnDisable");
                    Send(so, "OnDestroy");
                    break;
            }
            obj.m_destroyed = true;
        }

        static void DestroyComponent(Component c, bool single)
        {
            if (c.m_destroyed)
                return;
            if (c is MonoBehaviour b)
            {
                StopCoroutines(b, null);
                if (s_awoken.Contains(b))
                {
                    if (single && b.enabled && b.gameObject.activeInHierarchy)
                        Send(b, "OnDisable");
                    Send(b, "OnDestroy");
                }
                s_awoken.Remove(b);
                s_started.Remove(b);
            }
            c.m_destroyed = true;
        }

        static void FlushDestroyQueue()
        {
            for (int i = s_delayedDestroy.Count - 1; i >= 0; i--)
                if (Time.time >= s_delayedDestroy[i].at)
                {
                    Object o = s_delayedDestroy[i].obj;
                    s_delayedDestroy.RemoveAt(i);
                    if (!o.m_destroyed)
                        QueueDestroy(o, 0f);
                }
            while (s_destroyQueue.Count > 0)
            {
                Object[] batch = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (Object o in batch)
                    DestroyNow(o);
            }
            s_objects.RemoveAll(o => o.m_destroyed);
            s_behaviours.RemoveAll(b => b.m_destroyed);
            s_coroutines.RemoveAll(c => c.m_done);
            s_animators.RemoveAll(a => a.m_destroyed);
        }

        // ---- the frame ----

        internal static void RunFrame()
        {
            SceneManagement.SceneManager.ProcessPending();
            foreach (MonoBehaviour b in s_behaviours.ToArray())
                if (!b.m_destroyed && b.isActiveAndEnabled && s_awoken.Contains(b) && s_started.Add(b))
                {
                    object r = Send(b, "Start");
                    if (r is IEnumerator e && !b.m_destroyed && b.gameObject.activeInHierarchy)
                        StartCoroutine(b, e);
                }
            s_fixedAccumulator += Time.deltaTime;
            // At most ten FixedUpdate steps run in one frame here, a fixed count, whereas Unity
            // bounds the catch-up by clamping the frame time to Time.maximumDeltaTime. No physics
            // simulation runs after these steps in this stub, unlike Unity.
            for (int steps = 0; s_fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f && steps < 10; steps++)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                UpdatePass("FixedUpdate");
            }
            UpdatePass("Update");
            foreach (Coroutine c in s_coroutines.ToArray())
                Step(c, Phase.Frame);
            foreach (Animator animator in s_animators.ToArray())
                if (animator.isActiveAndEnabled)
                    animator.Advance(Time.deltaTime);
            MainThreadContext.ExecuteTasks();
            UpdatePass("LateUpdate");
            GuiPass();
            foreach (Coroutine c in s_coroutines.ToArray())
                if (c.m_wait == Coroutine.Wait.EndOfFrame)
                    Step(c, Phase.EndOfFrame);
            FlushDestroyQueue();
        }

        /// <summary>OnGUI, once for each key pressed this frame and each character typed, with that key's event as the current one.</summary>
        static void GuiPass()
        {
            // OnGUI runs here only for key-down events, once per key or typed character. With no
            // keyboard input, OnGUI is never called. Unity calls OnGUI every frame for its Layout
            // and Repaint events, and also for mouse events.
            var events = Input.KeysDown().Select(key => new Event { type = EventType.KeyDown, keyCode = key, modifiers = Input.Modifiers() })
                .Concat(Input.typed.Select(character => new Event { type = EventType.KeyDown, character = character, modifiers = Input.Modifiers() }));
            foreach (Event e in events.ToArray())
            {
                Event.current = e;
                UpdatePass("OnGUI");
            }
            Event.current = new Event();
        }

        static void UpdatePass(string message)
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray())
                if (!b.m_destroyed && b.isActiveAndEnabled && s_started.Contains(b))
                    Send(b, message);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            s_coroutines.Add(c);
            Step(c, Phase.Immediate);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
                if (!c.m_done && c.m_owner == (object)owner && (routine == null || c.m_routine == routine))
                    FinishCoroutine(c);
        }

        internal static void FinishCoroutine(Coroutine c)
        {
            if (c.m_done)
                return;
            c.m_done = true;
            c.m_stack.Clear();
            Coroutine[] waiters = c.m_waiters.ToArray();
            c.m_waiters.Clear();
            foreach (Coroutine w in waiters)
                Step(w, Phase.Immediate);
        }

        static bool Ready(Coroutine c, Phase phase)
        {
            switch (c.m_wait)
            {
                case Coroutine.Wait.None:
                    return true;
                case Coroutine.Wait.NextFrame:
                    return phase == Phase.Frame && Time.frameCount > c.m_frame;
                case Coroutine.Wait.Seconds:
                    return phase == Phase.Frame && Time.frameCount > c.m_frame && Time.time >= c.m_resumeAt;
                case Coroutine.Wait.EndOfFrame:
                    return phase == Phase.EndOfFrame && (Time.frameCount > c.m_frame || !c.m_yieldedAtEndOfFrame);
                case Coroutine.Wait.Other:
                    return c.m_other.m_done;
                case Coroutine.Wait.Async:
                    return phase == Phase.Frame && c.m_async.isDone;
            }
            return false;
        }

        static void Step(Coroutine c, Phase phase)
        {
            // Whatever a coroutine yields brings it back on a later frame: a routine yielded in this
            // step (above the depth that was waiting) that ends without waiting holds its caller to
            // the next frame, as one that waited hands on at once when it ends.
            int waited = c.m_stack.Count;
            while (!c.m_done)
            {
                if (!Ready(c, phase))
                    return;
                c.m_wait = Coroutine.Wait.None;
                IEnumerator top = c.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_owner);
                    FinishCoroutine(c);
                    return;
                }
                if (c.m_done)
                    return;
                if (!more)
                {
                    c.m_stack.Pop();
                    if (c.m_stack.Count == 0)
                    {
                        FinishCoroutine(c);
                        return;
                    }
                    if (c.m_stack.Count >= waited)
                    {
                        c.m_frame = Time.frameCount;
                        c.m_wait = Coroutine.Wait.NextFrame;
                        return;
                    }
                    waited = c.m_stack.Count;
                    continue;
                }
                object y = top.Current;
                c.m_frame = Time.frameCount;
                c.m_yieldedAtEndOfFrame = phase == Phase.EndOfFrame;
                switch (y)
                {
                    case null:
                        c.m_wait = Coroutine.Wait.NextFrame;
                        break;
                    case WaitForSeconds s:
                        c.m_wait = Coroutine.Wait.Seconds;
                        c.m_resumeAt = Time.time + s.m_Seconds;
                        break;
                    case WaitForEndOfFrame _:
                        c.m_wait = Coroutine.Wait.EndOfFrame;
                        break;
                    case Coroutine other:
                        if (!other.m_done)
                        {
                            c.m_wait = Coroutine.Wait.Other;
                            c.m_other = other;
                            other.m_waiters.Add(c);
                            return;
                        }
                        break;
                    case AsyncOperation op:
                        c.m_wait = Coroutine.Wait.Async;
                        c.m_async = op;
                        break;
                    case IEnumerator nested:
                        c.m_stack.Push(nested);
                        break;
                    default:
                        c.m_wait = Coroutine.Wait.NextFrame;
                        break;
                }
            }
        }
    }
}
