/*
 * Draws enhancer rewards from one enhancer pool, handing generation to the base PoolRewardData
 * helpers with EnhancerData mapped to EnhancerRewardData. Before each draw it turns the caller's
 * exclude list into pool data IDs so enhancers already offered are not repeated.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public sealed class EnhancerPoolRewardData : PoolRewardData
{
#pragma warning restore 0649
	[Space]
	[SerializeField] private EnhancerPool relicPool;

	/// <summary>
	/// Reused buffer, cleared at the start of every gather, so it holds only the current call's
	/// exclusions.
	/// </summary>
	private List<string> excludedIds = new List<string>();

	//--------------------------------------------------------
	public override void GatherGrantableRewards(ICollection<GrantableRewardData> rewardsList, SaveManager saveManager, PregeneratedRewardID pregenId, ICollection<GrantableRewardData> excludeList = null, bool fromReroll = false)
	{
		excludedIds.Clear();
		if (excludeList != null)
		{
			foreach (var excludedReward in excludeList)
			{
				// Exclusion is by pool data ID, so two reward objects wrapping the same enhancer
				// count as one entry.
				excludedIds.Add(excludedReward.GetPoolDataID());
			}
		}
		GenerateGrantableReward<EnhancerData, EnhancerRewardData>(relicPool, rewardsList, saveManager, fromReroll, excludedIds);
	}

	//--------------------------------------------------------
	public override void GatherAllPossibleRewards(ICollection<GrantableRewardData> rewardsList)
	{
		GenerateAllPossibleRewards<EnhancerData, EnhancerRewardData>(relicPool, rewardsList);
	}
}
