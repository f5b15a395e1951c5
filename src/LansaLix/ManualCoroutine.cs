/*
 * Runs a stack of nested enumerators one step at a time, driven by the owner's own Update calls
 * rather than by Unity's scheduler. Start pushes the root routine, and Update keeps stepping the
 * top of the EnumeratorStack until a wait, a plain yield or an empty stack ends the frame; Stop
 * clears everything. A pending CustomYieldInstruction, such as the three timers declared here, is
 * kept between Update calls and polled first. WaitForSecondsOrBreak lets callers skip the wait
 * entirely when the duration is zero or shorter than a sped-up frame.
 */
using System.Collections;
using LansaLix.Logging;
using UnityEngine;

namespace LansaLix
{
    // Homebrew Coroutine implementation, with self-managed lifetime
    // Features:
    // 1) Manual stepping of coroutines instead of relying on Unity's automatic time slicing.
    // 2) Nested coroutines tracked with explicit reference counting, similar to a task. 
    // 3) Coroutines expire when their task completes, removing the need for management of their lifetime.
    public sealed class ManualCoroutine
    {
        /// <summary>
        /// Caps how many child pops in a row one Update may do before it forces an end to the
        /// frame.
        /// </summary>
        private const int MaxCoroutinePoppedCountBeforeYield = 30;
        
        private readonly EnumeratorStack _enumeratorStack = new EnumeratorStack();
        /// <summary>
        /// The wait returned by an earlier step; Update stops each call early while its keepWaiting
        /// is true.
        /// </summary>
        private CustomYieldInstruction _currentCustomYield;

        public sealed class WaitForSeconds : CustomYieldInstruction
        {
            private readonly float timeDone;

            public WaitForSeconds( float durationSecs )
            {
                // The deadline is set at construction in scaled time, so it does not advance while
                // Time.timeScale is zero.
                timeDone = Time.time + durationSecs;
            }

            public override bool keepWaiting
            {
                get
                {
                    return (Time.time < timeDone);
                }
            }
        }

        public sealed class WaitForSecondsRealtime : CustomYieldInstruction
        {
            private readonly float timeDone;

            public WaitForSecondsRealtime( float durationSecs )
            {
                // Uses unscaled time, so this wait keeps counting down while the game is paused
                // through timeScale.
                timeDone = Time.realtimeSinceStartup + durationSecs;
            }

            public override bool keepWaiting
            {
                get
                {
                    return (Time.realtimeSinceStartup < timeDone);
                }
            }
        }

        public sealed class WaitForSecondsOrCondition : CustomYieldInstruction
        {
            private readonly float timeDone;
            private readonly System.Func<bool> conditionCallback;

            public WaitForSecondsOrCondition(float durationSecs, System.Func<bool> setConditionCallback)
            {
                timeDone = Time.time + durationSecs;
                conditionCallback = setConditionCallback;
            }

            public override bool keepWaiting
            {
                get
                {
                    // Ends as soon as the deadline passes or the callback returns true, and the
                    // callback is polled on each Update while waiting.
                    return (Time.time < timeDone && !conditionCallback());
                }
            }
        }

        public void Start( IEnumerator routine )
        {
            // Starting while a routine is still running is reported and then ignored, so call Stop
            // first to replace a routine.
            Log.Assert( !IsRunning(), LogGroups.Engine );
            if ( IsRunning() ) return;
            
            _enumeratorStack.Reset();
            _enumeratorStack.Push( routine );
        }
        
        public bool IsRunning()
        {
            return (_enumeratorStack.Count > 0);
        }

        public void Stop()
        {
            _enumeratorStack.Reset();
            // Dropping the pending wait matters, because otherwise the next started routine would
            // first sit out the old wait.
            _currentCustomYield = null;
        }

        public void Update()
        {
            // Counts child pops in a row within this call; it is reset only by BreakZeroFrame.
            int coroutinePoppedCountSinceLastYield = 0;
            
            while ( true )
            {
                // A wait that is still pending ends this call, and one that has finished is
                // cleared so stepping resumes within the same Update.
                if ( _currentCustomYield != null && _currentCustomYield.keepWaiting )
                {
                    break;
                }
                _currentCustomYield = null;
                
                object yieldedValue = _enumeratorStack.RunOnce();
                
                // An empty stack means the root routine has finished, so Stop also clears the wait
                // state.
                if ( _enumeratorStack.Count == 0 )
                {
                    Stop();
                    break;
                }
                
                // Values that EnumeratorStack reports as a child coroutine do not end the frame,
                // and the loop steps again right away.
                if ( EnumeratorStack.IsChildCoroutine( yieldedValue ) )
                {
                    continue;
                }
                
                // BreakZeroFrame does not end the frame either; it only resets the pop counter and
                // steps on.
                if ( yieldedValue is BreakZeroFrame )
                { 
                    coroutinePoppedCountSinceLastYield = 0;
                    continue;
                }
                    
                // A new wait is stored and checked at the top of the loop, so a wait that is
                // already done costs no frame.
                CustomYieldInstruction customYield = yieldedValue as CustomYieldInstruction;
                if ( customYield != null )
                {
                    _currentCustomYield = customYield;
                    continue;
                }
                else if ( EnumeratorStack.WasChildCoroutinePopped( yieldedValue ) )
                {
                    // If there's many nested coroutines, we may pop all of them in a row, to get down to what we want to run. Capture how deep we went here,
                    // in case we're in an infinite loop of coroutines doing nothing at all. 
                    coroutinePoppedCountSinceLastYield++;
                    // Example: the 30th pop in a row logs the warning and ends this Update, and
                    // stepping goes on at the next call.
                    if ( coroutinePoppedCountSinceLastYield >= MaxCoroutinePoppedCountBeforeYield )
                    {
                        Log.Warning( LogGroups.Engine, "Potentially in an infinite coroutine loop. Force yielding." );
                        break;
                    }
                    continue;
                }
                else if ( yieldedValue != null )
                {
                    // This is usually an exception that just we're just letting bubble up to us from whatever is running the stack. 
                    Log.Error( LogGroups.Engine, $"{yieldedValue}" );
                }
                // Null, and any value that was logged above, ends this Update the way a normal
                // one-frame yield would.
                break;
            }
        }
        
        public string PrintStack( string delimeter )
        {
            return _enumeratorStack.PrintStack( delimeter );
        }

        public override string ToString()
        {
            return _enumeratorStack.ToString();
        }
        
        public static IEnumerator WaitForSecondsOrBreak( float durationSecs )
        {
            // Under fast-forward, a wait shorter than one frame is dropped; for example, timeScale
            // 4 and deltaTime 0.1 turn a duration of 0.05 into 0.
            if ( Time.timeScale > 1f && Time.deltaTime > durationSecs )
            {
                durationSecs = 0;
            }

            // Zero, negative and near-zero durations yield BreakZeroFrame, which Update steps
            // straight past without waiting.
            if ( (durationSecs > 0) && !Mathf.Approximately(durationSecs, 0) )
            {
                yield return new WaitForSeconds( durationSecs );
            }
            else
            {
                yield return new BreakZeroFrame();
            }
        }
    }
}
