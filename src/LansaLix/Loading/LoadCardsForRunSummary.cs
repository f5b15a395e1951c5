/*
 * Loads card assets for the run summary and completes the task when the asset manager invokes its
 * callback. Both the display style and the done callback must be supplied by the caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class LoadCardsForRunSummary : LoadingTask {
        private List<CardData> cardsToLoad;

        public LoadCardsForRunSummary(
            IEnumerable<CardData> setCardsToLoad,
            LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
            // The source is enumerated once into a list at construction, so later changes to it do
            // not alter the request.
            this.cardsToLoad = new List<CardData>(setCardsToLoad);
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            // Unlike the compendium loaders, no owner filter is passed to this manager call.
            loadingScreen.AssetLoadingManager.LoadCardsForRunSummary(
                this.cardsToLoad,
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
