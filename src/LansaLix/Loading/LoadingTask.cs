/*
 * Base for each step the loading screen runs. A task holds its display style and an optional done
 * callback; subclasses call StartTask through base to stamp the start time, then call SetDone when
 * their work finishes, which logs the elapsed time, fires the callback once and marks the task
 * done. Flushing is opt-in through IsFlushable and CopyForFlushing.
 */
using System;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine;

namespace LansaLix.Loading {
    public abstract class LoadingTask {
        private LoadingScreen.DisplayStyle screenStyle;
        protected Action doneCallback;
        private bool done = false;

        private float timeStarted;

        public LoadingTask(LoadingScreen.DisplayStyle screenStyle, Action doneCallback) {
            this.screenStyle = screenStyle;
            this.doneCallback = doneCallback;
            this.done = false;
        }

        public LoadingScreen.DisplayStyle GetScreenStyle() {
            return screenStyle;
        }

        /// <summary>
        /// Only FullScreen matches here, whereas the IsFullScreen extension also accepts
        /// BackgroundFullScreen.
        /// </summary>
        public bool IsFullScreen() {
            return screenStyle == LoadingScreen.DisplayStyle.FullScreen;
        }

        public bool IsDone() {
            return done;
        }


        public virtual bool IsFlushable() {
            return false;
        }

        public virtual LoadingTask CopyForFlushing() {
            // Any task that reports IsFlushable true needs to override this, since the base
            // throws.
            throw new NotSupportedException();
        }

        public virtual void StartTask(LoadingScreen loadingScreen) {
            // Real time since startup is used, so the measured duration is not affected by the
            // game's time scale.
            timeStarted = Time.realtimeSinceStartup;
        }

        protected void SetDone() {
            // Repeated calls are ignored, and the callback is cleared before done is set, so it
            // runs at most once. For example, a task started at 10.0 and finished at 12.34 logs
            // 2.3s.
            if (!done) {
                var timeTaken = Time.realtimeSinceStartup - timeStarted;
                Log.Info(LogGroups.LoadingScreen, $"Task done: {this} {timeTaken.ToString("f1")}s");
                doneCallback?.Invoke();
                doneCallback = null;
                this.done = true;
            }
        }

        public override string ToString() {
            return $"{GetType().Name} [{screenStyle}]{(IsDone() ? " [done]" : "")}";
        }
    }
}
