/*
 * Loads card assets for the compendium view and completes when the asset manager invokes its
 * callback. By default the task uses the BackgroundInvisible style, which does not block
 * interactions, and carries no done callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class LoadCardsForCompendium : LoadingTask {
        private List<CardData> cardsToLoad;

        public LoadCardsForCompendium(
            IEnumerable<CardData> setCardsToLoad,
            LoadingScreen.DisplayStyle screenStyle = LoadingScreen.DisplayStyle.BackgroundInvisible,
            Action doneCallback = null)
            : base(screenStyle, doneCallback) {
            // The enumerable is read once into a private list here, so a lazy sequence is
            // evaluated at construction rather than when the task starts.
            this.cardsToLoad = new List<CardData>(setCardsToLoad);
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            // Each card owner passes through the DLC ownership check using the save manager of the
            // screen that runs the task.
            loadingScreen.AssetLoadingManager.LoadCardsForCompendium(
                this.cardsToLoad,
                (owner) => AssetLoadingManager.IsOwnerInBaseGameOrInstalledDlc(owner,
                    loadingScreen.SaveManager),
                () => {
                    SetDone();
                    loadingScreen.TryToDoNextTask();
                });
        }

        public override string ToString() {
            return base.ToString();
        }
    }
}
