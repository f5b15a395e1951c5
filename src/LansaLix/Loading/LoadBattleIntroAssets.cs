/*
 * Collects the characters a scenario's battle intro needs into a fresh list and loads them through
 * the asset manager, completing the task when the manager calls back. A null scenario is tolerated
 * both when starting and when the task is printed.
 */
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class LoadBattleIntroAssets : LoadingTask {
        private ScenarioData scenarioData;

        public LoadBattleIntroAssets(ScenarioData scenarioData, LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
            this.scenarioData = scenarioData;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);


            List<CharacterData> characterDatas = new List<CharacterData>();
            // With a null scenario the collection step is skipped, so the manager is called with
            // an empty list and the task still waits on its callback.
            this.scenarioData?.CollectBattleIntroCharacters(characterDatas, loadingScreen.SaveManager);
            // The flag here is false, whereas LoadAdditionalCharacters passes true for the same
            // parameter.
            loadingScreen.AssetLoadingManager.LoadAdditionalCharacters(characterDatas, false,
                (owner) => AssetLoadingManager.IsOwnerInBaseGameOrInstalledDlc(owner,
                    loadingScreen.SaveManager),
                () => {
                    SetDone();
                    loadingScreen.TryToDoNextTask();
                });
        }

        public override string ToString() {
            // A null scenario prints as empty brackets instead of throwing, matching the null
            // check in StartTask.
            return base.ToString() + " [" + (this.scenarioData?.name ?? string.Empty) + "]";
        }
    }
}
