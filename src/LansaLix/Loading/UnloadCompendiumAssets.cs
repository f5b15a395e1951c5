/*
 * Releases the compendium assets and completes within StartTask, since the unload takes no
 * completion callback.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class UnloadCompendiumAssets : LoadingTask {
        /// <summary>
        /// Both the display style and the done callback must be supplied by the caller, unlike the
        /// other unload tasks.
        /// </summary>
        public UnloadCompendiumAssets(LoadingScreen.DisplayStyle screenStyle, Action doneCallback)
            : base(screenStyle, doneCallback) {
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            loadingScreen.AssetLoadingManager.UnloadCompendiumAssets();
            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        public override string ToString() {
            return base.ToString();
        }
    }
}
