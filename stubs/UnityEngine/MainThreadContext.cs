// Stand-in for the Unity engine's main-thread SynchronizationContext: what the game's awaits post runs on the main thread, once a frame, after Update.
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    internal sealed class MainThreadContext : SynchronizationContext
    {
        static MainThreadContext s_current;

        readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> m_posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
        readonly int m_mainThreadId = Thread.CurrentThread.ManagedThreadId;

        /// <summary>A fresh context on the calling thread; work posted to the previous world is dropped.</summary>
        internal static void Install()
        {
            s_current = new MainThreadContext();
            SetSynchronizationContext(s_current);
        }

        public override void Post(SendOrPostCallback d, object state) => m_posted.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == m_mainThreadId)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { d(s); done.Set(); }, state);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs what was posted before this call; what that work posts waits for the next frame.</summary>
        internal static void ExecuteTasks()
        {
            MainThreadContext context = s_current;
            if (context == null)
                return;
            if (Current != context)
                SetSynchronizationContext(context);
            for (int count = context.m_posted.Count; count > 0 && context.m_posted.TryDequeue(out var work); count--)
            {
                try
                {
                    work.callback(work.state);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
