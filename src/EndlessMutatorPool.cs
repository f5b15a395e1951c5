/*
 * Asset holding a plain list of endless mutators for reward rolls. GetAllChoices refills a
 * caller's list with every entry. GetFilteredChoices ignores its argument and returns a new copy
 * of the whole list.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "EndlessMutatorPool", menuName = "Hades/EndlessMutatorPool", order = 2213)]
public sealed class EndlessMutatorPool : ScriptableObject, PoolRewardData.IRewardPool<EndlessMutatorData> {
	[SerializeField] List<EndlessMutatorData> relicDataList = new List<EndlessMutatorData>();

	public List<EndlessMutatorData> GetAllChoices(List<EndlessMutatorData> allChoices) {
		allChoices.Clear();
		allChoices.AddRange(relicDataList);
		return allChoices;
	}

	public List<EndlessMutatorData> GetFilteredChoices(PoolRewardData.RandomChoiceData randomChoiceData = null) {
		return new List<EndlessMutatorData>(relicDataList);
	}
}
