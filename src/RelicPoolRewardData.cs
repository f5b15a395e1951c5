/*
 * Supplies relic rewards drawn from a relic pool. Gathering first tries the save manager's
 * pregenerated entries for the given id, from the reroll list when rerolling. If none resolve, it
 * generates rewards through the base pool helpers. Pregeneration runs that generation with no id
 * and saves each resulting RelicRewardData under the giver and location, so later gathers can find
 * them.
 */
using System.Collections.Generic;
using LansaLix.Logging;
using UnityEngine;

public sealed class RelicPoolRewardData : PoolRewardData
{
	[SerializeField]
	[Space]
	RelicPool relicPool = null;

	#region Gather Rewards
	/// <summary>
	/// A found pregenerated set is returned as is, and fresh generation runs only when none is
	/// found.
	/// </summary>
	public override void GatherGrantableRewards(ICollection<GrantableRewardData> rewardsList, SaveManager saveManager, PregeneratedRewardID pregenId, ICollection<GrantableRewardData> excludeList = null, bool fromReroll = false)
	{
		if (GatherPregeneratedReward(rewardsList, saveManager, pregenId, fromReroll))
		{
			return;
		}

		GenerateGrantableReward<CollectableRelicData, RelicRewardData>(relicPool, rewardsList, saveManager, fromReroll);
	}

	public override void GatherAllPossibleRewards(ICollection<GrantableRewardData> rewardsList)
	{
		GenerateAllPossibleRewards<CollectableRelicData, RelicRewardData>(relicPool, rewardsList);
	}
	#endregion Gather Rewards

	#region Pregeneration
	/// <summary>
	/// Because no id is passed, gathering always generates new rewards here instead of reading
	/// saved ones.
	/// </summary>
	public override void PregenerateRelicRewards(IRewardGiver giver, RewardState.Location location, SaveManager saveManager, bool fromReroll = false)
	{
		List<GrantableRewardData> relicChoices = new List<GrantableRewardData>();
		GatherGrantableRewards(relicChoices, saveManager, pregenId: null, fromReroll: fromReroll);

		foreach (GrantableRewardData rewardData in relicChoices)
		{
			// Rewards of any other type are logged and left out, so fewer entries than generated
			// may be saved.
			if (!(rewardData is RelicRewardData relicRewardData))
			{
				Log.Error(LogGroups.Save, $"Expected RelicPoolRewardData to reward a RelicRewardData, instead it rewarded a {rewardData.GetType()}");
				continue;
			}

			saveManager.AddPregeneratedRelicReward(giver, location, relicRewardData, fromReroll);
		}
	}

	bool GatherPregeneratedReward(ICollection<GrantableRewardData> rewardsList, SaveManager saveManager, PregeneratedRewardID pregenId, bool fromReroll)
	{
		if (pregenId == null)
		{
			return false;
		}

		// Rerolls read a separate list, so rerolled rewards never mix with the first pregenerated
		// set.
		List<SaveData.PregeneratedRelicReward> pregenList = fromReroll ? 
			saveManager.GetRerolledPregeneratedRelicRewards() : 
			saveManager.GetPregeneratedRelicRewards();

		bool success = false;
		foreach (SaveData.PregeneratedRelicReward pregenReward in pregenList)
		{
			if (pregenReward.id.Equals(pregenId))
			{
				GrantableRewardData cardData = saveManager.GetAllGameData().FindRewardData(pregenReward.grantableRewardDataID);
				if (cardData != null)
				{
					success = true;
					rewardsList.Add(cardData);
				}
			}
		}

		// Succeeds if at least one entry resolves. Ids not found in the game data are skipped, and
		// total failure is logged before the caller falls back to generation.
		if (!success)
		{
			Log.Error(LogGroups.Engine, $"Failed to find pre-generated reward for {pregenId} (sourceList={pregenList.Count}, fromReroll={fromReroll}");
			return false;
		}

		return true;
	}
	#endregion Pregeneration
}
