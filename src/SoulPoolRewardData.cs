/*
 * Reward pool entry that draws souls from relicPool and grants them as EnhancerRewardData,
 * skipping any already excluded.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class SoulPoolRewardData : PoolRewardData
{
    [Space]
    [SerializeField] private SoulPool relicPool;

    private List<string> excludedIds = new List<string>();

    public override void GatherGrantableRewards(ICollection<GrantableRewardData> rewardsList, SaveManager saveManager, PregeneratedRewardID pregenId, ICollection<GrantableRewardData> excludeList = null, bool fromReroll = false)
    {
        // excludedIds is reused across calls and cleared first, so only this call's exclusions
        // apply. It holds each excluded reward's pool data ID.
        excludedIds.Clear();
        if (excludeList != null)
        {
            foreach (GrantableRewardData rewardData in excludeList)
            {
                excludedIds.Add(rewardData.GetPoolDataID());
            }
        }

        GenerateGrantableReward<SoulData, EnhancerRewardData>(relicPool, rewardsList, saveManager, fromReroll, excludedIds);
    }

    public override void GatherAllPossibleRewards(ICollection<GrantableRewardData> rewardsList)
    {
        GenerateAllPossibleRewards<SoulData, EnhancerRewardData>(relicPool, rewardsList);
    }
}
