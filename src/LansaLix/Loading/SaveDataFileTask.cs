using System;
using System.Threading.Tasks;
using LansaLix.Logging;
using Debug = UnityEngine.Debug;

namespace LansaLix.Loading
{
    // This is the base class for saving a file to disk. We want the same settings, no matter how many times we save a file or what kind of file, so
    // derive from this.
    public abstract class SaveDataFileTaskBase : LoadingTask
    {
        protected string _debugName;
        protected string _userId;
        protected bool _flushable;
        protected readonly int _numRetries;
        protected readonly Action<Exception> _errorHandler;

        public SaveDataFileTaskBase(LoadingScreen.DisplayStyle screenStyle, string debugName, string userId, bool flushable, int numRetries, Action<Exception> errorHandler)
            : base(screenStyle, null)
        {
            _debugName = debugName;
            _userId = userId;
            _flushable = flushable;
            // Negative retry counts are clamped to zero, so a task always gets at least one
            // attempt.
            _numRetries = Math.Max(0, numRetries);
            _errorHandler = errorHandler;
        }

        public override bool IsFlushable()
        {
            return _flushable;
        }

        public override void StartTask(LoadingScreen loadingScreen)
        {
            base.StartTask(loadingScreen);
            RunAsyncFn(loadingScreen);
        }

        // Note: No return type is here because it is an async function that returns void. Async method usage
        private async void RunAsyncFn(LoadingScreen loadingScreen)
        {
            // With numRetries of 2 this makes three attempts, and only the third may report an
            // error.
            int numTries = 1 + _numRetries; // try it at least once
            for (int i = 0; i < numTries; i++)
            {
                // The second argument marks the final attempt, which is the only one allowed to
                // surface the exception.
                if (await RunAsyncFnOnce(loadingScreen, i == (numTries - 1)))
                {
                    break;
                }

                // The file may have been locked, try again in 10ms
                await Task.Delay(10);
            }


            // The task is always marked done after the loop, even when every attempt failed and
            // the error handler swallowed it.
            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        private async Task<bool> RunAsyncFnOnce(LoadingScreen loadingScreen, bool lastTry)
        {
            // A 1 ms yield before each attempt staggers saves that start together in the same
            // pack.
            await Task.Delay(1); // avoid a race condition between number of saves when there are more than 1 in this pack by add this 1ms delay
            try
            {
                await RunAsyncFnInner();
                return true;
            }
            catch (Exception e)
            {
                // If this is the last time that we are going to try to run the save, display the error, otherwise just let it run again
                if (lastTry)
                {
                    if (_errorHandler != null)
                    {
                        _errorHandler(e);
                    }
                    else
                    {
                        // With no handler the exception is logged here, so the task can still
                        // finish and the queue moves on.
                        Debug.LogException(e);
                    }
                }

                return false;
            }
        }

        protected abstract Task RunAsyncFnInner();

        /// <summary>
        /// Returns true whenever the save is not per user or the platform does not require a player
        /// ID, even if nobody is signed in.
        /// </summary>
        public bool IsValidUser(bool savedPerUser = true, bool logWarning = true)
        {
            bool valid = true;

            // Only check for matching ID's if this is a user-specfic save AND the current platform cares about ID's. Some platforms don't and use the id param to pass other things.
            if(savedPerUser && AppManager.PlatformServices.IsPlayerIDNeededForPlay())
            {
                if(AppManager.PlatformServices.HasPlayerID() == false)
                {
                    // No user signed in
                    valid = false;
                }
                else if (AppManager.PlatformServices.HasPlayerSignedOut())
                {
                    // A user has signed out
                    valid = false;
                }
                else if (_userId != AppManager.PlatformServices.GetPlayerUniquePlatformID())
                {
                    // Signed in with the wrong user id
                    valid = false; 
                }
                
            }

            // The signed-out message takes precedence, so the ID mismatch message also covers the
            // case where no player ID exists.
            if (!valid && logWarning)
            {
                // It's okay for a task to run that doesn't match the logged in user, because we may be waiting for a logger's stats
                // user or game file ID to resolve. But, log these warnings so we can figure out why a save might not have gone through. 
                if (AppManager.PlatformServices.HasPlayerSignedOut())
                {
                    LansaLix.Logging.Log.Warning(LogGroups.Save, $"Task {this} will not execute because user is signed out");
                }
                else
                {
                    LansaLix.Logging.Log.Warning(LogGroups.Save, $"Task {this} will not execute because it's for user [{_userId}] and current user is [{AppManager.PlatformServices.GetPlayerUniquePlatformID()}]");
                }
               
            }

            return valid;
        }

        public override string ToString()
        {
            return $"{base.ToString()} [{_debugName}]";
        }
    }

    public class SaveDataFileTask : SaveDataFileTaskBase
    {
        private Func<SaveDataFileTaskBase, Task> _asyncFn;

        public SaveDataFileTask(Func<SaveDataFileTaskBase, Task> asyncFn, LoadingScreen.DisplayStyle screenStyle, string debugName, string userId, bool flushable = false, int numRetries = 0, Action<Exception> errorHandler = null, Action doneCallback = default)
            : base(screenStyle, debugName, userId, flushable, numRetries, errorHandler)
        {
            _asyncFn = asyncFn;
            this.doneCallback = doneCallback;
        }

        protected override async Task RunAsyncFnInner()
        {
            await _asyncFn(this);
        }

        /// <summary>
        /// The flushed copy runs with zero retries and no done callback, so a flushed save gets
        /// exactly one attempt.
        /// </summary>
        public override LoadingTask CopyForFlushing()
        {
            return new SaveDataFileTask(_asyncFn, GetScreenStyle(), _debugName, _userId, _flushable, 0, _errorHandler);
        }
    }

    // This class returns a value from the task's async fn. We do this so that a given task can choose to return something from it's async fn and then the
    // calling class can decide how they want to use that information (without using static global variables or passing in extra info).
    // For general files access off the main thread - use this task
    public class SaveDataFileReturnValueTask<T> : SaveDataFileTaskBase
    {
        private Func<SaveDataFileTaskBase, Task<T>> _asyncFn;
        private T _result;

        public SaveDataFileReturnValueTask(Func<SaveDataFileTaskBase, Task<T>> asyncFn, LoadingScreen.DisplayStyle screenStyle, string debugName, string userId, bool flushable = false, int numRetries = 0, Action<Exception> errorHandler = null, Action<T> doneCallback = default)
            : base(screenStyle, debugName, userId, flushable, numRetries, errorHandler)
        {
            _asyncFn = asyncFn;
            if (doneCallback != null)
            {
                // The result is read when the callback fires, so it holds the value from the last
                // successful attempt, or default(T) if all attempts failed.
                this.doneCallback = () => doneCallback?.Invoke(_result);
            }
        }

        protected override async Task RunAsyncFnInner()
        {
            _result = await _asyncFn(this);
        }

        public override LoadingTask CopyForFlushing()
        {
            // As with the plain task, the copy drops retries and the done callback.
            return new SaveDataFileReturnValueTask<T>(_asyncFn, GetScreenStyle(), _debugName, _userId, _flushable, 0, _errorHandler);
        }
    }

}
