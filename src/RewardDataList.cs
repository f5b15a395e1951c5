/*
 * Asset holding a list of reward data, created from the editor menu.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Hades/Rewards/RewardDataList")]
public class RewardDataList : ScriptableObject {
	public List<RewardData> Rewards;
}
