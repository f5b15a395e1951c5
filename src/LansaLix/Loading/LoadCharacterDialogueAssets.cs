/*
 * Loads the assets for one dialogue through the asset manager and completes the task on the
 * manager's callback. The dialogue is held from construction until the task starts and is also
 * used when the task is printed.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class LoadCharacterDialogueAssets : LoadingTask {
        private DialogueData dialogueData;

        public LoadCharacterDialogueAssets(DialogueData dialogueData, LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
            this.dialogueData = dialogueData;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            loadingScreen.AssetLoadingManager.LoadCharacterDialogue(
                dialogueData,
                () => {
                    SetDone();
                    loadingScreen.TryToDoNextTask();
                });
        }

        public override string ToString() {
            // Unlike LoadBattleIntroAssets, the name is read without a null check, so a non-null
            // dialogue is required whenever this task is printed, including the log written by
            // SetDone.
            return base.ToString() + " [" + this.dialogueData.name + "]";
        }
    }
}
