/*
 * Loads assets for one or more characters through the asset manager and completes the task from
 * the manager's completion callback. Unlike the card loader, it calls the manager even when the
 * list is empty, so finishing an empty request relies on the manager still invoking the callback.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Collections.Generic;

namespace LansaLix.Loading {
    public class LoadAdditionalCharacters : LoadingTask {
        private List<CharacterData> _additionalCharacters;

        public LoadAdditionalCharacters(
            List<CharacterData> additionalCharacters,
            LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
            // Copies the caller's list so later changes to it do not alter this request; a null
            // list throws at construction.
            _additionalCharacters = new List<CharacterData>(additionalCharacters);
        }

        public LoadAdditionalCharacters(
            CharacterData additionalCharacter,
            LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
            _additionalCharacters = new List<CharacterData>(1);
            _additionalCharacters.Add(additionalCharacter);
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            // The flag is always true for this task, and each owner is tested by the shared DLC
            // ownership check using the save manager of the screen running the task.
            loadingScreen.AssetLoadingManager.LoadAdditionalCharacters(
                _additionalCharacters,
                true,
                (owner) => AssetLoadingManager.IsOwnerInBaseGameOrInstalledDlc(owner,
                    loadingScreen.SaveManager),
                () => {
                    SetDone();
                    loadingScreen.TryToDoNextTask();
                });
        }
    }
}
