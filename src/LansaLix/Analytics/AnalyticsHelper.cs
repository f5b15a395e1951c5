/*
 * Turns the network-supplied analytics configuration into a Firehose provider and sets the
 * tracking switches on Analytics.
 */
using LansaLix;
using LansaLix.Logging;
using System;

namespace LansaLix.Analytics
{
    public static class AnalyticsHelper {

        public static void Configure(HadesNetworkCaller.AnalyticsConfiguration analyticsConfiguration)
        {
            // A null configuration means tracking is off and boot-only mode is off.
            var analyticsIsEnabled = analyticsConfiguration != null && analyticsConfiguration.isEnabled;
            var trackBootOnly = analyticsConfiguration != null && analyticsConfiguration.trackBootOnly;

            Log.Info(LogGroups.Analytics, $"Configuring analytics - enabled: {analyticsIsEnabled}" );

            try {
                // Tracking can be enabled without a stream name; events then reach only providers
                // already added, such as the file one Init adds.
                if (analyticsIsEnabled && !string.IsNullOrEmpty(analyticsConfiguration.streamName)) {
                    Analytics.AddProvider(new AnalyticsProviderAmazonFirehose(analyticsConfiguration.accessKey,
                                                                              analyticsConfiguration.secretKey,
                                                                              analyticsConfiguration.sessionToken,
                                                                              analyticsConfiguration.streamName));
                }
                Analytics.EnableTracking(analyticsIsEnabled, trackBootOnly);
            }
            catch(Exception e) {
                // If building the provider throws, EnableTracking is skipped and the earlier
                // tracking settings stay in effect.
                Log.Warning(LogGroups.Analytics, $"Configuring analytics failure - {e}");
            }
        }
    }
}
