/*
 * A LoadScreen variant that activates a screen only to preload its assets and then close it again.
 * If the screen manager does not treat the screen as a preload candidate, the task completes at
 * once; otherwise the completion callback starts a coroutine that waits a frame, awaits the
 * screen's preload, closes it, waits another frame and then completes.
 */
namespace LansaLix.Loading {
    using System.Collections;
    using UnityEngine;

    public class PreloadAdditiveScreen : LoadScreen {
        public PreloadAdditiveScreen(ScreenName name, System.Action doneCallback = null)
            : base(name, true, null, doneCallback) {}

        protected override void StartLoadingScreen(LoadingScreen loadingScreen) {
            // The skip path must mark done and advance the queue itself, because no completion
            // callback is handed to the screen manager in that case.
            if (!loadingScreen.ScreenManager.IsCandidateForPreloading(this.name)) {
                SetDone();
                loadingScreen.TryToDoNextTask();
                return;
            }
            // Unlike the base class, the caller's screen callback is never run here; the base
            // constructor is always given null for it.
            screenActiveEndTaskCallback = delegate(IScreen screen) {
                GlobalMonoBehavior.Inst.StartCoroutine(FinishPreloadingScreen(screen as UIScreen, loadingScreen));
            };

            loadingScreen.ScreenManager.SetScreenActiveFromLoadingScreen(this);
        }

        private IEnumerator FinishPreloadingScreen(UIScreen screen, LoadingScreen loadingScreen) {
            // A screen that is not a UIScreen arrives as null through the as cast, and the task
            // then completes without preloading.
            if (screen != null) {
                yield return null;
                yield return screen.PreloadAssets();
                screen.PreloadClose();
                yield return null;
            }
            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        /// <summary>
        /// Reports false where the base LoadScreen reports true.
        /// </summary>
        public override bool DoesAllowScreenInitialization() {
            return false;
        }

        public override string ToString() {
            return $"{base.ToString()} [{name}]";
        }
    }
}
