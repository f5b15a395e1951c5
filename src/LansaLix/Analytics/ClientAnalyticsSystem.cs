using LansaLix.Logging;
using UnityEngine;

namespace LansaLix.Analytics
{
    public class ClientAnalyticsSystem : AnalyticsSystem {

        private const string AnalyticsFileDir = "analytics";

        /// <summary>
        /// Cap on the analytics files kept in the folder, the current session's included.
        /// </summary>
        private const int MaxNumAnalyticsFiles = 10;

        /// <summary>
        /// Each session writes its events to a file of its own under persistentDataPath/analytics.
        /// </summary>
        public override void Init() {
            var analyticsProviderFile = CreateAnalyticsProviderFile(System.IO.Path.Combine(Application.persistentDataPath, AnalyticsFileDir));
            AddProvider(analyticsProviderFile);
            DeleteExcessAnalyticsFiles(analyticsProviderFile.GetAnalyticsFilePath(), MaxNumAnalyticsFiles);
        }
    }
}
