/*
 * A loading task that does no work: StartTask marks it done and at once asks the loading screen to
 * run the next task. Whether it can be flushed is set at construction. Its flush copy keeps the
 * screen style, drops the done callback and is always flushable.
 */
using System;
using UnityEngine;

namespace LansaLix.Loading
{

    public class LoadInstantly : LoadingTask
    {
        private bool _flushable;

        public LoadInstantly(LoadingScreen.DisplayStyle screenStyle, Action doneCallback = null, bool flushable = false)
            : base(screenStyle, doneCallback)
        {
            _flushable = flushable;
        }

        public override bool IsFlushable()
        {
            return _flushable;
        }

        public override void StartTask(LoadingScreen loadingScreen)
        {
            base.StartTask(loadingScreen);
            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        public override LoadingTask CopyForFlushing()
        {
            return new LoadInstantly(GetScreenStyle(), null, flushable: true);
        }
    }
}
