/*
 * Loads the assets for one story event and completes on the asset manager's callback. Whether the
 * run is a region run is captured at construction and forwarded with the event.
 */
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LansaLix.Loading {
    public class LoadStoryEventAssets : LoadingTask {
        private StoryEventData storyEventData;
        /// <summary>
        /// Passed unchanged to the asset manager together with the event.
        /// </summary>
        private bool isRegionRun;

        public LoadStoryEventAssets(
            StoryEventData storyEventData, bool isRegionRun, LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
            this.storyEventData = storyEventData;
            this.isRegionRun = isRegionRun;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);

            loadingScreen.AssetLoadingManager.LoadStoryEvent(
                storyEventData,
                isRegionRun,
                () => {
                    SetDone();
                    loadingScreen.TryToDoNextTask();
                });
        }

        public override string ToString() {
            // The event name is read without a null check, so a non-null event is needed whenever
            // this task is printed, including the log written by SetDone.
            return base.ToString() + " [" + this.storyEventData.name + "]";
        }
    }
}
