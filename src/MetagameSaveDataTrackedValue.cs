/*
 * Extension methods that sort MetagameSaveData.TrackedValue members into groups: whether their
 * progress is displayed, whether the tutorial cap applies to them, and whether their integer value
 * falls in a fixed band. EnumValues is a single shared EnumValuesCache for the enum.
 */
using UnityEngine;

public static class MetagameSaveDataTrackedValue
{
	public static readonly EnumValuesCache<MetagameSaveData.TrackedValue> EnumValues = new EnumValuesCache<MetagameSaveData.TrackedValue>();

	public static bool ShouldDisplayProgress(this MetagameSaveData.TrackedValue trackedValue)
	{
		// Only None and DefeatedTrueFinalBoss hide progress; every other member returns true.
		if (trackedValue == MetagameSaveData.TrackedValue.None || trackedValue == MetagameSaveData.TrackedValue.DefeatedTrueFinalBoss)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// The three Lifemother tier kills and None are left out of the tutorial cap.
	/// </summary>
	public static bool ShouldFtueCapProgress(this MetagameSaveData.TrackedValue trackedValue)
	{
		if (trackedValue == MetagameSaveData.TrackedValue.None || 
			trackedValue == MetagameSaveData.TrackedValue.KillLifemotherTier1 ||
			trackedValue == MetagameSaveData.TrackedValue.KillLifemotherTier2 ||
			trackedValue == MetagameSaveData.TrackedValue.KillLifemotherTier3)
		{
			return false;
		}
		return true;
	}

	public static bool IsSoulDifficultyTierTrackedValue(this MetagameSaveData.TrackedValue trackedValue)
	{
		// Compares the enum's integer value against the band 100 to 195, with bounds as
		// CoreUtil.INRANGE defines them.
		return CoreUtil.INRANGE((int)trackedValue, 100, 195);
	}
}
