/*
 * Groups client warnings so that repeats are counted rather than sent one at a time.
 * CollectWarning keys each message by its first 500 characters and increments a matching entry's
 * count. It adds a new entry only while fewer than 100 distinct keys are held.
 * FlushCollectedWarnings sends every held entry in one HadesNetworkCaller request and then empties
 * the map, so counts restart after each flush.
 */
using System.Collections.Generic;

namespace LansaLix.Networking
{
    public class BackendWarningCollector : Logging.IWarningCollector
    {
        private Dictionary<string, HadesNetworkCaller.CollectedWarning> collectedWarnings = new Dictionary<string, HadesNetworkCaller.CollectedWarning>();
        private const int MaxWarningsToCollectPerFlush = 100;
        private const int MaxWarningMessageLength = 500;

        public void CollectWarning(string message)
        {
            // Messages that differ only after character 500 share one key, and so share one entry
            // and count.
            var key = message.Length <= MaxWarningMessageLength ? message : message.Substring(0, MaxWarningMessageLength);

            var warning = collectedWarnings.ContainsKey(key) ? collectedWarnings[key] : null;
            if (warning != null)
            {
                warning.count++;
            }
            else
            {
                // When the map is full, new distinct messages are dropped until the next flush,
                // but repeats of held messages are still counted.
                if (collectedWarnings.Count >= MaxWarningsToCollectPerFlush)
                {
                    return; // We have enough warnings for this flush
                }

                collectedWarnings.Add(key, new HadesNetworkCaller.CollectedWarning
                {
                    source = "Client",
                    message = key,
                    count = 1
                });
            }
        }

        public void FlushCollectedWarnings()
        {
            // An empty map sends no request.
            if (collectedWarnings.Count == 0)
            {
                return;
            }

            var flushRollups = new HadesNetworkCaller.CollectedWarning[collectedWarnings.Count];
            collectedWarnings.Values.CopyTo(flushRollups, 0);

            HadesNetworkCaller.CollectWarnings(new HadesNetworkCaller.WarningCollectionRequestData 
            {
                warnings = flushRollups
            });

            // Clearing happens after the values are copied into the array, so the request keeps
            // its own snapshot.
            collectedWarnings.Clear();
        }
    }
}
