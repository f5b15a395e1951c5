using System;
using LansaLix;
using UnityEngine;

/// <summary>
/// A variant of Relic that Daisy can only have one of at a time. Made for easier analytics.
/// </summary>
public sealed class SoulData : RelicData, IUnlockableData, IHasUnlockCriteria, IDataID, IHasRarity
{
	public enum SoulType
	{
		None,
		Artifact,
		Unit,
		Spell
	}

	/// <summary>
	/// Higher TierLevel means better.
	/// </summary>
	[SerializeField]
	private int tierLevel;

	/// <summary>
	/// Only randomly draftable if associated class is present
	/// </summary>
	[SerializeField]
	private ClassData linkedClass;

	/// <summary>
	/// Progression requirement to be drafted as a linked class trinket
	/// </summary>
	[SerializeField]
	private int unlockLevel;

	[SerializeField]
	private SoulData nextTier;

	/// <summary>
	/// For rendering in the Bio
	/// </summary>
	[SerializeField]
	private Sprite soulTypeIcon;

	/// <summary>
	/// Just for custom unlock criteria. Normal Souls should use the parent Relic/Legacy's unlock criteria as progress counts toward individual unlocks like TIER2. This is exclusively for Souls with unique unlock conditions
	/// </summary>
	[SerializeField]
	private UnlockCriteria unlockData = new UnlockCriteria();

	[SerializeField]
	private DLC requiredDLC;

	/// <summary>
	/// Run distance range in which this Soul may be drafted; both zero means no restriction
	/// </summary>
	[SerializeField]
	private int draftMinDistanceAllowed;

	[SerializeField]
	private int draftMaxDistanceAllowed;

	public override string RelicTypeKey => "RelicType_Soul";

	public int GetTierLevel()
	{
		return tierLevel;
	}

	public bool IsClassSpecific()
	{
		return linkedClass != null;
	}

	public ClassData GetLinkedClass()
	{
		return linkedClass;
	}

	public string GetLinkedClassID()
	{
		return linkedClass?.GetID() ?? string.Empty;
	}

	public int GetUnlockLevel()
	{
		return unlockLevel;
	}

	public UnlockCriteria GetUnlockCriteria()
	{
		// The tier is written onto the criteria on every call, so it always matches this Soul's
		// serialized tier.
		unlockData.TierLevel = tierLevel;
		return unlockData;
	}

	public bool HasUnlockCondition()
	{
		return unlockData.GetUnlockCondition() != MetagameSaveData.TrackedValue.None;
	}

	/// <summary>
	/// Either a higher tier of this Soul or null if this is the top tier Soul
	/// </summary>
	public SoulData GetNextTier()
	{
		return nextTier;
	}

	public Sprite GetSoulTypeIcon()
	{
		return soulTypeIcon;
	}

	public CollectableRarity GetRarity()
	{
		return CollectableRarity.Common;
	}

	public DLC GetRequiredDLC()
	{
		return requiredDLC;
	}

	public bool CanDraftAtRunDistance(int distance)
	{
		// When both bounds are zero there is no check. Otherwise the range is inclusive: for
		// example, min 2 and max 5 allow distances 2 through 5.
		if(draftMinDistanceAllowed == 0 && draftMaxDistanceAllowed == 0)
			return true;

		if(distance < draftMinDistanceAllowed)
			return false;

		if(distance > draftMaxDistanceAllowed)
			return false;

		return true;
	}

	public SoulType GetSoulType()
	{
		// No effects means no type. Effects with no unit or spell card upgrade count as Artifact.
		if (GetEffects().Count <= 0)
			return SoulType.None;

		foreach (RelicEffectData item in GetEffects())
		{
			// Only card upgrade effects decide Unit or Spell, and the first matching card type
			// wins.
			if (TypeNameCache.GetType(item.GetEffectClassName()) != typeof(RelicEffectCardUpgrade))
				continue;
			if (item.GetParamCardType() == CardType.Monster)
				return SoulType.Unit;
			if (item.GetParamCardType() == CardType.Spell)
				return SoulType.Spell;
		}
		return SoulType.Artifact;
	}

	public CardUpgradeData GetSoulCardUpgrade()
	{
		// Returns the upgrade of the first effect whose card type is Monster or Spell, or null
		// when there is none.
		foreach (RelicEffectData item in GetEffects())
		{
			if (item.GetParamCardType() == CardType.Monster || item.GetParamCardType() == CardType.Spell)
				return item.GetParamCardUpgradeData();
		}
		return null;
	}

	public bool TryGetHigherUnlockedTier(SaveManager saveManager, out SoulData higherTier)
	{
		higherTier = null;
		var tempNextTier = GetNextTier();
		// Walks the whole chain and keeps the last unlocked tier, so a locked tier in between
		// still yields the highest unlocked one. The walk stops at the first hidden tier.
		while (tempNextTier != null && !tempNextTier.IsHidden)
		{
			if (saveManager.GetMetagameSave().HasUnlockedSoul(tempNextTier.GetID()))
			{
				higherTier = tempNextTier;
			}
			tempNextTier = tempNextTier.GetNextTier();
		}
		return higherTier != null;
	}

	public bool TierSetUsesUnlockCondition(MetagameSaveData.TrackedValue valueType)
	{
		if (unlockData.GetUnlockCondition() == valueType)
		{
			return true;
		}
		// None defers to the next tier, so the chain above is searched. Any other
		// condition ends the search.
		if (unlockData.GetUnlockCondition() == MetagameSaveData.TrackedValue.None)
		{
			return GetNextTier()?.TierSetUsesUnlockCondition(valueType) ?? false;
		}
		return false;
	}
	
	public int GetRemainingUnlockProgress(int currentProgress)
	{
		// Negative progress reports nothing remaining.
		if (currentProgress < 0)
		{
			return 0;
		}
		
		var dataValue = unlockData.GetParamInt();
		// For example, a target of 10 with progress 7 leaves 3, and progress past the target
		// clamps to 0.
		return Math.Max(0, dataValue - currentProgress);
	}

	public bool Equals(SoulData other)
	{
		if (other == null)
			return false;
		
		// Two Souls are equal when their IDs match.
		return GetID() == other.GetID();
	}
}
