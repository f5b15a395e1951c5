using System.Collections.Generic;
using System.Threading.Tasks;

namespace LansaLix.Analytics
{
    public interface IAnalyticsEvent
    {
        AnalyticsEvent.TrackedEvent GetTrackedEventType();
        void SetCommonProperties(AnalyticsEvent.CommonProperties properties);
    }

    /// <summary>
    /// An event queued before all its data is known; Track drops it until it is resolved.
    /// </summary>
    public interface IAnalyticsPendingEvent : IAnalyticsEvent
    {
        bool IsResolved();
    }

    /// <summary>
    /// Where tracked events are sent.
    /// </summary>
    public interface IAnalyticsProvider
    {
        Task Flush(List<IAnalyticsEvent> analyticsEvents);
        void Close();
    }
}
