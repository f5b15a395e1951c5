/*
 * Releases the loaded story event assets and completes within StartTask, since the unload takes no
 * completion callback.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class UnloadStoryEventAssets : LoadingTask {
        /// <summary>
        /// Always uses the full screen style; the done callback is optional.
        /// </summary>
        public UnloadStoryEventAssets(Action doneCallback = null)
            : base(LoadingScreen.DisplayStyle.FullScreen, doneCallback) {
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            loadingScreen.AssetLoadingManager.UnloadStoryEvent();
            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        public override string ToString() {
            return base.ToString();
        }
    }
}
