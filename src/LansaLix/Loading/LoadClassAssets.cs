/*
 * Gathers the run's main and sub class, deck cards, story cards, relic-given cards, always-loaded
 * cards and boxed card states from the save and story managers, and passes them to the asset
 * manager in one call. When the manager calls back, the save manager refetches its assets before
 * the task is marked done. Both constructor arguments are optional, defaulting to full screen with
 * no callback.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class LoadClassAssets : LoadingTask {
        public LoadClassAssets(LoadingScreen.DisplayStyle screenStyle = LoadingScreen.DisplayStyle.FullScreen, Action doneCallback = null)
            : base(screenStyle, doneCallback) {
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            // Every argument is read when the task starts, not when it is built, so the lists
            // reflect the save state at that moment.
            loadingScreen.AssetLoadingManager.LoadClassAssets(
                loadingScreen.SaveManager.GetMainClass(),
                loadingScreen.SaveManager.GetSubClass(),
                loadingScreen.SaveManager.CollectCardsInDeck(),
                loadingScreen.StoryManager.CollectAllStoryCards(),
                loadingScreen.SaveManager.CollectCardsGivenByRelics(),
                loadingScreen.SaveManager.GetBalanceData().GetAlwaysLoadedCards(),
                loadingScreen.SaveManager.GetBoxedCardStates(),
                loadingScreen.SaveManager,
                (owner) => AssetLoadingManager.IsOwnerInBaseGameOrInstalledDlc(owner,
                    loadingScreen.SaveManager),
                () => {
                    // Refetching comes before SetDone, so the done callback and the next task run
                    // after the save manager has refreshed.
                    loadingScreen.SaveManager.RefetchAssets();
                    SetDone();
                    loadingScreen.TryToDoNextTask();
                });
        }
    }
}
