/*
 * Builds and queries the reward layout of a region-based run held in the SaveManager's run data
 * and run state. The public DistributeNodes clears every node and puts the initial rewards at
 * distance 0. It then fills each region's two distances with central, major and minor rewards
 * through the private DistributeNodes, GetAvailableRewards, PlaceRewardAtDistance and MarkUsed,
 * retrying the whole layout when any category fails. GetRegionStartDistance, GetRegionEndDistance
 * and GetRegionIndex convert between region index and distance. The other methods apply mutators,
 * trials and scenario swaps keyed to battles completed or difficulty tier, and the Cheat_ methods
 * push run progress forward by hand.
 */
using System;
using LansaLix;
using LansaLix.Logging;
using System.Collections.Generic;
using Spine;

public static class RegionRunSetupHelper
{
	/// <summary>
	/// Appends a reward's map node to the node state at a distance. A branch of -1 adds it to
	/// branch 0 and, when that distance's data will branch, also to branch 1, so both paths share
	/// it; any other branch adds it to that branch only.
	/// </summary>
	public static void PlaceRewardAtDistance(RegionRunNodeData nodeData, int distance, int branch, 
		SaveManager saveManager, RelicManager relicManager)
	{
		RunData runData = saveManager.GetRunData();
		RunState runState = saveManager.GetRunState();
		RegionRunData regionRunData = runData.RegionRunData;

		NodeState nodeState = runState.GetNodeStateAtDistance(distance);
		NodeDistanceData nodeDistanceData = runData.GetDistanceData(distance);

		// If the node data is a "random map data container", turn it into actual map node data (we only want this to happen once)
		var mapNode = nodeData.mapNode;
		if (mapNode is RandomMapDataContainer container)
		{
			mapNode = container.GetMapNodeData(false, distance, branch, saveManager, relicManager);
		}

		if (branch == -1)
		{
			// The container is resolved before this loop, so both branches receive the same
			// resolved node object rather than two separate picks.
			int branchCount = nodeDistanceData.WillBranch() ? 2 : 1;
			for (int i = 0; i < branchCount; i++)
			{
				nodeState.mapNodes[i].Add(mapNode);
			}
		}
		else
		{
			nodeState.mapNodes[branch].Add(mapNode);
		}
	}

	/// <summary>
	/// Appends to results, without clearing it, the pool entries that are not yet in this section
	/// and are under their max count. Unless loose restrictions are on, an entry must also be new
	/// to the region (or allow duplicates) and be allowed for this battle type. DistributeNodes
	/// passes atStartOfRegion as isMinorBattle.
	/// </summary>
	private static void GetAvailableRewards(
		RegionRunData regionRunData,
		HashSet<MapNodeData> seenMapNodesInRegion, 
		HashSet<MapNodeData> seenMapNodesInSection, 
		Dictionary<RegionRunNodeData, int> usedCounts,
		bool isMinorBattle,
		bool useLoosePlacementRestrictions,
		SaveManager saveManager,
		List<RegionRunNodeData> pool,
		List<RegionRunNodeData> results
	)
	{
		foreach (var nodeData in pool)
		{
			if (seenMapNodesInSection.Contains(nodeData.mapNode))
			{
				// Never allow the same node in the same section of a region (e.g. 3 campfires at the same depth)
				continue;
			}

			int count;
			// TryGetValue leaves count at 0 for a reward that has not been placed yet.
			usedCounts.TryGetValue(nodeData, out count);

			// A maxCount of zero or less means no limit; with maxCount 2, a count of 2 is
			// rejected.
			bool belowMaxCount = (count < nodeData.maxCount || nodeData.maxCount <= 0);
			bool canUseDuplicate = nodeData.allowDuplicateInRegion;
			bool allowedBeforeMinorBattle = (!isMinorBattle || nodeData.allowBeforeMinorBattle);
			bool allowedBeforeMajorBattle = (isMinorBattle || nodeData.allowBeforeMajorBattle);

			if (!belowMaxCount)
			{
				continue;
			}

			// Since && binds tighter than ||, loose restrictions skip the region-duplicate and
			// battle-type checks as one group, but the section, max-count and soul-count checks
			// above and below still apply.
			if (useLoosePlacementRestrictions || (canUseDuplicate || !seenMapNodesInRegion.Contains(nodeData.mapNode)) &&
				allowedBeforeMinorBattle && allowedBeforeMajorBattle)
			{
				if (nodeData.requireMinSoulCount)
				{
					const int BUFFER = 2;
					// Example: 4 selectable regions, 2 selected souls and maxCount 1 need 4 + 2 +
					// 1 + 2 = 9 unique unlocked souls, so 8 unlocked souls skip this reward.
					var numSoulsRequired = regionRunData.NumSelectableRegions + saveManager.GetSelectedSouls().Count + nodeData.maxCount + BUFFER;
					var unlockedSouls = SoulHelper.GetNumUniqueUnlockedSouls();
					if (unlockedSouls < numSoulsRequired)
					{
						continue;
					}
				}
				results.Add(nodeData);
			}
		}
	}

