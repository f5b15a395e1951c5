/*
 * Finds the champion card in the current deck whose linked class matches the stored class ID,
 * resolves that card's data from the game data, and loads the character belonging to the card. The
 * task completes on the asset manager's callback, and all lookups happen when the task starts, not
 * when it is built.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public sealed class LoadChampionUpgradeAssets : LoadingTask {
        private string targetChampionClassId;

        public LoadChampionUpgradeAssets(
            string targetChampionClassId, LoadingScreen.DisplayStyle screenStyle, Action doneCallback)
            : base(screenStyle, doneCallback) {
            this.targetChampionClassId = targetChampionClassId;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            SaveManager saveMgr = loadingScreen.SaveManager;
            AllGameData allGameData = saveMgr.GetAllGameData();
            // The predicate matches only champion cards whose linked class ID equals the target; a
            // match must exist, because its card data ID is read on the next line without a check.
            CardState m_cardState = saveMgr.GetDeckState().Find(cs =>
                cs.IsChampionCard() && cs.GetLinkedClassID() == targetChampionClassId
            );
            CardData cardData = allGameData.FindCardData(m_cardState.GetCardDataID());

            // The character load uses false for its flag, the same value LoadBattleIntroAssets
            // passes to its character load.
            loadingScreen.AssetLoadingManager.LoadCharacterFromCard(cardData, false,
                () => {
                    SetDone();
                    loadingScreen.TryToDoNextTask();
                });
        }
    }
}
