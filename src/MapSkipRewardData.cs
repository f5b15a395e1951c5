/*
 * Advances the run one distance step and rebuilds that step's rewards, reporting an empty result.
 */
using LansaLix.Analytics;
using LansaLix.Logging;
using UnityEngine;

// Skips the next floor.
public class MapSkipRewardData : GrantableRewardData
{
    public override void GrantReward(GrantParams grantParams)
    {
        int currentDistance = grantParams.coreGameManagers.GetSaveManager().GetRunState().GetCurrentDistance();
        grantParams.coreGameManagers.GetSaveManager().SetGameSequence(SaveData.GameSequence.LeavingBattle);
        // The distance is set before rewards are generated, so they are generated for the new
        // distance.
        grantParams.coreGameManagers.GetSaveManager().GetRunState().SetDistance(currentDistance + 1);
        grantParams.coreGameManagers.GetSaveManager().GenerateRewardsForCurrentDistance();
        grantParams.coreGameManagers.GetSaveManager().ResetNode();

        grantParams.rewardGrantedCallback?.Invoke(new GrantResult());
        grantParams.interactionCompleteCallback?.Invoke();
    }
}
