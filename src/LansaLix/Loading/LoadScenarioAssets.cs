/*
 * Loads a scenario together with its boss and the run state it relies on. On start it fills a
 * fresh set of character substitutions from the relic manager, reads the pyre character, boss room
 * VFX, relic-given characters, boxed cards, trial data and run data from the save manager, and
 * hands all of it to the asset manager in one call. The task completes when the manager calls
 * back, and the scenario name appears in its printed form.
 */
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class LoadScenarioAssets : LoadingTask {
        private ScenarioData scenarioData;
        private CharacterData bossCharacterData;

        /// <summary>
        /// Defaults to full screen with no done callback; the boss character is stored as given and
        /// forwarded unchanged.
        /// </summary>
        public LoadScenarioAssets(
            ScenarioData scenarioData,
            CharacterData bossCharacterData,
            LoadingScreen.DisplayStyle screenStyle = LoadingScreen.DisplayStyle.FullScreen,
            Action doneCallback = null)
            : base(screenStyle, doneCallback) {
            this.scenarioData = scenarioData;
            this.bossCharacterData = bossCharacterData;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            // A new set is built on each start, so nothing carries over between runs, and
            // substitutions equal under the type's equality collapse into one entry.
            HashSet<CharacterSubstitution> characterSubstitutions = new HashSet<CharacterSubstitution>();
            loadingScreen.AllGameManagers.GetRelicManager().CollectCharacterSubstitutions(characterSubstitutions);

            // Every argument is read at start time, so the loaded set matches the save and relic
            // state at that moment.
            loadingScreen.AssetLoadingManager.LoadScenarioAssets(
                scenarioData,
                bossCharacterData,
                loadingScreen.SaveManager.GetActiveSavePyreCharacterData(),
                loadingScreen.SaveManager.GetBossRoomVfxData(),
                loadingScreen.SaveManager.CollectCharactersGivenByRelics(),
                loadingScreen.SaveManager.GetBoxedCardStates(),
                characterSubstitutions,
                loadingScreen.SaveManager.GetTrialData(true),
                loadingScreen.SaveManager.GetRunData(),
                (owner) => AssetLoadingManager.IsOwnerInBaseGameOrInstalledDlc(owner,
                    loadingScreen.SaveManager),
                () => {
                    SetDone();
                    loadingScreen.TryToDoNextTask();
                });
        }

        public override string ToString() {
            // The scenario name is read without a null check, so a non-null scenario is needed
            // whenever this task is printed, including the log in SetDone.
            return base.ToString() + " [" + this.scenarioData.name + "]";
        }
    }
}
