/*
 * Buffers tracked events and hands them to every registered provider on Flush, keeping at most one
 * provider per concrete type. Subclasses supply Init, which can use CreateAnalyticsProviderFile
 * and DeleteExcessAnalyticsFiles to set up file output.
 */
using LansaLix.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LansaLix.Analytics
{
    public abstract class AnalyticsSystem {

        private List<IAnalyticsEvent> trackedEvents = new List<IAnalyticsEvent>();
        private List<IAnalyticsEvent> eventsToFlush = new List<IAnalyticsEvent>();
        private List<IAnalyticsProvider> providers = new List<IAnalyticsProvider>();

        protected AnalyticsSystem() {
        }

        public abstract void Init();

        public void AddProvider(IAnalyticsProvider analyticsProvider) {
            if (analyticsProvider == null) {
                return;
            }

            // Replacing a provider closes the old instance first, so adding a second
            // AnalyticsProviderFile closes the first file's writer.
            var providerOfSameType = providers.SingleOrDefault(p => p.GetType() == analyticsProvider.GetType());
            if (providerOfSameType != null) {
                Log.Info(LogGroups.Analytics, $"Adding {analyticsProvider.GetType()} analytics provider when one already exists - removing the existing instance.");
                providerOfSameType.Close();
                providers.Remove(providerOfSameType);
            }

            providers.Add(analyticsProvider);
            Log.Info(LogGroups.Analytics, $"{analyticsProvider.GetType()} analytics provider added");
        }

        public void Track(IAnalyticsEvent analyticsEvent) {
            trackedEvents.Add(analyticsEvent);
        }

        public async Task Flush() {
    
            try {
                // With no providers, events stay in trackedEvents and pile up until a provider is
                // added and a flush runs.
                if (providers.Count == 0) {
                    return;
                }

                // Events move out of trackedEvents before any await, so events tracked while
                // providers are sending wait for the next flush.
                eventsToFlush.Clear();
                eventsToFlush.AddRange(trackedEvents);
                trackedEvents.Clear();

                // Providers are awaited one after another with the same list; if one throws, the
                // catch logs it and later providers miss this batch.
                foreach(var provider in providers) {
                    await provider.Flush(eventsToFlush);
                }
            }
            catch (System.Exception e) {
                Log.Info(LogGroups.Analytics, $"{e}");
            }
        }

        public void Shutdown() {
            foreach(var provider in providers) {
                provider?.Close();
            }
            providers.Clear();
        }

        protected static AnalyticsProviderFile CreateAnalyticsProviderFile(string filePath) {
            if (string.IsNullOrEmpty(filePath)) {
                return null;
            }

            // Append timestamp to analytics filename.
            var timestampString = System.DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
            // The name is the local time to the second plus .txt; two sessions that start in the
            // same second share one file, which the append-mode writer extends.
            var analyticsPathWithTimestamp = timestampString + ".txt";

            // Fill in the variables.
            var fullAnalyticsFilePath = System.Environment.ExpandEnvironmentVariables(filePath);
            // filePath is treated as a folder; environment variables in it are expanded before the
            // file name is joined on.
            var analyticsFilePath = System.IO.Path.Combine(fullAnalyticsFilePath, analyticsPathWithTimestamp);

            return new AnalyticsProviderFile(analyticsFilePath);
        }

        protected void DeleteExcessAnalyticsFiles(string analyticsFilePath, int maxNumAnalyticsFiles) {
            CoreUtil.DeleteExcessFiles(analyticsFilePath, "*.txt", maxNumAnalyticsFiles);
        }
    }
}
