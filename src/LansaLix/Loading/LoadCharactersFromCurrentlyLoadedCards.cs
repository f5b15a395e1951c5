/*
 * Asks the asset manager to load characters for whichever cards it already holds, taking no input
 * of its own, and completes on the manager's callback. Its result therefore depends on which card
 * loading tasks ran before it.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public sealed class LoadCharactersFromCurrentlyLoadedCards : LoadingTask {
        public LoadCharactersFromCurrentlyLoadedCards(LoadingScreen.DisplayStyle screenStyle, Action doneCallback)
            : base(screenStyle, doneCallback) {
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            // Nothing is captured from the task besides SetDone, so the manager's current state
            // alone decides what is loaded.
            loadingScreen.AssetLoadingManager.LoadCharactersFromCurrentlyLoadedCards(
                () => {
                    SetDone();
                    loadingScreen.TryToDoNextTask();
                });
        }
    }
}
