/*
 * Runs a caller-supplied coroutine as a loading step. An outer coroutine on the global behaviour
 * builds the inner routine from this task, starts it through a CoroutineController, waits every
 * frame until the controller reports it has stopped, then completes the task and advances the
 * queue.
 */
namespace LansaLix.Loading {
    using System;
    using System.Collections;
    using UnityEngine;

    public class RunCoroutineTask : LoadingTask {
        private Func<LoadingTask, IEnumerator> _coroutineFn;

        public RunCoroutineTask(
            Func<LoadingTask, IEnumerator> coroutineFn,
            LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
            _coroutineFn = coroutineFn;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);
            GlobalMonoBehavior.Inst.StartCoroutine(RunCoroutine(loadingScreen));
        }

        private IEnumerator RunCoroutine(LoadingScreen loadingScreen) {
            CoroutineController routine =
                GlobalMonoBehavior.Inst.StartCoroutineController(_coroutineFn.Invoke(this));
            // Completion is judged by the controller's running flag, checked once per frame,
            // rather than by yielding the inner routine directly.
            yield return new WaitUntil(() => !routine.IsRunning());

            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        public override string ToString() {
            return $"{base.ToString()} [{_coroutineFn}]";
        }
    }
}
