using JetBrains.Annotations;
using UnityEngine;


namespace LansaLix
{
    /// An alternative to coroutine wait commands (ex: IE yield return StartCoroutine(WaitSecs(1f))
    ///
    /// Pros:
    /// * the memory doesn't need to be allocated (All C# closures, and coroutines allocate some memory on their own when you call them)
    /// * repeated calls don't require invoking IEnumerable's MoveNext()
    /// * can be used in subcomponents to the main coroutine causing them to need less parameterization and also having
    ///   better encapsulation
    /// * can test (IsTimerExpired) the state of the coroutine instead of wait for it to complete
    ///
    /// Cons:
    /// * Requires a MonoBehaviour's Update to execute, so you either need a standalone MonoBehaviour &
    ///   add it to a Prefab / GameObject or have it happen inside another MonoBehaviour's Update
    /// * Can't ~pause time like yield works (because [unlike coroutine], it is not executing inside a [coroutine])
    ///   Aka if you need to freeze entity do freeze entity SetTimerOff()
    public sealed class ExpirationTimer
    {
        /// <summary>
        /// _timeExpire of 0 means off, and _timeLeftOver above 0 means paused.
        /// </summary>
        private float _timeExpire;
        private float _timeLeftOver;
        private float _lastExpiration;
        private readonly bool _useRealTime;
        private readonly float _minTimeBetween;

        // abstracted so it can be easily mocked in tests
        public float CurrentTime => _useRealTime ? Time.realtimeSinceStartup : Time.time;


        public ExpirationTimer(bool useRealTime = false, float minTimeBetween = -1)
        {
            _useRealTime = useRealTime;
            _minTimeBetween = minTimeBetween;
        }

        public void SetExpireDuration(float secDuration)
        {
            _timeExpire = CurrentTime + secDuration;

            // The default of -1 never triggers this. Example: previous expiry 10, now 9, duration
            // 2 gives 11. The gap of 1 is less than 3, so the expiry moves to 14.
            if (_timeExpire - _lastExpiration < _minTimeBetween)
            {
                _timeExpire += _minTimeBetween;
            }

            _lastExpiration = _timeExpire;
            _timeLeftOver = 0;
        }

        public void SetTimerOff()
        {
            _timeExpire = 0;
            _timeLeftOver = 0;
        }


        public bool IsTimerOn()
        {
            return _timeExpire > 0;
        }

        public bool IsTimerExpired()
        {
            // A timer that is off (expiry 0) reports expired.
            return !IsPaused() && CurrentTime >= _timeExpire;
        }


        public void Pause()
        {
            // Pausing an already expired timer stores nothing, so IsPaused stays false.
            if (_timeExpire > CurrentTime)
            {
                _timeLeftOver = _timeExpire - CurrentTime;
            }
        }
        public bool IsPaused()
        {
            return _timeLeftOver > 0;
        }


        public void Resume()
        {
            // Resuming with nothing left over expires at once. This path skips the minimum-gap
            // rule.
            _timeExpire = CurrentTime + _timeLeftOver;
            _lastExpiration = _timeExpire;
            _timeLeftOver = 0;
        }


        public float GetTimeRemainingInSecs()
        {
            // Goes negative once the timer has expired.
            return IsPaused() ? _timeLeftOver : _timeExpire - CurrentTime;
        }
    }
}
