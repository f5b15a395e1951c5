/*
 * Upgrades one major reward node in each region the player has not yet visited. For every distance
 * in such a region, it looks for nodes that appear at the same index in both branch groups and
 * that match a source node in the run's upgrade table. It collects them as candidates, picks one
 * at random and has RegionRunSetupHelper replace it in both groups. The grant callbacks fire once
 * after all regions are handled, whether or not anything was upgraded.
 */
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine.Serialization;

public class RegionRewardUpgradeRewardData : GrantableRewardData
{
	/// <summary>
	/// One candidate upgrade, holding enough position data for ReplaceMajorReward to rewrite both
	/// branch groups at the same slot.
	/// </summary>
	struct AvailableRegionRewardUpgrade
	{
		public MapNodeData sourceNode;
		public MapNodeData upgradeNode;
		public int distance;
		public NodeState.BranchGroup branchGroup;
		public int nodeIndex;
		public NodeState nodeState;
	}

	public override void GrantReward(GrantParams grantParams)
	{
		// Without core managers the method returns before either callback is invoked.
		if (grantParams.coreGameManagers == null)
			return;

		Log.Info(LogGroups.Gameplay, "Granted reward for upgrading region nodes.");

		SaveManager saveManager = grantParams.coreGameManagers.GetSaveManager();
		RegionRunData regionRunData = saveManager.GetRunData().RegionRunData;
		RunState runState = saveManager.GetRunState();

		for (int regionIndex = 0; regionIndex < regionRunData.NumSelectableRegions; regionIndex++)
		{
			if (!saveManager.HasRegionBeenVisited(regionIndex))
			{
				using (GenericPools.GetList(out List<AvailableRegionRewardUpgrade> availableUpgrades))
				{
					int start = RegionRunSetupHelper.GetRegionStartDistance(regionIndex);
					int end = RegionRunSetupHelper.GetRegionEndDistance(regionIndex);
					// Both ends are inclusive, so every distance from the region's start through
					// its end is checked.
					for (int distance = start; distance <= end; distance++)
					{
						runState.GetNumBranchesAtDistance(distance);
						NodeState nodeState = runState.GetNodeStateAtDistance(distance, canBeFinalSection: false);
						if (nodeState != null && nodeState.mapNodes.Count == 2) // 2 of these needed if we're curr picking map nodes
						{
							NodeState.BranchGroup branchGroup = nodeState.mapNodes[0];
							NodeState.BranchGroup secondBranchGroup = nodeState.mapNodes[1];
							for (int nodeIndex = 0; nodeIndex < branchGroup.Nodes.Count; nodeIndex++)
							{
								MapNodeData node = branchGroup.Nodes[nodeIndex];
								foreach (RegionRunData.RegionNodeUpgradeData upgradeData in regionRunData.RegionNodeUpgrades)
								{
									// A node qualifies only when the second group holds the same
									// node at the same index. A node matching several upgrade
									// entries adds one candidate per entry, which weights the
									// random pick toward it.
									if (node == upgradeData.SourceNode && nodeIndex < branchGroup.Nodes.Count && nodeIndex < secondBranchGroup.Nodes.Count
										&& branchGroup.Nodes[nodeIndex] == secondBranchGroup.Nodes[nodeIndex])
									{
										AvailableRegionRewardUpgrade potentialUpgrade = new AvailableRegionRewardUpgrade
										{
											sourceNode = node,
											upgradeNode = upgradeData.UpgradeNode,
											distance = distance,
											branchGroup = branchGroup,
											nodeIndex = nodeIndex,
											nodeState = nodeState
										};
										availableUpgrades.Add(potentialUpgrade);
									}
								}
							}
						}
					}

					// At most one upgrade is applied per region. A region with no candidates is
					// left unchanged.
					if (availableUpgrades.Count > 0)
					{
						AvailableRegionRewardUpgrade chosenUpgrade = availableUpgrades.RandomElement(RngId.Rewards);
						RegionRunSetupHelper.ReplaceMajorReward(
							chosenUpgrade.nodeState.mapNodes[0],
							chosenUpgrade.nodeState.mapNodes[1],
							chosenUpgrade.distance,
							chosenUpgrade.nodeIndex,
							chosenUpgrade.upgradeNode,
							saveManager);

						Log.Debug(LogGroups.Gameplay,
							$"Upgraded {chosenUpgrade.sourceNode.name} node at distance {chosenUpgrade.distance}, region {regionIndex}");
					}
				}
			}
		}

		grantParams.rewardGrantedCallback?.Invoke(new GrantResult(null, "RegionRewardNodeUpgrade", "RegionRewardNodeUpgrade"));
		grantParams.interactionCompleteCallback?.Invoke();
	}
}
