/*
 * Loads class selection assets for one load layer and completes on the asset manager's callback.
 * The display style is fixed to full screen; only the layer and the done callback come from the
 * caller.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public sealed class LoadClassSelectionAssets : LoadingTask {
        /// <summary>
        /// UnloadClassSelectionAssets takes the same layer type, so a load and its matching unload
        /// are paired by passing the same value.
        /// </summary>
        private AssetLoadingManager.LoadLayer loadLayer;

        public LoadClassSelectionAssets(AssetLoadingManager.LoadLayer setLoadLayer, Action doneCallback)
            : base(LoadingScreen.DisplayStyle.FullScreen, doneCallback) {
            this.loadLayer = setLoadLayer;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            // The owner filter is the first argument here, ahead of the layer, unlike most loaders
            // where it comes near the end.
            loadingScreen.AssetLoadingManager.LoadClassSelectionAssets(
                owner => AssetLoadingManager.IsOwnerInBaseGameOrInstalledDlc(owner, loadingScreen.SaveManager),
                this.loadLayer,
                () => {
                    SetDone();
                    loadingScreen.TryToDoNextTask();
                });
        }
    }
}
