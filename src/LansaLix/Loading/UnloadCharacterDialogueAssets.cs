/*
 * Releases the loaded character dialogue assets and completes within StartTask, because the unload
 * takes no completion callback.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class UnloadCharacterDialogueAssets : LoadingTask {
        /// <summary>
        /// Always uses the full screen style; only the done callback comes from the caller.
        /// </summary>
        public UnloadCharacterDialogueAssets(Action doneCallback)
            : base(LoadingScreen.DisplayStyle.FullScreen, doneCallback) {
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            loadingScreen.AssetLoadingManager.UnloadCharacterDialogue();
            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        public override string ToString() {
            return base.ToString();
        }
    }
}
