/*
 * Releases the class selection assets for one load layer and completes within StartTask, since the
 * unload takes no completion callback.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public sealed class UnloadClassSelectionAssets : LoadingTask {
        /// <summary>
        /// Passing the same layer given to LoadClassSelectionAssets pairs this unload with that
        /// load.
        /// </summary>
        private AssetLoadingManager.LoadLayer loadLayer;

        public UnloadClassSelectionAssets(AssetLoadingManager.LoadLayer setLoadLayer, Action doneCallback = null)
            : base(LoadingScreen.DisplayStyle.FullScreen, doneCallback) {
            this.loadLayer = setLoadLayer;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            loadingScreen.AssetLoadingManager.UnloadClassSelectionAssets(this.loadLayer);
            SetDone();
            loadingScreen.TryToDoNextTask();
        }
    }
}
