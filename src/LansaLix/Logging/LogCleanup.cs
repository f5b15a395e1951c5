using UnityEngine;

namespace LansaLix.Logging
{
    public class LogCleanup : MonoBehaviour
    {
        /// <summary>
        /// Shutdown is conditional, so without LANSALIX_LOGGING_ENABLED destroying this does
        /// nothing.
        /// </summary>
        private void OnDestroy()
        {
            Log.Shutdown();
        }
    }
}
