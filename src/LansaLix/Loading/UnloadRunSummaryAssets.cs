/*
 * Releases the run summary assets and completes within StartTask, since the unload takes no
 * completion callback.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class UnloadRunSummaryAssets : LoadingTask {
        /// <summary>
        /// Always uses the full screen style; the done callback is optional.
        /// </summary>
        public UnloadRunSummaryAssets(Action doneCallback = null)
            : base(LoadingScreen.DisplayStyle.FullScreen, doneCallback) {
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            loadingScreen.AssetLoadingManager.UnloadRunSummaryAssets();
            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        public override string ToString() {
            return base.ToString();
        }
    }
}
