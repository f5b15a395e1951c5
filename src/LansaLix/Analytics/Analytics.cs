/*
 * Static front end the game calls to record analytics events. Init or InitNone picks the backing
 * AnalyticsSystem. Track filters each event, stamps it with the stored common properties and hands
 * it to that system, and Update flushes the system's buffer on a 30-second timer. Pending events
 * can be parked per producer type with QueuePending and pulled back with
 * TryGetQueuedPendingEventByType. SetCommonProperties should run before tracking, since each
 * tracked event copies whatever is stored at that moment.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LansaLix.Logging;

namespace LansaLix.Analytics
{
    public static class Analytics {

        /// <summary>
        /// Seconds between periodic flushes; Init and each flush in Update restart the timer with
        /// it.
        /// </summary>
        private const int AnanlyticsFlushTimerIntervalSeconds = 30;

        /// <summary>
        /// AddProvider, Track, Flush and Shutdown use the system directly, so Init or InitNone must
        /// run first.
        /// </summary>
        public static bool Initialized {
            get {
                return analyticsSystem != null;
            }
        }

        private static AnalyticsSystem analyticsSystem = null;

        private static bool trackingEnabled = false;
        private static bool trackBootOnly = false;

        /// <summary>
        /// Holds its default until SetCommonProperties runs, so producerType reads as Client (value
        /// 0) in the producer checks below.
        /// </summary>
        private static AnalyticsEvent.CommonProperties commonProperties;

        /// <summary>
        /// Both producer types are keyed up front so the indexers below always find a list, and
        /// QueuePending keeps at most one event per tracked type in each list.
        /// </summary>
        private static Dictionary<AnalyticsEvent.ProducerType, List<IAnalyticsPendingEvent>> pendingEvents = new Dictionary<AnalyticsEvent.ProducerType, List<IAnalyticsPendingEvent>> {
            { AnalyticsEvent.ProducerType.Client, new List<IAnalyticsPendingEvent>() },
            { AnalyticsEvent.ProducerType.Server, new List<IAnalyticsPendingEvent>() }
        };

        private static ExpirationTimer analyticsFlushTimer = new ExpirationTimer(false, -1.0f);

        public static void Init() {
            analyticsSystem = new ClientAnalyticsSystem();
            analyticsSystem.Init();

            ResetAnalyticsFlushTimer();

            Log.Info(LogGroups.Analytics, "Analytics initialized");
        }
        
        /// <summary>
        /// Uses a system whose Init does nothing and which starts with no providers; unlike Init,
        /// this doesn't reset the flush timer.
        /// </summary>
        public static void InitNone() {
            analyticsSystem = new NullAnalyticsSystem();
        }

        public static bool IsNone() {
            return analyticsSystem is NullAnalyticsSystem;
        }

        /// <summary>
        /// The task from Flush is not awaited, so the timer restarts at once while provider sends
        /// carry on.
        /// </summary>
        public static void Update() {
            if (HasAnalyticsFlushTimerExpired()) {
                Flush();
                ResetAnalyticsFlushTimer();
            }
        }

        public static void AddProvider(IAnalyticsProvider analyticsProvider) {
            analyticsSystem.AddProvider(analyticsProvider);
        }

        public static void SetCommonProperties(AnalyticsEvent.CommonProperties properties) {
            commonProperties = properties;
            Log.Info(LogGroups.Analytics, "Common properties set");
        }

        public static void EnableTracking(bool enable, bool isBootOnly) {
            trackingEnabled = enable;
            trackBootOnly = isBootOnly;
        }

        public static void Track(IAnalyticsEvent analyticsEvent) {
            Log.Assert(analyticsEvent.GetTrackedEventType() != AnalyticsEvent.TrackedEvent.Invalid, LogGroups.Analytics, "Tracked event type not set on event");

            // An unresolved pending event is logged and dropped, so callers must resolve it before
            // tracking.
            if (analyticsEvent is IAnalyticsPendingEvent pendingEvent) {
                if (!pendingEvent.IsResolved()) {
                    Log.Info(LogGroups.Analytics, $"Pending event {pendingEvent.GetTrackedEventType()} was not resolved.");
                    return;
                }
            }

            // Nothing is tracked while tracking is off, after a dev cheat was used, or in a demo
            // build; in boot-only mode every type except Boot is dropped too.
            if (trackingEnabled && !SaveManager.WasDevCheatUsed && !CoreUtil.IsDemoBuild()) {
                if (trackBootOnly && analyticsEvent.GetTrackedEventType() != AnalyticsEvent.TrackedEvent.Boot) {
                    return;
                }

                // Stamps producer, build and the current UTC time onto the event when it is
                // tracked, not when it was built.
                analyticsEvent.SetCommonProperties(commonProperties);
                analyticsSystem.Track(analyticsEvent);
                Log.Info(LogGroups.Analytics, $"Track analytics event {analyticsEvent.GetTrackedEventType()}");
            }
        }

        /// <summary>
        /// Tracks only when this process is the given producer; a Server check is a no-op while
        /// common properties say Client.
        /// </summary>
        public static void Track(IAnalyticsEvent analyticsEvent, AnalyticsEvent.ProducerType checkProducerType) {
            if (commonProperties.producerType == checkProducerType) {
                Track(analyticsEvent);
            }
        }

        public static void QueuePending(IAnalyticsPendingEvent pendingEvent, AnalyticsEvent.ProducerType checkProducerType = AnalyticsEvent.ProducerType.Client) {
            if (commonProperties.producerType == checkProducerType) {
                // An earlier queued event of the same tracked type is replaced, so a second
                // QueuePending for CardPick discards the first.
                pendingEvents[checkProducerType].RemoveAll(e => e.GetTrackedEventType() == pendingEvent.GetTrackedEventType());
                pendingEvents[checkProducerType].Add(pendingEvent);
            }
        }

        public static bool TryGetQueuedPendingEventByType(AnalyticsEvent.TrackedEvent trackedEvent, AnalyticsEvent.ProducerType checkProducerType, out IAnalyticsPendingEvent pendingEvent) {
            if (commonProperties.producerType == checkProducerType) {
                var eventList = pendingEvents[checkProducerType];
                // The match is removed as it is returned, so the caller takes ownership and a
                // second lookup of that type fails until it is queued again.
                for (var i = eventList.Count - 1; i >= 0; i--) {
                    if (eventList[i].GetTrackedEventType() == trackedEvent) {
                        pendingEvent = eventList[i];
                        eventList.RemoveAt(i);
                        return true;
                    }
                }
            }
            pendingEvent = null;
            return false;
        }

        public static Task Flush() {
            return analyticsSystem.Flush();
        }

        public static void Shutdown() {
            analyticsSystem.Shutdown();
        }

        private static void ResetAnalyticsFlushTimer() {
            analyticsFlushTimer.SetExpireDuration(AnanlyticsFlushTimerIntervalSeconds);
        }

        private static bool HasAnalyticsFlushTimerExpired() {
            return analyticsFlushTimer.IsTimerOn() && analyticsFlushTimer.IsTimerExpired();
        }
    }
}
