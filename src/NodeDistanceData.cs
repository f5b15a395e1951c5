/*
 * Serialized data for one route distance: a branch flag, one reward node granted at this distance,
 * and the list of possible scenarios, all exposed through read-only accessors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class NodeDistanceData
{
	[SerializeField]
	[Tooltip("If true, the routes will branch and diverge.")]
	private bool willBranch;

	[SerializeField]
	[Tooltip("The set of rewards that are always given out at this distance.")]
	private RewardNodeData battleReward;

	[SerializeField]
	[Tooltip("The scenarios (battles) that can happen at this distance.")]
	private List<ScenarioData> battleDatas;

	public void GetAllScenarioDatas(List<ScenarioData> intoList)
	{
		// A null intoList is ignored; otherwise the scenarios are appended without clearing what
		// the list already holds.
		intoList?.AddRange(battleDatas);
	}

	public int GetIndexOfScenarioData(ScenarioData data)
	{
		return battleDatas.IndexOf(data);
	}

	public int GetNumScenarioDatas()
	{
		return battleDatas.Count;
	}

	public ScenarioData GetScenarioData(int scenarioIndex)
	{
		// An index failing the range check against 0 and Count - 1 yields null rather than
		// reaching the list indexer.
		if (CoreUtil.INRANGE(scenarioIndex, 0, battleDatas.Count - 1))
		{
			return battleDatas[scenarioIndex];
		}
		return null;
	}

	public List<GrantableRewardData> GetBattleRewards(SaveManager saveManager, bool isEndlessRun, bool hasAlliedChampion)
	{
		// With no reward node assigned this returns null, not an empty list.
		return battleReward?.GetGrantableRewards(saveManager, isEndlessRun, hasAlliedChampion);
	}

	public bool WillBranch()
	{
		return willBranch;
	}
}
