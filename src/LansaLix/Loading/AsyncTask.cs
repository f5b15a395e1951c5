/*
 * Wraps a Task-returning function as a loading step. StartTask stamps the start time through the
 * base, then fires an async runner that awaits the function and, in a finally block, marks the
 * task done and asks the loading screen for its next task. FlushAnalyticsTask adds the ability to
 * report itself flushable and to produce a copy of itself for flushing.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace LansaLix.Loading {
    public class AsyncTask : LoadingTask {
        /// <summary>
        /// The function receives this task when invoked, so the awaited work can read the task's
        /// style or state.
        /// </summary>
        private Func<LoadingTask, Task> _asyncFn;
        protected Func<LoadingTask, Task> AsyncFn => _asyncFn;

        public AsyncTask(
            Func<LoadingTask, Task> coroutineFn,
            LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
            _asyncFn = coroutineFn;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);
            RunCoroutine(loadingScreen);
        }

        /// <summary>
        /// Because the done step sits in finally, a function that faults or is cancelled still
        /// completes this task and advances the queue. As an async void method, StartTask does not
        /// wait for it and returns at the first incomplete await.
        /// </summary>
        private async void RunCoroutine(LoadingScreen loadingScreen) {
            try {
                await _asyncFn.Invoke(this);
            }
            finally {
                SetDone();
                loadingScreen.TryToDoNextTask();
            }
        }

        public override string ToString() {
            return $"{base.ToString()} [{_asyncFn}]";
        }
    }

    public class FlushAnalyticsTask : AsyncTask
    {

        public override bool IsFlushable() {
            return true;
        }

        public FlushAnalyticsTask(
            Func<LoadingTask, Task> coroutineFn,
            LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback = null)
            : base(coroutineFn, screenStyle, doneCallback)
        {
        }

        public override LoadingTask CopyForFlushing() {
            // The copy reuses the same function and screen style but passes a null done callback,
            // so running the copy invokes no done callback at all.
            return new FlushAnalyticsTask(AsyncFn, GetScreenStyle(), null);
        }
    }
}
