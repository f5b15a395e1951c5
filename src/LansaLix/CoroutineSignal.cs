/*
 * Two signal types, one without and one with a single argument, keep their listeners in
 * SignalBase. Each Invoke is an iterator, so no listener runs until the caller starts enumerating
 * it. It then takes each listener's callback through Take and yields the enumerator that the
 * callback returns. Clone builds a new signal that begins with the same listeners.
 */
using System.Collections;

namespace LansaLix
{
    /// <summary>
    /// A signal whose listeners are coroutines. Invoke runs them one after another, each to its
    /// end, inside the coroutine that yields it.
    /// </summary>
    public class CoroutineSignal : SignalBase<CoroutineSignal.SignalCallback>
    {
        public delegate IEnumerator SignalCallback();

        public IEnumerator Invoke()
        {
            foreach (Listener listener in GetListeners())
            {
                SignalCallback callback = Take(listener);
                // A null callback from Take is skipped, and the remaining listeners still run.
                if (callback != null)
                    yield return callback();
            }
        }

        public CoroutineSignal Clone()
        {
            var clone = new CoroutineSignal();
            CopyListenersTo(clone);
            return clone;
        }
    }

    public class CoroutineSignal<T> : SignalBase<CoroutineSignal<T>.SignalCallback>
    {
        public delegate IEnumerator SignalCallback(T arg);

        public IEnumerator Invoke(T arg)
        {
            foreach (Listener listener in GetListeners())
            {
                SignalCallback callback = Take(listener);
                if (callback != null)
                    yield return callback(arg);
            }
        }

        public CoroutineSignal<T> Clone()
        {
            var clone = new CoroutineSignal<T>();
            // CopyListenersTo fills the new signal, so this one keeps its own listeners as well.
            CopyListenersTo(clone);
            return clone;
        }
    }
}
