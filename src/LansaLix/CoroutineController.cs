using System.Collections;
using LansaLix.Logging;
using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// A coroutine that can be asked whether it still runs and be stopped from outside. It runs as
    /// one engine coroutine on the MonoBehaviour given, stepping its nested routines itself, so it
    /// can tell which controller is executing and print the routines it is in.
    /// </summary>
    public sealed class CoroutineController
    {
        /// <summary>
        /// The controller whose routines are being stepped right now, or null outside of one.
        /// </summary>
        public static CoroutineController CurrentExecuting { get; private set; }

        private readonly EnumeratorStack _enumeratorStack = new EnumeratorStack();
        private MonoBehaviour _owner;
        private Coroutine _coroutine;

        /// <summary>
        /// A controller runs one routine at a time; starting again stops the one before.
        /// </summary>
        public void StartCoroutine(MonoBehaviour monoBehaviour, IEnumerator routine)
        {
            Stop();
            _owner = monoBehaviour;
            _enumeratorStack.Push(routine);
            _coroutine = monoBehaviour.StartCoroutine(Drive());
        }

        /// <summary>
        /// False once the routine ended, was stopped, or its MonoBehaviour was destroyed.
        /// </summary>
        public bool IsRunning()
        {
            return _enumeratorStack.Count > 0 && _owner != null;
        }

        public void Stop()
        {
            if (_coroutine != null && _owner != null)
                _owner.StopCoroutine(_coroutine);
            _coroutine = null;
            _enumeratorStack.Reset();
        }

        public string PrintStack(string delimeter)
        {
            return _enumeratorStack.PrintStack(delimeter);
        }

        public override string ToString()
        {
            return _enumeratorStack.ToString();
        }

        private IEnumerator Drive()
        {
            while (_enumeratorStack.Count > 0)
            {
                CoroutineController previous = CurrentExecuting;
                CurrentExecuting = this;
                object yieldedValue;
                try
                {
                    yieldedValue = _enumeratorStack.RunOnce();
                }
                finally
                {
                    CurrentExecuting = previous;
                }

                // Entering or leaving a nested routine, and BreakZeroFrame, cost no frame.
                if (EnumeratorStack.IsChildCoroutine(yieldedValue) ||
                    EnumeratorStack.WasChildCoroutinePopped(yieldedValue) ||
                    yieldedValue is BreakZeroFrame)
                {
                    continue;
                }

                if (yieldedValue is System.Exception ex)
                {
                    // The routine that threw is gone; its parent goes on from the next frame.
                    Log.Error(LogGroups.Engine, ex.ToString());
                    yieldedValue = null;
                }

                yield return yieldedValue;
            }
            _coroutine = null;
        }
    }
}
