/*
 * Grants one post-battle reward, chosen at random, after battles whose scenario has an outer train
 * boss, up to a configured number of times. The count of rewards already given is kept in the save
 * manager's relic persistent state, so it carries across battles. AddPostBattleReward checks the
 * boss, the save manager and the remaining count first, then gathers candidates, adds one, and
 * increments the stored count. The trigger notification fires only when a reward is added.
 */
using LansaLix;
using System.Collections.Generic;
using UnityEngine;

public class RelicEffectAddPostBattleRewardOnBossDeath : RelicEffectBase
{
    private int numApplications;    

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamReward)] = new PropDescription("Reward"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Num Applications"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamExcludeCharacterSubtypes)] = new PropDescription("Boss Tags")
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        
        numApplications = relicEffectData.GetParamInt();
    }

    /// <summary>
    /// Clamped at zero: with 3 allowed applications and 5 already recorded, this returns 0 rather
    /// than -2.
    /// </summary>
    public int GetNumApplicationsRemaining(SaveManager saveManager)
    {
        return Mathf.Max(0, numApplications - saveManager.GetRelicPersistentState().GetLimitedPostBattleRewardsGiven());
    }

    public void AddPostBattleReward(ScenarioData scenarioData, PostBattleRewardRelicEffectParams relicEffectParams)
    {
        //if the scenarioData doesn't have a Train Boss then don't give reward
        if (!scenarioData.HasOuterTrainBoss())
        {
            return;
        }
        
        if (relicEffectParams.saveManager == null)
        {
            return;
        }

        var saveManager = relicEffectParams.saveManager;
        
        // A zero or negative configured count always returns here, so the effect never grants
        // anything.
        if (GetNumApplicationsRemaining(saveManager) <= 0)
        {
            return;
        }

        var reward = _srcRelicEffectData.GetParamReward();
        var rewardList = new List<GrantableRewardData>(1);

        PregeneratedRewardID id = _srcRelicData is MutatorData mutatorData ? new PregeneratedRewardID(mutatorData, relicEffectParams.saveManager.GetCurrentDistance()) : null;
        if (reward != null)
        {
            reward.GatherGrantableRewards(rewardList, relicEffectParams.saveManager, id);
        }

        if (rewardList.Count <= 0)
        {
            LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.Gameplay, _srcRelicData.GetName() + " has no GrantableRewardData for RelicEffectAddPostBattleReward");
            return;
        }
        
        if (rewardList.Count > 0)
        {
            // Only one gathered reward is added, picked with the battle random stream.
            var chosenReward = rewardList.RandomElement(RngId.Battle);
            relicEffectParams.rewards.Add(chosenReward);

            //increment the Times this Mutator has given this run
            saveManager.GetRelicPersistentState().SetLimitedPostBattleRewardsGiven(saveManager.GetRelicPersistentState().GetLimitedPostBattleRewardsGiven() + 1);


            NotifyRelicTriggered(relicEffectParams.relicManager);
        }
    }
}
