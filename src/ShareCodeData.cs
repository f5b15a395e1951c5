/*
 * Save record for a shared run. Initialize stores the starting conditions and ID under the Share
 * run type name, then records the player identity and build version through the base class.
 */
using System.Diagnostics;
using LansaLix.Logging;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

/// <summary>
/// Share code data object.
/// </summary>
public sealed class ShareCodeData : BaseSaveData
{
    public void Initialize(string platformUserId, string platformUserDisplayName, string id, StartingConditions startingConditions, BuildVersion buildVersion)
    {
        runType = RunType.Share.ToString();
        this.startingConditions = startingConditions;
        this.id = id;

        SetPlayerIdentity(platformUserId, platformUserDisplayName, buildVersion);
    }
}