	/// <summary>
	/// Counts one placement of reward, inserting a zero entry first so the increment always finds
	/// its key.
	/// </summary>
	private static void MarkUsed(RegionRunNodeData reward, Dictionary<RegionRunNodeData, int> usedCounts)
	{
		if (!usedCounts.ContainsKey(reward))
		{
			usedCounts.Add(reward, 0);
		}
		usedCounts[reward]++;
	}
	/// <summary>
	/// Empties the map node data of every branch at every distance so a retry starts from a blank
	/// map.
	/// </summary>
	private static void ClearNodes(RunData runData, RunState runState)
	{
		for (int distance = 0; distance < runState.GetRunLength(); distance++)
		{
			NodeState nodeState = runState.GetNodeStateAtDistance(distance);
			NodeDistanceData nodeDistanceData = runData.GetDistanceData(distance);
			for (int branch = 0; branch < nodeState.mapNodes.Count; branch++)
			{
				nodeState.mapNodes[branch].ClearMapNodeData();
			}
		}
	}

	/// <summary>
	/// Number of central picks at a region's second distance; GetCentralRewardsForRegion uses the
	/// same cap when reading shared nodes back.
	/// </summary>
	private const int maxCentralRewards = 2;
	/// <summary>
	/// Places one reward category over every region, picking at random from the filtered pool for
	/// each slot. It returns false as soon as a slot has no candidate, or at the end if any reward
	/// is below its minCount. usedCounts and the seen sets are filled in place, and the caller
	/// shares the seen sets across categories, so earlier categories constrain later ones.
	/// </summary>
	private static bool DistributeNodes(List<RegionRunNodeData> rewards,
		Dictionary<RegionRunNodeData, int> usedCounts, 
		Dictionary<int, HashSet<MapNodeData>> seenNodesByRegion,
		Dictionary<int, HashSet<MapNodeData>> seenNodesBySection,
		bool central,
		bool useLoosePlacementRestrictions,
		SaveManager saveManager,
		RelicManager relicManager,
		string debugLabel)
	{
		bool warnOnFailure = false;

		var regionRunData = saveManager.GetRunData().RegionRunData;

		for (int regionIndex = 0; regionIndex < regionRunData.NumSelectableRegions; regionIndex++)
		{
			HashSet<MapNodeData> seenMapNodesInRegion;
			// Region and section sets are created on first use and kept in the caller's
			// dictionaries, keyed by region index and by distance.
			if (!seenNodesByRegion.TryGetValue(regionIndex, out seenMapNodesInRegion))
			{
				seenMapNodesInRegion = new HashSet<MapNodeData>();
				seenNodesByRegion.Add(regionIndex, seenMapNodesInRegion);
			}

			int startDistance = GetRegionStartDistance(regionIndex);
			int endDistance = GetRegionEndDistance(regionIndex);
			for (int distance = startDistance; distance <= endDistance; distance++)
			{
				HashSet<MapNodeData> seenMapNodesInSection;
				if (!seenNodesBySection.TryGetValue(distance, out seenMapNodesInSection))
				{
					seenMapNodesInSection = new HashSet<MapNodeData>();
					seenNodesBySection.Add(distance, seenMapNodesInSection);
				}

				bool atStartOfRegion = distance == startDistance;
				// Example for region 0 (distances 1 and 2): central rewards get one pick at
				// distance 1 and two at distance 2, while other categories get one pass per
				// distance.
				var branches = central && !atStartOfRegion ? maxCentralRewards : 1;

				for (int loop = 0; loop < branches; loop++)
				{
					var branch = 0;
					var indexMax = 1;
					// Central picks use branch -1, so one reward goes on every branch. Other
					// categories loop over index 0 and 1, giving each branch its own pick.
					if (central)
					{
						branch = -1;
						indexMax = -1;
					}

					for (int index = branch; index <= indexMax; index++)
					{
						var pool = new List<RegionRunNodeData>();
						// atStartOfRegion is passed as the minor-battle flag, so a region's first
						// distance checks allowBeforeMinorBattle and its second checks
						// allowBeforeMajorBattle.
						GetAvailableRewards(regionRunData, seenMapNodesInRegion, seenMapNodesInSection, usedCounts, atStartOfRegion,
							useLoosePlacementRestrictions, saveManager, rewards, pool);

						if (pool.Count > 0)
						{
							var newReward = pool.RandomElement(RngId.SetupRun);
							PlaceRewardAtDistance(newReward, distance, index, saveManager, relicManager);

							// Recording the pick in both seen sets keeps the same map node out of
							// this distance. It also keeps it out of the rest of the region,
							// unless the reward allows duplicates or loose restrictions are on.
							MarkUsed(newReward, usedCounts);
							seenMapNodesInSection.Add(newReward.mapNode);
							seenMapNodesInRegion.Add(newReward.mapNode);
						}
						else
						{
							if (warnOnFailure)
							{
								Log.Warning(LogGroups.Random,
								$"Could not place {debugLabel} nodes because of max count or location restrictions.");
							}
							// Returning at the first empty pool leaves earlier placements on the
							// map; the caller clears them before its next attempt.
							return false;
						}
					}
				}
			}
		}

		// minCount is checked only after every slot is filled, since counts can still rise until
		// then.
		foreach (var nodeData in rewards)
		{
			usedCounts.TryGetValue(nodeData, out int count);
			if (count < nodeData.minCount)
			{
				if (warnOnFailure)
				{
					Log.Warning(LogGroups.Random,
						$"Could not place {debugLabel} nodes because of min count restrictions.");
				}
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Each region covers two consecutive distances starting at 1: region 0 is 1–2, region 1 is 3–4
	/// and region 2 is 5–6. Distance 0 is left for the initial rewards.
	/// </summary>
	public static int GetRegionStartDistance(int regionIndex)
	{
		return regionIndex * 2 + 1;
	}

	public static int GetRegionEndDistance(int regionIndex)
	{
		return GetRegionStartDistance(regionIndex) + 1;
	}

	/// <summary>
	/// Pregenerates relic rewards for every region mutator reward among the battle rewards at a
	/// distance, using location (distance, 0). Nothing happens when the distance has no battle
	/// rewards.
	/// </summary>
	public static void SetupRegionMutatorRewardData(SaveManager saveManager, int distance)
	{
		var runData = saveManager.GetRunData();
		var node = saveManager.GetRunState().GetNodeStateAtDistance(distance);
		var nodeDistanceData = runData.GetDistanceData(distance);
		var rewards = nodeDistanceData.GetBattleRewards(saveManager, false, true);
		if (rewards == null) return;
		foreach (var reward in rewards)
		{
			if (reward is RegionMutatorRewardData regionMutatorReward)
			{
				reward.PregenerateRelicRewards(regionMutatorReward, new RewardState.Location(distance, 0), saveManager, false);
			}
		}
	}

	/// <summary>
	/// Retries the full layout up to 120 times. Each attempt takes fresh pooled dictionaries,
	/// clears the map, places the initial rewards at distance 0 on branch 0, and then places
	/// central, major and minor rewards in that order; &amp;&amp; stops at the first category that
	/// fails. Each category keeps its own used counts, but all share the seen sets.
	/// </summary>
	public static void DistributeNodes(SaveManager saveManager, RelicManager relicManager)
	{
		var runData = saveManager.GetRunData();
		var runState = saveManager.GetRunState();
		var regionRunData = runData.RegionRunData;
		var distributed = false;
		var maxAttempts = 120;
		var attempts = 0;
		while (!distributed && attempts < maxAttempts)
		{
			using (GenericPools.GetDictionary<RegionRunNodeData, int>(out var usedCentralCounts))
			using (GenericPools.GetDictionary<RegionRunNodeData, int>(out var usedMajorCounts))
			using (GenericPools.GetDictionary<RegionRunNodeData, int>(out var usedMinorCounts))
			using (GenericPools.GetDictionary<int, HashSet<MapNodeData>>(out var seenNodesByRegion))
			using (GenericPools.GetDictionary<int, HashSet<MapNodeData>>(out var seenNodesBySection))
			{
				ClearNodes(runData, runState);

				foreach (RegionRunNodeData nodeData in regionRunData.InitialRewards)
				{
					PlaceRewardAtDistance(nodeData, 0, 0, saveManager, relicManager);
				}

				// attempts runs from 0 to 119, so only attempts 81 to 119 relax the minor-reward
				// restrictions; central and major rewards always pass false.
				bool useLoosePlacementRestrictions = attempts > maxAttempts - 40;

				distributed = true;

				distributed = distributed && DistributeNodes(regionRunData.CentralRewards,
					usedCentralCounts, seenNodesByRegion, seenNodesBySection,
					true, false, saveManager, relicManager,
					"Central");

				distributed = distributed && DistributeNodes(regionRunData.MajorRewards,
					usedMajorCounts, seenNodesByRegion, seenNodesBySection,
					false, false, saveManager, relicManager,
					"Major");

				distributed = distributed && DistributeNodes(regionRunData.MinorRewards,
					usedMinorCounts, seenNodesByRegion, seenNodesBySection,
					false, useLoosePlacementRestrictions, saveManager, relicManager,
					"Minor");

				// After the loop, attempts equals the number of attempts made, which the info log
				// reports.
				attempts += 1;
			}
		}

		if (!distributed)
		{
			Log.Error(LogGroups.Gameplay, "Could not distribute Soul Savior region rewards validly.");
		}
		else
		{
			Log.Info(LogGroups.Gameplay, $"Generated Soul Savior map after {attempts} attempts.");
		}
	}

	/// <summary>
	/// True for odd non-negative distances, which are exactly the region start distances 1, 3, 5
	/// and so on.
	/// </summary>
	public static bool IsRegionSelectionRequiredForDistance(int dist)
	{
		if (dist < 0) return false;
		return dist % 2 == 1;
	}

	/// <summary>
	/// Adds every mutator from each tier entry matching difficultyTier, skipping ones the save
	/// already has, so a repeat call adds nothing new.
	/// </summary>
	public static void AddMutatorsForDifficultyTier(int difficultyTier, SaveManager saveManager, RelicManager relicManager)
	{
		var tierList = saveManager.GetRunData().RegionRunData.DifficultyTiers;
		foreach (RegionRunData.DifficultyTierData tier in tierList)
		{
			if (tier.DifficultyTier == difficultyTier)
			{
				foreach (MutatorData mutator in tier.AdditionalMutators)
				{
					if (!saveManager.GetHasMutator(mutator))
					{
						saveManager.AddMutator(mutator);
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns the first replacement listed for sourceScenario under the current difficulty tier.
	/// It returns sourceScenario unchanged outside a region run or when no entry matches.
	/// </summary>
	public static ScenarioData GetReplacementScenario(ScenarioData sourceScenario, SaveManager saveManager)
	{
		RunData runData = saveManager.GetRunData();
		RegionRunData regionRunData = runData.RegionRunData;
		if (!runData.RegionRunData.IsRegionRun)
		{
			return sourceScenario;
		}
		int num = saveManager.RegionRunDifficultyTier();
		foreach (RegionRunData.DifficultyTierData difficultyTiers in regionRunData.DifficultyTiers)
		{
			if (difficultyTiers.DifficultyTier == num)
			{
				foreach (RegionRunData.DifficultyTierScenarioReplacementData scenarioReplacements in difficultyTiers.ScenarioReplacements)
				{
					if (scenarioReplacements.SourceScenario == sourceScenario)
					{
						return scenarioReplacements.ReplacementScenario;
					}
				}
			}
		}
		return sourceScenario;
	}

	/// <summary>
	/// Appends to results, without clearing it, the map nodes that the left and right branches
	/// share at each of the region's two distances, taking at most maxCentralRewards per distance.
	/// </summary>
	public static void GetCentralRewardsForRegion(int regionIndex, SaveManager saveManager, List<MapNodeData> results)
	{
		RunData runData = saveManager.GetRunData();
		int minDistance = GetRegionStartDistance(regionIndex);
		int maxDistance = GetRegionEndDistance(regionIndex);
		for (int distance = minDistance; distance <= maxDistance; distance++)
		{
			var leftBranch = MapSection.GetMapNodeDataForBranch(distance, MapScreen.BranchSelection.LeftBranch, saveManager);
			var rightBranch = MapSection.GetMapNodeDataForBranch(distance, MapScreen.BranchSelection.RightBranch, saveManager);
			var centralRewards = MapSection.ExtractSharedMapNodeData(leftBranch, rightBranch, maxCentralRewards);
			foreach(var center in centralRewards)
			{
				results.Add(center.data);
			}
		}
	}

	/// <summary>
	/// Scans the battle rewards at both of the region's distances; when more than one region
	/// mutator reward is found, the last one scanned wins. It returns false with a null result when
	/// none is found.
	/// </summary>
	public static bool TryGetMutatorForRegion(int regionIndex, SaveManager saveManager, out MutatorData result)
	{
		RunData runData = saveManager.GetRunData();
		result = null;
		int minDistance = GetRegionStartDistance(regionIndex);
		int maxDistance = GetRegionEndDistance(regionIndex);
		for (int distance = minDistance; distance <= maxDistance; distance++)
		{
			var nodeDistanceData = runData.GetDistanceData(distance);
			var rewards = nodeDistanceData.GetBattleRewards(saveManager, false, true);
			if (rewards == null) continue;
			foreach (var reward in rewards)
			{
				if (reward is RegionMutatorRewardData regionMutatorReward)
				{
					result = regionMutatorReward.GetData();
				}
			}
		}
		return result != null;
	}

	/// <summary>
	/// Picks the override from the configuration with the highest reached NumBattlesCompleted
	/// threshold that has a non-null override. Example: thresholds 0 (override A), 3 (none) and 6
	/// (override B) with 5 battles completed skip 6 as unreached and 3 as empty, returning A.
	/// </summary>
	public static bool TryGetTreasureCharacterOverride(SaveManager saveManager, out CharacterData result)
	{
		RunData runData = saveManager.GetRunData();
		RunState runState = saveManager.GetRunState();
		RegionRunData regionRunData = runData.RegionRunData;
		result = null;

		// The sort works on a copy so the configured list keeps its order.
		var configSorted = new List<RegionRunData.RunDistanceConfigurationData>(runData.RegionRunData.RunDistanceMutators);
		configSorted.Sort(new Comparison<RegionRunData.RunDistanceConfigurationData>((i, j) => { return i.NumBattlesCompleted.CompareTo(j.NumBattlesCompleted); }));

		var numBattlesCompleted = runState.GetNumBattlesCompleted();
		for (var i = configSorted.Count - 1; i >= 0; i--)
		{
			var treasureCherubOverride = configSorted[i].TreasureCherubOverride;
			if (treasureCherubOverride != null && numBattlesCompleted >= configSorted[i].NumBattlesCompleted)
			{
				result = treasureCherubOverride;
				break;
			}
		}

		return result != null;
	}

	/// <summary>
	/// Grants, as relics not already held, the mutators of configurations whose threshold equals
	/// the current battles-completed count exactly. A count that jumps past a threshold never
	/// grants it, so this must run after each single increment.
	/// </summary>
	public static void AddRunDistanceMutators(SaveManager saveManager)
	{
		RunData runData = saveManager.GetRunData();
		RunState runState = saveManager.GetRunState();
		if (!runData.RegionRunData.IsRegionRun) return;
		int numBattlesCompleted = runState.GetNumBattlesCompleted();
		foreach (RegionRunData.RunDistanceConfigurationData runDistanceConfigurationData in runData.RegionRunData.RunDistanceMutators)
		{
			if (runDistanceConfigurationData.NumBattlesCompleted == numBattlesCompleted)
			{
				foreach (MutatorData item in runDistanceConfigurationData.Mutators)
				{
					if (!saveManager.GetHasRelic(item))
					{
						saveManager.AddRelic(item);
					}
				}
			}
		}
	}

	/// <summary>
	/// Chooses a trial list with the same latest-reached-threshold search as
	/// TryGetTreasureCharacterOverride, then sets up a random trial from it at the current distance
	/// with a reward index from RandomManager.Range. It returns early outside a region run or when
	/// no list applies.
	/// </summary>
	public static void GenerateTrialBasedOnRunDistance(SaveManager saveManager)
	{
		RunData runData = saveManager.GetRunData();
		RegionRunData regionRunData = runData.RegionRunData;
		RunState runState = saveManager.GetRunState();
		if (!regionRunData.IsRegionRun) return;
		int numBattlesCompleted = runState.GetNumBattlesCompleted();
		TrialDataList trialDataList = null;
		List<RegionRunData.RunDistanceConfigurationData> list = new List<RegionRunData.RunDistanceConfigurationData>(runData.RegionRunData.RunDistanceMutators);

		list.Sort(new Comparison<RegionRunData.RunDistanceConfigurationData>((i, j) => { return i.NumBattlesCompleted.CompareTo(j.NumBattlesCompleted); }));

		for (int j = list.Count - 1; j >= 0; j--)
		{
			TrialDataList availableTrials = list[j].AvailableTrials;
			if (availableTrials != null && numBattlesCompleted >= list[j].NumBattlesCompleted)
			{
				trialDataList = availableTrials;
				break;
			}
		}
		if (trialDataList == null) return;
		saveManager.GetScenarioData(numBattlesCompleted);
		TrialData randomTrialDataFromList = saveManager.GetRandomTrialDataFromList(trialDataList, saveManager.GetAllGameData());
		int currentDistance = saveManager.GetCurrentDistance();
		// When no trial is drawn, a trial with an empty ID and reward index 0 is still set up at
		// this distance.
		if (randomTrialDataFromList == null)
		{
			saveManager.SetupTrial(string.Empty, currentDistance, 0);
			return;
		}
		int range = RandomManager.Range(0, randomTrialDataFromList.RewardList.Count, RngId.Trials);
		saveManager.SetupTrial(randomTrialDataFromList.GetID(), currentDistance, range);
	}


	/// <summary>
	/// Linear search over each region's distance range; distance 0, negative distances and
	/// distances past the last region return -1. Example: distance 4 falls in 3–4, giving region 1.
	/// </summary>
	public static int GetRegionIndex(SaveManager saveManager, int distance)
	{
		var regionRunData = saveManager.GetRunData().RegionRunData;
		for (int i = 0; i < regionRunData.NumSelectableRegions; i++)
		{
            if (distance >= GetRegionStartDistance(i) && distance <= GetRegionEndDistance(i))
			{
				return i;
            }
		}
		return -1;
	}

	/// <summary>
	/// Steps the battle count one at a time rather than setting it, so AddRunDistanceMutators sees
	/// every count in between and grants each threshold's mutators. A target at or below the
	/// current count changes nothing.
	/// </summary>
	public static void Cheat_SetNumBattlesCompleted(SaveManager saveManager, int numBattlesCompleted)
	{
		RunState runState = saveManager.GetRunState();
		int numStepsNeeded = numBattlesCompleted - runState.GetNumBattlesCompleted();
		for (int i = 0; i < numStepsNeeded; i++)
		{
			runState.IncrementNumBattlesCompleted();
			RegionRunSetupHelper.AddRunDistanceMutators(saveManager);
		}
	}

	/// <summary>
	/// Advances one battle: it raises the count, grants distance mutators and generates a trial. If
	/// the distance before the step was a region selection distance, it also progresses the region
	/// run.
	/// </summary>
	public static void Cheat_NextNode(SaveManager saveManager, GameStateManager gameStateManager)
	{
		var preCurrentDistance = saveManager.GetCurrentDistance();
		RunState runState = saveManager.GetRunState();
		runState.IncrementNumBattlesCompleted();
		RegionRunSetupHelper.AddRunDistanceMutators(saveManager);
		RegionRunSetupHelper.GenerateTrialBasedOnRunDistance(saveManager);
		if (RegionRunSetupHelper.IsRegionSelectionRequiredForDistance(preCurrentDistance))
		{
			// The region is looked up from the distance just before the selection distance, so 3
			// gives distance 2 and region 0. At distance 1 this yields 0, which belongs to no
			// region, so no mutator is added but the run still progresses.
			int distanceToUse = preCurrentDistance - 1;
			int regionIndex = RegionRunSetupHelper.GetRegionIndex(saveManager, distanceToUse);
			if (regionIndex != -1)
			{
				RegionRunSetupHelper.TryGetMutatorForRegion(regionIndex, saveManager, out var mutator);
				if (mutator != null && !saveManager.GetHasRelic(mutator))
				{
					saveManager.AddRelic(mutator);
				}
			}
			gameStateManager.ProgressRegionRun();
		}
	}

	/// <summary>
	/// In each unvisited region, swaps any node that sits at the same index on both branches of a
	/// two-branch distance for its configured upgrade node. It goes through ReplaceMajorReward so
	/// merchant relic rewards follow the swap.
	/// </summary>
	public static void Cheat_UpgradeAllMajorNodes(SaveManager saveManager)
	{
		var runData = saveManager.GetRunData();
		var regionRunData = runData.RegionRunData;
		var runState = saveManager.GetRunState();
		for (int regionIndex = 0; regionIndex < regionRunData.NumSelectableRegions; regionIndex++)
		{
			if (!saveManager.HasRegionBeenVisited(regionIndex))
			{
				var startDistance = RegionRunSetupHelper.GetRegionStartDistance(regionIndex);
				var endDistance = RegionRunSetupHelper.GetRegionEndDistance(regionIndex);
				for (int distance = startDistance; distance <= endDistance; ++distance)
				{
					var node = runState.GetNodeStateAtDistance(distance);
					if (node == null) continue;
					if (node.mapNodes.Count == 2)
					{
						var left = node.mapNodes[0];
						var right = node.mapNodes[1];
						for (int nodeIndex = 0; nodeIndex < left.Nodes.Count; ++nodeIndex)
						{
							var nodeData = left.Nodes[nodeIndex];
							foreach (RegionRunData.RegionNodeUpgradeData regionNodeUpgradeData in regionRunData.RegionNodeUpgrades)
							{
								if (nodeData == regionNodeUpgradeData.SourceNode)
								{
									if (nodeIndex < left.Nodes.Count
										&& nodeIndex < right.Nodes.Count
										&& left.Nodes[nodeIndex] == right.Nodes[nodeIndex])
									{
										RegionRunSetupHelper.ReplaceMajorReward(left, right, distance, nodeIndex,
											regionNodeUpgradeData.UpgradeNode, saveManager);
									}
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Replaces the node at nodeIndex on both branch groups. An old merchant first has its
	/// pregenerated relic rewards removed for branches 0 and 1 at each reward slot. A new merchant
	/// then gets rewards pregenerated for both branches and every slot, once with the default call
	/// and once with true as the last argument.
	/// </summary>
	public static void ReplaceMajorReward(
		NodeState.BranchGroup leftBranchGroup,
		NodeState.BranchGroup rightBranchGroup,
		int distance,
		int nodeIndex,
		MapNodeData replacement,
		SaveManager saveManager)
	{
		var oldReward = leftBranchGroup.Nodes[nodeIndex];
		if (oldReward is MerchantData oldMerchant)
		{
			for (int i = 0; i < oldMerchant.GetNumRewards(); i++)
			{
				saveManager.RemovePregeneratedRelicReward(oldMerchant,
					new RewardState.Location(distance, 0, i));
				saveManager.RemovePregeneratedRelicReward(oldMerchant,
					new RewardState.Location(distance, 1, i));
			}
		}

		leftBranchGroup.Replace(replacement, nodeIndex);
		rightBranchGroup.Replace(replacement, nodeIndex);

		if (replacement is MerchantData newMerchant)
		{
			for (int i = 0; i < newMerchant.GetNumRewards(); i++)
			{
				newMerchant.GetReward(i).RewardData.PregenerateRelicRewards(newMerchant,
					new RewardState.Location(distance, 0, i),
					saveManager);
				newMerchant.GetReward(i).RewardData.PregenerateRelicRewards(newMerchant,
					new RewardState.Location(distance, 0, i),
					saveManager, true);
				newMerchant.GetReward(i).RewardData.PregenerateRelicRewards(newMerchant,
					new RewardState.Location(distance, 1, i),
					saveManager);
				newMerchant.GetReward(i).RewardData.PregenerateRelicRewards(newMerchant,
					new RewardState.Location(distance, 1, i),
					saveManager, true);
			}
		}
	}
}
