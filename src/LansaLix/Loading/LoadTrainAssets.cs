/*
 * Loads the default train data together with the data for the current rooms and completes on the
 * asset manager's callback. Room data is read from the save manager when the task starts, so it
 * reflects the rooms at that moment.
 */
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class LoadTrainAssets : LoadingTask {
        public LoadTrainAssets(LoadingScreen.DisplayStyle screenStyle = LoadingScreen.DisplayStyle.FullScreen, Action doneCallback = null)
            : base(screenStyle, doneCallback) {
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            List<RoomData> currentRoomDatas = new List<RoomData>();

            // Exactly three slots, indices 0 to 2, are read; each result is added even when null,
            // so the list always holds three entries in index order.
            for (int i = 0; i < 3; i++) {
                RoomData currentRoomData = loadingScreen.SaveManager.GetCurrentRoomData(i);

                currentRoomDatas.Add(currentRoomData);
            }


            // Each owner is filtered through the DLC ownership check using the save manager of the
            // screen running the task.
            loadingScreen.AssetLoadingManager.LoadTrainAssets(
                loadingScreen.SaveManager.GetDefaultTrainData(),
                currentRoomDatas,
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
