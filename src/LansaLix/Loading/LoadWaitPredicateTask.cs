/*
 * Holds the loading queue until a predicate returns true, waiting on it with Unity's WaitUntil
 * inside a coroutine on the global behaviour, and then completes the task.
 */
namespace LansaLix.Loading {
    using System;
    using System.Collections;
    using UnityEngine;

    public class LoadWaitPredicateTask : LoadingTask {
        private Func<bool> _predicateFn;

        public LoadWaitPredicateTask(
            Func<bool> predicateFn,
            LoadingScreen.DisplayStyle screenStyle,
            Action doneCallback)
            : base(screenStyle, doneCallback) {
            // The predicate is stored as given; it is first called only after the task starts.
            _predicateFn = predicateFn;
        }

        public override void StartTask(LoadingScreen loadingScreen) {
            base.StartTask(loadingScreen);
            GlobalMonoBehavior.Inst.StartCoroutine(RunCoroutine(loadingScreen));
        }

        private IEnumerator RunCoroutine(LoadingScreen loadingScreen) {
            // WaitUntil checks the predicate once per frame, so a predicate that never returns
            // true leaves the task, and the queue behind it, waiting indefinitely.
            yield return new WaitUntil(() => _predicateFn.Invoke());

            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        public override string ToString() {
            return $"{base.ToString()} [{_predicateFn}]";
        }
    }
}
