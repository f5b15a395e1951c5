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
        private readonly Action _onStopped;
        private bool _done;

        private DelayForFrames(int numFrames, Action action, Action onStopped)
        {
            _onStopped = onStopped;
            _coroutine = GlobalMonoBehavior.Inst.StartCoroutine(Run(numFrames, () => { _done = true; action?.Invoke(); }));
        }

        /// <summary>
        /// Runs on GlobalMonoBehavior; Stop on the returned delay cancels the call, and calls
        /// onStopped instead.
        /// </summary>
        public static DelayForFrames Start(int numFrames, Action action, Action onStopped = null)
        {
            return new DelayForFrames(numFrames, action, onStopped);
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
            if (_done)
                return;
            _done = true;
            if (_coroutine != null)
                GlobalMonoBehavior.Inst.StopCoroutine(_coroutine);
            _onStopped?.Invoke();
        }
    }
}
