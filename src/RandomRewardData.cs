/*
 * Picks one entry at random from a configured list of grantable rewards, considering only the
 * entries that can currently be granted.
 */
using System;
using System.Collections.Generic;
using LansaLix.Logging;
using UnityEngine;

public sealed class RandomRewardData : RewardData
{
    [Serializable]
    public class RandomGrantableRewardDataList : Malee.ReorderableArray<GrantableRewardData> { }

    [Header("Random Reward Data"), SerializeField, Malee.Reorderable] private RandomGrantableRewardDataList rewards;

    public override void GatherGrantableRewards(ICollection<GrantableRewardData> rewardsList, SaveManager saveManager, PregeneratedRewardID pregenId, ICollection<GrantableRewardData> excludeList = null, bool fromReroll = false)
    {
        var validRewards = new List<GrantableRewardData>(rewards.Count);

        // Without a save manager, every entry counts as valid.
        foreach(var reward in rewards)
        {
            if(saveManager == null || reward.CanBeGranted(saveManager))
            {
                validRewards.Add(reward);
            }
        }

        if (validRewards.Count <= 0)
        {
            Log.Error(LogGroups.Gameplay, "Cannot generate a random merchant reward.");
            return;
        }

        // A uniform pick from the Rewards RNG; the list entry itself is added, not a new instance.
        var selectedReward = validRewards[RandomManager.Range(0, validRewards.Count, RngId.Rewards)];

        rewardsList.Add(selectedReward);
    }

    /// <summary>
    /// Lists every configured entry, without the CanBeGranted check.
    /// </summary>
    public override void GatherAllPossibleRewards(ICollection<GrantableRewardData> rewardsList)
    {
        foreach (var reward in rewards)
        {
            rewardsList.Add(reward);
        }
    }
}
