// Stand-in for the DOTween tweening plug-in: controlling a tween once made (kill, complete, play, pause, rewind, wait).
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active)
                return;
            if (complete)
                t.Complete(false);
            TweenManager.Kill(t);
        }

        public static void Complete(this Tween t)
        {
            Complete(t, false);
        }

        public static void Complete(this Tween t, bool withCallbacks)
        {
            t?.Complete(withCallbacks);
        }

        public static T Play<T>(this T t) where T : Tween
        {
            if (t != null && t.active)
                t.isPlaying = true;
            return t;
        }

        public static T Pause<T>(this T t) where T : Tween
        {
            if (t != null && t.active)
                t.isPlaying = false;
            return t;
        }

        /// <summary>
        /// Unlike DOTween's Restart, there is no changeDelayTo argument, so the delay can't be
        /// changed while restarting.
        /// </summary>
        public static void Restart(this Tween t, bool includeDelay = true)
        {
            if (t == null || !t.active || t.parent != null)
                return;
            t.Rewind(includeDelay);
            t.isPlaying = true;
        }

        public static void Rewind(this Tween t, bool includeDelay = true)
        {
            if (t == null || !t.active || t.parent != null)
                return;
            t.Rewind(includeDelay);
            t.isPlaying = false;
        }

        public static bool IsActive(this Tween t) => t != null && t.active;

        public static bool IsPlaying(this Tween t) => t != null && t.active && t.isPlaying && !t.isComplete;

        public static bool IsComplete(this Tween t) => t != null && t.active && t.isComplete;

        /// <summary>A yield instruction that waits until the tween is complete or killed.</summary>
        public static YieldInstruction WaitForCompletion(this Tween t)
        {
            if (t == null || !t.active)
                return null;
            return TweenManager.Host.StartCoroutine(TweenManager.WaitForCompletion(t));
        }
    }
}
