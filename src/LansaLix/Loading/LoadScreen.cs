/*
 * Shows or hides a named screen as a loading step, always with the full screen style. Starting the
 * task builds a completion callback, which runs the caller's optional callback with the screen and
 * then marks the task done and advances the queue, and passes the task itself to the screen
 * manager. The task finishes only when that completion callback is invoked.
 */
namespace LansaLix.Loading {
    using UnityEngine;

    public class LoadScreen : LoadingTask {
        public ScreenName name { get; private set; }
        public bool active { get; private set; }

        private ScreenManager.ScreenActiveCallback screenActiveCallback;
        /// <summary>
        /// Null from construction until StartLoadingScreen assigns it, and that assignment happens
        /// before the task is handed to the screen manager.
        /// </summary>
        public ScreenManager.ScreenActiveCallback screenActiveEndTaskCallback { get; protected set; }

        public LoadScreen(
            ScreenName name,
            bool active,
            ScreenManager.ScreenActiveCallback screenActiveCallback = null,
            System.Action doneCallback = null)
            : base(LoadingScreen.DisplayStyle.FullScreen, doneCallback) {
            this.name = name;
            this.active = active;
            this.screenActiveCallback = screenActiveCallback;

            this.screenActiveEndTaskCallback = null;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);
            StartLoadingScreen(loadingScreen);
        }

        protected virtual void StartLoadingScreen(LoadingScreen loadingScreen) {
            // The caller's callback runs first, so it sees the screen before the done callback
            // fires and before the next task is requested.
            screenActiveEndTaskCallback = delegate (IScreen screen) {
                screenActiveCallback?.Invoke(screen);
                SetDone();
                loadingScreen.TryToDoNextTask();
            };

            loadingScreen.ScreenManager.SetScreenActiveFromLoadingScreen(this);
        }

        /// <summary>
        /// PreloadAdditiveScreen overrides this to return false; plain screen loads return true.
        /// </summary>
        public virtual bool DoesAllowScreenInitialization() {
            return true;
        }

        public override string ToString() {
            // For example, a shown screen prints the base text followed by its name in brackets
            // and then [show]; a hidden one ends in [hide].
            return $"{base.ToString()} [{name}] [{(active ? "show" : "hide")}]";
        }
    }
}
