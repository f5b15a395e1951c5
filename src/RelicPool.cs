/*
 * Asset listing collectable relics and filtering them for random rewards. GetFilteredChoices
 * builds a reduction that depends on save state and passes it, with the Relic rarity ticket type,
 * to PoolRewardData's shared filter. Contains and FindRelic search the same list. The FTUE step
 * calls Contains on a second RelicPool taken from balance data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Malee;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[CreateAssetMenu(fileName = "RelicPool", menuName = "Hades/RelicPool", order = 2211)]
public sealed class RelicPool : ScriptableObject, PoolRewardData.IRewardPool<CollectableRelicData> {
	[SerializeField, Reorderable(elementNameProperty = "Blessing")]
	RelicDataList relicDataList = new RelicDataList();

	/// <summary>
	/// When set, relics the save manager reports as reserved can still be rolled, except on
	/// rerolls.
	/// </summary>
	[SerializeField] bool allowRollingDuplicates;

	public List<CollectableRelicData> GetAllChoices(List<CollectableRelicData> allChoices) {
		allChoices.Clear();
		allChoices.AddRange(relicDataList);
		return allChoices;
	}

	public List<CollectableRelicData> GetFilteredChoices(PoolRewardData.RandomChoiceData randomChoiceData = null) {
		PoolRewardData.ReductionDelegate<CollectableRelicData> initialReduction = (listQuery, saveManager) => {
			if (saveManager != null) {
				// Until the FTUE scenario has been seen, choices are narrowed to the FTUE blessing
				// pool unless the caller asks to ignore it.
				bool ignoreFtuePool = randomChoiceData?.ignoreFtuePool ?? false;

				if (!saveManager.GetHasSeenFtueScenario() && !ignoreFtuePool) {
					RelicPool blessingPool = saveManager.GetBalanceData().GetFtueBlessingPool();

					if (blessingPool != null) {
						listQuery = listQuery.Where(relic => blessingPool.Contains(relic));
					}
					else {
						Log.Warning(LogGroups.AssetLoading, "Could not find FTUE blessing pool to load from.");
					}
				}

				// Computed once per filtering call. For example, even with duplicates allowed, a
				// reroll still removes reserved relics.
				bool allowDuplicate = allowRollingDuplicates && (randomChoiceData == null || !randomChoiceData.isFromReroll);

				listQuery = listQuery.Where(relic => allowDuplicate || !saveManager.IsRelicReserved(relic.GetID()));

				listQuery = listQuery.Where(relic => saveManager.IsDlcEnabledForCurrentRun(relic.GetRequiredDLC()));
			}
			else {
				// Without a save manager nothing is removed, and the query is returned unfiltered
				// after logging.
				Log.Error(LogGroups.AssetLoading, "We can't actually get relic pool rewards if the save manager is null!");
			}

			return listQuery;
		};

		return PoolRewardData.GetFilteredChoices(new PoolRewardData.RandomChoiceParameters<CollectableRelicData> {
			list = relicDataList, randomChoiceData = randomChoiceData, initialReduction = initialReduction, rarityTicketType = RarityTicketType.Relic
		});
	}

	public bool Contains(CollectableRelicData otherRelic) {
		foreach (var relic in relicDataList) {
			if (relic == otherRelic) {
				return true;
			}
		}

		return false;
	}

	public CollectableRelicData FindRelic(string relicID) {
		foreach (var relic in relicDataList) {
			if (relic != null && relic.GetID() == relicID) {
				return relic;
			}
		}

		return null;
	}

	[Serializable]
	class RelicDataList : ReorderableArray<CollectableRelicData> {
	}
}
