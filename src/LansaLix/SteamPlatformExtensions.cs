using Steamworks;
using Logging = LansaLix.Logging;

namespace LansaLix
{
    public static class SteamPlatformExtensions
    {
        /// <summary>
        /// Each entry becomes a "Steam-" prefixed player id, in the same order as the input.
        /// </summary>
        public static string[] ToArray(this SteamId[] steamIds)
        {
            string[] platformIds = new string[steamIds.Length];
            for (int i = 0; i < steamIds.Length; i++)
            {
                platformIds[i] = steamIds[i].GetPlayerIDFromSteamID();
            }
            return platformIds;
        }

        /// <summary>
        /// Inverse of GetPlayerIDFromSteamID: "Steam-76561" becomes SteamId 76561.
        /// </summary>
        public static SteamId GetSteamIDFromPlayerID(this string playerId)
        {
            // Convert back from the playerId to the Steam Id
            string strippedId = playerId.Replace("Steam-", "");

            ulong steamIdValue;
            try
            {
                // Only FormatException is caught; an overflowing number or a null id throws to the
                // caller.
                steamIdValue = System.Convert.ToUInt64(strippedId);
            }
            catch (System.FormatException)
            {
                Logging.Log.Error(Logging.LogGroups.Network, "PlayerId " + playerId + " is not a valid SteamID.");
                // Get default blank SteamId.
                return new SteamId();
            }

            // The ulong converts implicitly to SteamId.
            return steamIdValue;
        }

        /// <summary>
        /// The prefix marks the id as belonging to Steam so it can be told apart from other
        /// platforms' ids.
        /// </summary>
        public static string GetPlayerIDFromSteamID(this SteamId steamId)
        {
            // This is used when the playerId needs to be tied to a specific platform.
            return "Steam-" + steamId;
        }
    }
}
