using System;
using System.Collections;

namespace LansaLix
{
    /// <summary>
    /// Calls an action after a number of frames.
    /// </summary>
    public sealed class DelayForFrames
    {
        private readonly UnityEngine.Coroutine _coroutine;

        private DelayForFrames(int numFrames, Action action)
        {
            _coroutine = GlobalMonoBehavior.Inst.StartCoroutine(Run(numFrames, action));
        }

        /// <summary>
        /// Runs on GlobalMonoBehavior; Stop on the returned delay cancels the call.
        /// </summary>
        public static DelayForFrames Start(int numFrames, Action action)
        {
            return new DelayForFrames(numFrames, action);
        }

        /// <summary>
        /// A coroutine that waits numFrames frames (none for zero or less), then calls action.
        /// </summary>
        public static IEnumerator Run(int numFrames, Action action)
        {
            for (int i = 0; i < numFrames; ++i)
                yield return null;
            action?.Invoke();
        }

        public void Stop()
        {
            if (_coroutine != null)
                GlobalMonoBehavior.Inst.StopCoroutine(_coroutine);
        }
    }
}
