/*
 * Releases the run's assets through the asset manager and completes within the same call, since
 * this unload takes no completion callback.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class UnloadAssetsAtEndOfRun : LoadingTask {
        public UnloadAssetsAtEndOfRun(
            LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            // The unload returns before done is set, and the next task is requested before
            // StartTask itself returns.
            loadingScreen.AssetLoadingManager.UnloadAssetsAtEndOfRun();
            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        public override string ToString() {
            return base.ToString();
        }
    }
}
