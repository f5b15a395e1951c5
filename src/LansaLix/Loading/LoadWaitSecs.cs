/*
 * Holds the loading queue for a fixed number of seconds, using a coroutine on the global
 * behaviour, then completes the task.
 */
namespace LansaLix.Loading {
    using System;
    using System.Collections;
    using UnityEngine;

    public class LoadWaitSecs : LoadingTask {
        private float duration;

        public LoadWaitSecs(float duration, LoadingScreen.DisplayStyle screenStyle, Action doneCallback)
            : base(screenStyle, doneCallback) {
            this.duration = duration;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);
            GlobalMonoBehavior.Inst.StartCoroutine(RunCoroutine(loadingScreen));
        }

        private IEnumerator RunCoroutine(LoadingScreen loadingScreen) {
            // WaitForSeconds counts scaled game time, so with a time scale of zero this wait does
            // not advance, while the logged duration in SetDone uses real time.
            yield return new WaitForSeconds(this.duration);

            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        public override string ToString() {
            return $"{base.ToString()} [{duration}]";
        }
    }
}
