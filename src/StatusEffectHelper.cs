/*
 * Merges a card's own status effect stacks with those from its upgrades into a new list, and finds
 * an effect's position in a display list. Entries combine only when both the id and the
 * permanent-upgrade flag match. Counts are clamped at zero as they accumulate, and entries left at
 * zero are dropped at the end.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;


public static class StatusEffectHelper
{
	// Deep copies StatusEffectStackData object.
	private static StatusEffectStackData CopyStackData(StatusEffectStackData original)
	{
		return new StatusEffectStackData
		{
			statusId = original.statusId,
			count = original.count,
			fromPermanentUpgrade = original.fromPermanentUpgrade,
		};
	}

	/// <summary>
	/// Returns the first entry with the same id and permanent-upgrade flag. The result is the
	/// list's own object, so the caller edits it in place.
	/// </summary>
	private static bool TryGetStatusEffect(this List<StatusEffectStackData> list, in StatusEffectStackData inEffect, out StatusEffectStackData outData)
	{
		foreach (var effect in list)
		{
			if (effect.statusId == inEffect.statusId && effect.fromPermanentUpgrade == inEffect.fromPermanentUpgrade)
			{
				outData = effect;
				return true;
			}
		}
		outData = default;
		return false;
	}

	/// <summary>
	/// A null list is skipped, but sourceEffects must not be null. Example: list holds decay 2 and
	/// decay -3 is added, giving max(-1, 0) = 0; the entry stays until MergeStatusEffectDatas
	/// removes it.
	/// </summary>
	private static void AddStatusEffectDatas(this List<StatusEffectStackData> list, List<StatusEffectStackData> sourceEffects)
	{
		if (list != null)
		{
			foreach (var upgradeEffect in sourceEffects)
			{
				if (list.TryGetStatusEffect(upgradeEffect, out var newData))
				{
					newData.count += upgradeEffect.count;
					newData.count = Mathf.Max(newData.count, 0);
				}
				else
				{
					var hunk = CopyStackData(upgradeEffect);
					hunk.count = Mathf.Max(hunk.count, 0);
					list.Add(hunk);
				}
			}
		}
	}

	public static List<StatusEffectStackData> MergeStatusEffectDatas(bool applyDuality, List<StatusEffectStackData> originalEffects = null, List<CardUpgradeState> upgradeEffects = null)
	{
		var resultData = new List<StatusEffectStackData>();
		
		// Add original effects
		if (originalEffects != null)
		{
			resultData.AddStatusEffectDatas(originalEffects);
		}

		// Add upgrade effects
		if (upgradeEffects != null)
		{
			// One pooled list is cleared and reused for each upgrade, and it goes back to the pool
			// when the using scope ends.
			using var _ = LansaLix.GenericPools.GetList<StatusEffectStackData>(out var cachedList);
			foreach (CardUpgradeState unfortunatelyNamedUpgradeState in upgradeEffects)
			{
				cachedList.Clear();
				unfortunatelyNamedUpgradeState.GetStatusEffectUpgradesCopy(cachedList);
				// Doubling happens before merging, so only upgrade counts are doubled, never the
				// original effects.
				if (applyDuality)
				{
					var statusEffectManager = AllGameManagers.Instance?.GetStatusEffectManager();
					foreach (var statusEffectData in cachedList)
					{
						if (StatusEffectDualityState.IsStatusEffectedByDuality(statusEffectData.statusId, statusEffectManager))
						{
							statusEffectData.count *= 2;
						}
					}
				}
				resultData.AddStatusEffectDatas(cachedList);
			}
		}

		// Remove empty entries
		for (var i = resultData.Count - 1; i >= 0; i--)
		{
			if (resultData[i].count <= 0)
			{
				resultData.RemoveAt(i);
			}
		}
		return resultData;
	}
	
	// General utility.
	public static int GetDisplayOrder(this List<StatusEffectData> data, string id)
	{
		// Returns -1 when no entry has the id, as List.FindIndex does.
		return data.FindIndex(status => status.GetStatusId() == id);
	}
}
