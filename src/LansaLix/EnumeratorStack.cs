using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LansaLix.Logging;

namespace LansaLix
{
    /// <summary>
    /// Runs nested coroutines by hand: the top enumerator is stepped, an IEnumerator it yields is
    /// pushed and stepped next, and a finished one is popped so its parent resumes. Pushing more
    /// than one routine runs the last pushed first.
    /// </summary>
    public sealed class EnumeratorStack
    {
        /// <summary>
        /// What RunOnce returns when the top enumerator finished and was popped.
        /// </summary>
        private sealed class ChildPopped
        {
            public override string ToString() => "child coroutine popped";
        }

        private static readonly ChildPopped childPopped = new ChildPopped();

        private readonly List<IEnumerator> _stack = new List<IEnumerator>();

        public int Count => _stack.Count;

        public void Push(IEnumerator routine)
        {
            if (routine != null)
                _stack.Add(routine);
        }

        public void Reset()
        {
            _stack.Clear();
        }

        public void Stop()
        {
            Reset();
        }

        /// <summary>
        /// Steps the top enumerator once and returns what it yielded: a child IEnumerator (now on
        /// top), the popped marker when it finished, or the exception it threw (it is popped too).
        /// Null on an empty stack.
        /// </summary>
        public object RunOnce()
        {
            if (_stack.Count == 0)
                return null;

            int top = _stack.Count - 1;
            IEnumerator routine = _stack[top];
            bool moved;
            try
            {
                moved = routine.MoveNext();
            }
            catch (Exception ex)
            {
                Pop(routine);
                return ex;
            }

            if (!moved)
            {
                Pop(routine);
                return childPopped;
            }

            object yielded = routine.Current;
            if (yielded is IEnumerator child)
                _stack.Add(child);
            return yielded;
        }

        /// <summary>
        /// Runs the whole stack to its end within this call; what the routines yield to wait on is
        /// passed over.
        /// </summary>
        public void Run()
        {
            while (_stack.Count > 0)
            {
                if (RunOnce() is Exception ex)
                    Log.Error(LogGroups.Engine, ex.ToString());
            }
        }

        public static bool IsChildCoroutine(object yieldedValue)
        {
            return yieldedValue is IEnumerator;
        }

        public static bool WasChildCoroutinePopped(object yieldedValue)
        {
            return yieldedValue is ChildPopped;
        }

        /// <summary>
        /// The routines from the root to the one running now.
        /// </summary>
        public string PrintStack(string delimeter)
        {
            var text = new StringBuilder();
            for (int i = 0; i < _stack.Count; ++i)
            {
                if (i > 0)
                    text.Append(delimeter);
                text.Append(_stack[i].GetType().Name);
            }
            return text.ToString();
        }

        public override string ToString()
        {
            return PrintStack(Environment.NewLine);
        }

        private void Pop(IEnumerator routine)
        {
            // A routine may have been pushed over this one while it ran (a nested Push); only the
            // routine itself is taken off.
            int index = _stack.LastIndexOf(routine);
            if (index >= 0)
                _stack.RemoveAt(index);
        }
    }
}
