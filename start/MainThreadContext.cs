using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace Start
{
    /// <summary>
    /// The engine's main-thread context: what the game's awaits post from other threads comes back
    /// to the frame loop and runs there, once a frame, as in the engine; an exception is logged.
    /// </summary>
    sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue((callback, state));

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs what was posted before this frame; what those post runs on the next.</summary>
        public void RunPosted()
        {
            for (int count = posted.Count; count > 0 && posted.TryDequeue(out var each); count--)
            {
                try
                {
                    each.callback(each.state);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
