using System;
using System.Collections.Generic;

namespace LansaLix
{
    /// <summary>
    /// Listener list shared by the signals. A listener is held once, however often it is added;
    /// delegates that compare equal (the same method on the same target) count as one. Listeners
    /// are called in the order they were added, from a copy of the list, so a listener may add or
    /// remove listeners while a dispatch runs: one removed is not called after its removal, one
    /// added is called from the next dispatch on.
    /// </summary>
    public abstract class SignalBase<TDelegate> where TDelegate : Delegate
    {
        protected sealed class Listener
        {
            public TDelegate callback;
            public bool once;
            public bool removed;
        }

        private readonly List<Listener> listeners = new List<Listener>();

        public void AddListener(TDelegate callback)
        {
            Add(callback, false);
        }

        /// <summary>
        /// The listener is taken off just before its first call.
        /// </summary>
        public void AddOnce(TDelegate callback)
        {
            Add(callback, true);
        }

        public void RemoveListener(TDelegate callback)
        {
            int index = IndexOf(callback);
            if (index >= 0)
            {
                listeners[index].removed = true;
                listeners.RemoveAt(index);
            }
        }

        public void RemoveAllListeners()
        {
            foreach (Listener listener in listeners)
                listener.removed = true;
            listeners.Clear();
        }

        /// <summary>
        /// A copy of the listeners, for one dispatch.
        /// </summary>
        protected Listener[] GetListeners()
        {
            return listeners.ToArray();
        }

        /// <summary>
        /// The callback to call now, or null when the listener was removed earlier in this
        /// dispatch. A once-listener is taken off here.
        /// </summary>
        protected TDelegate Take(Listener listener)
        {
            if (listener.removed)
                return null;
            if (listener.once)
            {
                listener.removed = true;
                listeners.Remove(listener);
            }
            return listener.callback;
        }

        protected void CopyListenersTo(SignalBase<TDelegate> other)
        {
            foreach (Listener listener in listeners)
                other.Add(listener.callback, listener.once);
        }

        private void Add(TDelegate callback, bool once)
        {
            if (callback == null)
                throw new SignalException("A signal listener can't be null.", SignalExceptionType.NullListener);
            if (IndexOf(callback) < 0)
                listeners.Add(new Listener { callback = callback, once = once });
        }

        private int IndexOf(TDelegate callback)
        {
            for (int i = 0; i < listeners.Count; ++i)
            {
                if (listeners[i].callback.Equals(callback))
                    return i;
            }
            return -1;
        }
    }

    public class Signal : SignalBase<Action>
    {
        public void Dispatch()
        {
            foreach (Listener listener in GetListeners())
                Take(listener)?.Invoke();
        }
    }

    public class Signal<T> : SignalBase<Action<T>>
    {
        public void Dispatch(T arg)
        {
            foreach (Listener listener in GetListeners())
                Take(listener)?.Invoke(arg);
        }
    }

    public class Signal<T1, T2> : SignalBase<Action<T1, T2>>
    {
        public void Dispatch(T1 arg1, T2 arg2)
        {
            foreach (Listener listener in GetListeners())
                Take(listener)?.Invoke(arg1, arg2);
        }

        /// <summary>
        /// A new signal with the same listeners; adding to or removing from either later leaves
        /// the other as it is.
        /// </summary>
        public Signal<T1, T2> Clone()
        {
            var clone = new Signal<T1, T2>();
            CopyListenersTo(clone);
            return clone;
        }
    }

    public class Signal<T1, T2, T3, T4> : SignalBase<Action<T1, T2, T3, T4>>
    {
        public void Dispatch(T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            foreach (Listener listener in GetListeners())
                Take(listener)?.Invoke(arg1, arg2, arg3, arg4);
        }
    }
}
