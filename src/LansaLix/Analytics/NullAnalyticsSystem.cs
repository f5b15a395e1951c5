/*
 * Analytics system with empty setup, used by Analytics.InitNone.
 */
namespace LansaLix.Analytics
{
    public class NullAnalyticsSystem : AnalyticsSystem {
        public override void Init() {
        }
    }
}
