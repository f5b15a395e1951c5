/*
 * Adds every grantable reward gathered from the configured reward to the post-battle reward list,
 * then reports the relic as triggered. If gathering yields nothing, an error is logged and neither
 * the list nor the trigger notification changes.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections.Generic;

public class RelicEffectAddPostBattleReward : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamReward)] = new PropDescription("Reward"),
        };
    }

    public void AddPostBattleReward(PostBattleRewardRelicEffectParams relicEffectParams)
    {
        var reward = _srcRelicEffectData.GetParamReward();
        var rewardList = new List<GrantableRewardData>(1);

        // Only a source that is MutatorData gets a pregenerated reward id, built from the mutator
        // and the current distance; any other source passes null.
        PregeneratedRewardID id = _srcRelicData is MutatorData mutatorData ? new PregeneratedRewardID(mutatorData, relicEffectParams.saveManager.GetCurrentDistance()) : null;
        if (reward != null)
        {
            reward.GatherGrantableRewards(rewardList, relicEffectParams.saveManager, id);
        }

        if (rewardList.Count <= 0)
        {
            Log.Error(LogGroups.Gameplay, _srcRelicData.GetName() + " has no GrantableRewardData for RelicEffectAddPostBattleReward");
            return;
        }

        // All gathered entries are appended, not just one; the boss-death variant picks one at
        // random instead.
        relicEffectParams.rewards.AddRange(rewardList);

        NotifyRelicTriggered(relicEffectParams.relicManager);
    }
}
