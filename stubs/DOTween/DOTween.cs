// Stand-in for the DOTween tweening plug-in: the DOTween entry points and the manager that plays the tweens on the engine's frame loop.
using System.Collections;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        internal static readonly Ease defaultEaseType = Ease.OutQuad;

        public static Sequence Sequence()
        {
            Sequence s = new Sequence();
            TweenManager.Add(s);
            return s;
        }

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return TweenManager.Add(new TweenerCore<float, float, FloatOptions>(getter, setter, endValue, duration, TweenMaths.Float));
        }

        public static TweenerCore<Color, Color, ColorOptions> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            return TweenManager.Add(new TweenerCore<Color, Color, ColorOptions>(getter, setter, endValue, duration, TweenMaths.Color));
        }

        /// <summary>Kills the tweens with this target or id (none for null: a tween of no target stays); returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            if (targetOrId == null)
                return 0;
            return TweenManager.KillWhere(t => t.HasTarget(targetOrId), complete);
        }
    }
}

namespace DG.Tweening
{
    /// <summary>Tweens of no target: a delayed call, and a float handed to a callback.</summary>
    public static class DOVirtual
    {
        /// <summary>Calls back after the delay (by default on the clock that the game's time scale doesn't slow).</summary>
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            Sequence s = DOTween.Sequence().AppendInterval(delay).OnComplete(callback);
            s.isIndependentUpdate = ignoreTimeScale;
            return s;
        }

        /// <summary>Tweens a value from one float to another, handing each step to the callback.</summary>
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            float value = from;
            return DOTween.To(() => value, x =>
            {
                value = x;
                onVirtualUpdate(x);
            }, to, duration);
        }
    }
}

namespace DG.Tweening.Core
{
    using DG.Tweening;

    /// <summary>The live tweens, stepped each frame by a hidden behaviour of the engine.</summary>
    internal static class TweenManager
    {
        static readonly List<Tween> s_tweens = new List<Tween>();
        static DOTweenComponent s_host;

        internal static T Add<T>(T t) where T : Tween
        {
            EnsureHost();
            s_tweens.Add(t);
            return t;
        }

        internal static DOTweenComponent Host
        {
            get
            {
                EnsureHost();
                return s_host;
            }
        }

        static void EnsureHost()
        {
            if (s_host != null)
                return;
            // A fresh engine world (or the first tween): the tweens of the old world go with it.
            s_tweens.Clear();
            GameObject go = new GameObject("[DOTween]");
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            s_host = go.AddComponent<DOTweenComponent>();
        }

        internal static void Nest(Tween t, Sequence parent)
        {
            t.parent = parent;
            s_tweens.Remove(t);
        }

        internal static void Kill(Tween t)
        {
            if (t == null || t.parent != null)
                return;
            s_tweens.Remove(t);
            t.Kill();
        }

        internal static int KillWhere(System.Func<Tween, bool> match, bool complete)
        {
            int count = 0;
            foreach (Tween t in s_tweens.ToArray())
            {
                if (!t.active || !match(t))
                    continue;
                if (complete)
                    t.Complete(false);
                Kill(t);
                count++;
            }
            return count;
        }

        internal static void Update(float deltaTime, float unscaledDeltaTime)
        {
            foreach (Tween t in s_tweens.ToArray())
            {
                if (t.active && t.isPlaying)
                    t.Advance((t.isIndependentUpdate ? unscaledDeltaTime : deltaTime) * t.timeScale);
            }
            s_tweens.RemoveAll(t => !t.active);
        }

        internal static IEnumerator WaitForCompletion(Tween t)
        {
            while (t.active && !t.isComplete)
                yield return null;
        }
    }

    /// <summary>The hidden behaviour whose Update plays the tweens.</summary>
    internal sealed class DOTweenComponent : MonoBehaviour
    {
        void Update()
        {
            TweenManager.Update(Time.deltaTime, Time.unscaledDeltaTime);
        }
    }

    internal static partial class TweenMaths
    {
        internal static readonly TweenMath<float, float> Float = new TweenMath<float, float>
        {
            ToStart = v => v,
            Add = (a, b) => a + b,
            Sub = (a, b) => a - b,
            Evaluate = (t, a, b, p) => p == 1f ? b : a + (b - a) * p,
        };

        internal static readonly TweenMath<Vector2, Vector2> Vector2 = new TweenMath<Vector2, Vector2>
        {
            ToStart = v => v,
            Add = (a, b) => a + b,
            Sub = (a, b) => a - b,
            Evaluate = (t, a, b, p) => p == 1f ? b : a + (b - a) * p,
        };

        internal static readonly TweenMath<Vector3, Vector3> Vector3 = new TweenMath<Vector3, Vector3>
        {
            ToStart = v => v,
            Add = (a, b) => a + b,
            Sub = (a, b) => a - b,
            Evaluate = (t, a, b, p) => p == 1f ? b : a + (b - a) * p,
        };

        internal static readonly TweenMath<Color, Color> Color = new TweenMath<Color, Color>
        {
            ToStart = v => v,
            Add = (a, b) => a + b,
            Sub = (a, b) => a - b,
            Evaluate = (t, a, b, p) => p == 1f ? b : a + (b - a) * p,
        };
    }
}
