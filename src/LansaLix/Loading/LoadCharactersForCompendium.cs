/*
 * Loads character assets for the compendium view and completes the task when the asset manager
 * invokes its callback. The done callback is optional, and each character owner is filtered
 * through the shared DLC ownership check.
 */
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class LoadCharactersForCompendium : LoadingTask {
        private List<CharacterData> charactersToLoad;

        public LoadCharactersForCompendium(
            IEnumerable<CharacterData> setCharactersToLoad,
            LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback = null)
            : base(screenStyle, doneCallback) {
            // The enumerable is read once into a list at construction, so a lazy source is
            // evaluated here and a null source throws here.
            this.charactersToLoad = new List<CharacterData>(setCharactersToLoad);
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            // The owner filter uses the save manager of the screen running the task, so ownership
            // is judged at start time.
            loadingScreen.AssetLoadingManager.LoadCharactersForCompendium(
                this.charactersToLoad,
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
