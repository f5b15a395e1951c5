/*
 * Asset listing enhancers as a reward pool. GetAllChoices refills the caller's list with every
 * entry. GetFilteredChoices hands the list to PoolRewardData's shared filter with the Enhancer
 * rarity ticket type and no pool-specific reduction.
 */
using System;
using System.Collections.Generic;
using Malee;
using LansaLix;
using UnityEngine;
using Object = UnityEngine.Object;

[CreateAssetMenu(fileName = "EnhancerPool", menuName = "Hades/EnhancerPool", order = 2212)]
public sealed class EnhancerPool : ScriptableObject, PoolRewardData.IRewardPool<EnhancerData> {
	[SerializeField, Reorderable(elementNameProperty = "Enhancer")]
	RelicDataList relicDataList = new RelicDataList();

	/// <summary>
	/// The caller's list is cleared first, so anything already in it is lost.
	/// </summary>
	public List<EnhancerData> GetAllChoices(List<EnhancerData> allChoices) {
		allChoices.Clear();
		allChoices.AddRange(relicDataList);
		return allChoices;
	}

	public List<EnhancerData> GetFilteredChoices(PoolRewardData.RandomChoiceData randomChoiceData = null) {
		return PoolRewardData.GetFilteredChoices(new PoolRewardData.RandomChoiceParameters<EnhancerData> {
			list = relicDataList, randomChoiceData = randomChoiceData, rarityTicketType = RarityTicketType.Enhancer
		});
	}

	[Serializable]
	class RelicDataList : ReorderableArray<EnhancerData> {
	}
}
