/*
 * Asset listing souls as a reward pool. GetFilteredChoices drops hidden souls and those SoulHelper
 * reports as locked. It then hands the rest to PoolRewardData's shared filter with the Relic
 * rarity ticket type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Malee;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[CreateAssetMenu(fileName = "SoulPool", menuName = "Hades/SoulPool", order = 2211)]
public sealed class SoulPool : ScriptableObject, PoolRewardData.IRewardPool<SoulData> {
	[SerializeField, Reorderable(elementNameProperty = "Soul")]
	RelicDataList relicDataList = new RelicDataList();

	public List<SoulData> GetAllChoices(List<SoulData> allChoices) {
		allChoices.Clear();
		allChoices.AddRange(relicDataList);
		return allChoices;
	}

	public List<SoulData> GetFilteredChoices(PoolRewardData.RandomChoiceData randomChoiceData = null) {
		PoolRewardData.ReductionDelegate<SoulData> initialReduction = (listQuery, saveManager) => {
			if (saveManager != null) {
				listQuery = listQuery.Where(soul => !soul.IsHidden);
				listQuery = listQuery.Where(soul => SoulHelper.HasUnlockedSoul(soul, saveManager));
			}
			else { 
				// Without a save manager the souls are left unfiltered and only an error is
				// logged.
				Log.Error(LogGroups.AssetLoading, "We can't actually get soul pool rewards if the save manager is null!");
			}

			return listQuery;
		};

		return PoolRewardData.GetFilteredChoices(new PoolRewardData.RandomChoiceParameters<SoulData> { list = relicDataList, randomChoiceData = randomChoiceData,  initialReduction = initialReduction, rarityTicketType = RarityTicketType.Relic });
	}

	public bool Contains(SoulData otherRelic) {
		foreach (var relic in relicDataList) {
			if (relic == otherRelic) {
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// The first matching entry wins, and the result is null when no entry has the ID.
	/// </summary>
	public SoulData FindRelic(string relicID) {
		foreach (var relic in relicDataList) {
			if (relic != null && relic.GetID() == relicID) {
				return relic;
			}
		}

		return null;
	}

	/// <summary>
	/// Counts every entry with the ID, so a soul listed several times counts once per listing. Null
	/// entries are skipped.
	/// </summary>
	public int CountRelic(string relicID) {
		int count = 0;

		foreach (var relic in relicDataList) { 
			if (relic != null && relic.GetID() == relicID) { 
				count++;
			}
		}
		
		return count;
	}

	[Serializable]
	class RelicDataList : ReorderableArray<SoulData> {
	}
}
