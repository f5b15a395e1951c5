/*
 * Asset holding a list of reward data, exposed read-only as the same list instance rather than a
 * copy.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "RewardPool", menuName = "Hades/RewardPool", order = 2214)]
public sealed class RewardPool : ScriptableObject {
	[SerializeField] List<RewardData> rewardDataList = new List<RewardData>();

	public IReadOnlyList<RewardData> GetRewardDatas() => rewardDataList;
}
