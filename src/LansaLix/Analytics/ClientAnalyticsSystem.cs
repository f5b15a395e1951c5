using LansaLix.Logging;

namespace LansaLix.Analytics
{
    public class ClientAnalyticsSystem : AnalyticsSystem {

        /// <summary>
        /// Cap on kept analytics files; it is not referenced in the shown Init.
        /// </summary>
        private const int MaxNumAnalyticsFiles = 10;

        public override void Init() {
        }
    }
}
