/*
 * Delays the loading queue by a number of frames, running a frame-delay coroutine on the global
 * behaviour and completing when it calls back.
 */
namespace LansaLix.Loading {
    using System;
    using UnityEngine;

    public class LoadWaitFrames : LoadingTask {
        private int numFrames;

        public LoadWaitFrames(int numFrames, LoadingScreen.DisplayStyle screenStyle, Action doneCallback = null)
            : base(screenStyle, doneCallback) {
            // Clamped to at least one frame, so 0 and -5 both become 1 while 3 stays 3.
            this.numFrames = Math.Max(1, numFrames);
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);
            GlobalMonoBehavior.Inst.StartCoroutine(DelayForFrames.Run(numFrames, () => {
                SetDone();
                loadingScreen.TryToDoNextTask();
            }));
        }

        public override string ToString() {
            // The printed form shows the clamped count, not the value passed in.
            return $"{base.ToString()} [{numFrames}]";
        }
    }
}
