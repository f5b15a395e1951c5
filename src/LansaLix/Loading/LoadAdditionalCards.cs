/*
 * Loads assets for a given set of cards through the loading screen's asset manager and finishes
 * the task when the manager calls back. Both constructors store their input in a private list,
 * either a copy of the caller's list or a new list holding the single card. An empty list skips
 * the manager entirely and completes the task at once.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Collections.Generic;

namespace LansaLix.Loading {
    public class LoadAdditionalCards : LoadingTask {
        private List<CardData> _additionalCards;

        private bool _loadSpawnedCharacters;

        public LoadAdditionalCards(
            List<CardData> additionalCards,
            bool loadSpawnedCharacters,
            LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
            // Copying means later edits to the caller's list do not change what this task loads; a
            // null list throws here, when the task is built.
            _additionalCards = new List<CardData>(additionalCards);
            _loadSpawnedCharacters = loadSpawnedCharacters;
        }

        public LoadAdditionalCards(
            CardData additionalCard,
            bool loadSpawnedCharacters,
            LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
            // Capacity 1 matches the single card added next; a null card would still be added and
            // counted.
            _additionalCards = new List<CardData>(1);
            _additionalCards.Add(additionalCard);

            _loadSpawnedCharacters = loadSpawnedCharacters;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            // With no cards there is no manager callback to wait on, so the else branch marks done
            // and advances the queue itself, inside StartTask.
            if (_additionalCards.Count > 0) {
                // The same flag is passed for two separate parameters of the manager call, and
                // each card owner goes through the DLC ownership check against the running
                // screen's save manager.
                loadingScreen.AssetLoadingManager.LoadAdditionalCards(
                    _additionalCards,
                    _loadSpawnedCharacters,
                    _loadSpawnedCharacters,
                    (owner) => AssetLoadingManager.IsOwnerInBaseGameOrInstalledDlc(owner,
                        loadingScreen.SaveManager),
                    () => {
                        SetDone();
                        loadingScreen.TryToDoNextTask();
                    });
            }
            else {
                SetDone();
                loadingScreen.TryToDoNextTask();
            }
        }
    }
}
