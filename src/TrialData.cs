/*
 * Trial asset tied to a sin that draws its reward from a serialized list by an index carried in
 * TrialInfo. GetReward gathers the grantable rewards of that one entry and returns one picked on
 * the Trials random stream. It logs an error and returns null when the index is invalid or nothing
 * was gathered. Using a fixed index keeps the offered reward the same across visits.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;

[CreateAssetMenu(fileName = "TrialData", menuName = "Hades/TrialData", order = 2215)]
public sealed class TrialData : GameData, IRewardGiver
{
    public SinsData Sin => sin;
    
    [SerializeField]
    private SinsData sin = default;

    [SerializeField]
    [HideInInspector]
    RewardData reward = default;
    
    /// <summary>
    /// Unlike GetReward, this does no bounds check, so trialInfo must be non-null and its
    /// rewardIndex must be within rewardList.
    /// </summary>
    public RewardData GetGrantableReward(TrialInfo trialInfo)
    {
        return rewardList[trialInfo.rewardIndex];
    }

    [SerializeField]
    private List<RewardData> rewardList = new List<RewardData>();

    public List<RewardData> RewardList => rewardList;

    public string GetRewardGiverID() => GetID();

    public GrantableRewardData GetReward(List<GrantableRewardData> previousRewards, SaveManager saveManager, TrialInfo trialInfo)
    {
        // Built from this trial and the current distance, then passed into the reward gathering.
        PregeneratedRewardID pregeneratedRewardID = new(this, saveManager.GetCurrentDistance());
        List<GrantableRewardData> grantableRewards = new List<GrantableRewardData>();

        // Trials need to serve the same rewards every time, because otherwise people who skip the trial gets a free reroll.

        if (trialInfo != null && trialInfo.rewardIndex >= 0 && trialInfo.rewardIndex < rewardList.Count)
        {
            // We just grab THE reward at the specified index :)
            rewardList[trialInfo.rewardIndex].GatherGrantableRewards(grantableRewards, saveManager, pregeneratedRewardID, null);
        }

        // Reached both for an out-of-range or missing index and for an entry that gathered
        // nothing.
        if(grantableRewards.Count <= 0)
        {
            Log.Error(LogGroups.Gameplay, "Pruned trial rewards and got no rewards, possibly due to duplicates. Returning null.", default, nameof (GetReward));
            return null;
        }

        // Picks one of the gathered rewards on the Trials stream, kept apart from the other random
        // streams.
        return grantableRewards[RandomManager.Range(0, grantableRewards.Count, RngId.Trials)];
    }
}
