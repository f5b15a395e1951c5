/*
 * Holds the settings for one status effect as a Unity-serialized object. These are its id and
 * state name, icon and sound names, and visual effects for being added, persisting, triggering,
 * removal and being hit. It also holds the stages at which it triggers, removal and propagation
 * flags, display switches and four generic parameters. Every member is a serialized field read
 * back through a getter that returns the stored value, and ShowStackCount is the only getter that
 * combines two fields. Other code finds this data by its id: the duality check reads its display
 * category, and StatusEffectHelper.GetDisplayOrder finds its position in a list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class StatusEffectData
{
	/// <summary>
	/// Byte-backed. Unity stores serialized enum fields by numeric value, so inserting or
	/// reordering members changes what existing assets mean. StatusEffectDualityState counts
	/// Positive and Negative effects as affected by duality, but not Persistent or Ability.
	/// </summary>
	public enum DisplayCategory : byte
	{
		Positive,
		Negative,
		Persistent,
		Ability
	}

	/// <summary>
	/// Also byte-backed and stored by numeric value, so new members belong at the end. None is the
	/// default for the primary stage.
	/// </summary>
	public enum TriggerStage : byte
	{
		None,
		OnCombatTurnInert,
		OnPreMovement,
		OnPreAttacked,
		OnAttacked,
		OnPreAttacking,
		OnPostCombatRegen,
		OnPostCombatPoison,
		OnAmbush,
		OnRelentless,
		OnMultistrike,
		OnAttractDamage,
		OnCombatTurnDazed,
		OnPostRoomCombat,
		OnAttackTargetModeRequested,
		OnMonsterTeamTurnBegin,
		OnDeath,
		OnPostAttacking,
		OnPreCharacterTrigger,
		OnPreAttackedSpellShield,
		OnPreAttackedDamageShield,
		OnCombatTurnSpark,
		OnPreAttackedArmor,
		OnPreAttackedFragile,
		OnPreEaten,
		OnPostEaten,
		OnAlmostPostRoomCombat,
		OnHealed,
		OnPreFlatDamageIncrease,
		OnHit,
		OnPostSpawn,
		OnPreAttackedLifeLink,
		OnPreAttackedTitanSkin
	}

	public enum VFXDisplayType
	{
		Default,
		LastStack
	}

	[SerializeField]
	private string statusEffectStateName;

	/// <summary>
	/// This is the key that StatusEffectManager.GetStatusEffectDataById matches, as the duality
	/// check does, and that GetDisplayOrder searches a list for.
	/// </summary>
	[SerializeField]
	private string statusId;

	[SerializeField]
	private Sprite icon ;

	[SerializeField]
	private string appliedSFXName;

	[SerializeField]
	private string triggeredSFXName;

	/// <summary>
	/// Besides the icon colour, this category decides whether StatusEffectDualityState doubles
	/// upgrade counts for this effect.
	/// </summary>
	[SerializeField]
	[Tooltip("This category determines the color used for the icon.")]
	private DisplayCategory displayCategory = DisplayCategory.Positive;

	[SerializeField]
	private VFXDisplayType vfxDisplayType;

	[SerializeField]
	[VfxAtLoc(VfxAtLoc.LocAttr.Character)]
	[Tooltip("The VFX to display on the character when the status effect is added.")]
	private VfxAtLoc addedVFX;

	/// <summary>
	/// The list is public as well as serialized, so code can read or replace it without
	/// GetMoreOnAddedVFX; the same holds for the other More*VFX lists.
	/// </summary>
	[SerializeField]
	public VfxAtLocList moreAddedVFX;

	[SerializeField]
	[VfxAtLoc(VfxAtLoc.LocAttr.Character)]
	[Tooltip("The VFX to display on the character while this status effect is active")]
	private VfxAtLoc persistentVFX;

	[SerializeField]
	public VfxAtLocList morePersistentVFX;

	[SerializeField]
	[VfxAtLoc(VfxAtLoc.LocAttr.Character)]
	[Tooltip("The VFX to display on the character when the effect is triggered.")]
	private VfxAtLoc triggeredVFX;

	[SerializeField]
	public VfxAtLocList moreTriggeredVFX;

	[SerializeField]
	[VfxAtLoc(VfxAtLoc.LocAttr.Character)]
	[Tooltip("The VFX to display on the character when the status effect is removed.")]
	private VfxAtLoc removedVFX;

	[SerializeField]
	public VfxAtLocList moreRemovedVFX;

	/// <summary>
	/// This is the only VFX slot without a matching list. StatusEffectDecayState passes it to
	/// ApplyDamageToTarget as the effect shown on the damaged character.
	/// </summary>
	[SerializeField]
	[VfxAtLoc(VfxAtLoc.LocAttr.Character)]
	[Tooltip("The VFX to display on a character when it is damaged/affected by this effect.")]
	private VfxAtLoc affectedVFX;

	/// <summary>
	/// Primary stage, None unless set; any further stages go in additionalTriggerStages.
	/// </summary>
	[SerializeField]
	private TriggerStage triggerStage = TriggerStage.None;

	/// <summary>
	/// It starts as an empty list, so an instance built in code returns an empty list, not null,
	/// from GetAdditionalTriggerStages.
	/// </summary>
	[SerializeField]
	private List<TriggerStage> additionalTriggerStages = new List<TriggerStage>();

	[SerializeField]
	[Tooltip("Icon and tooltip aren't shown")]
	private bool hidden;

	/// <summary>
	/// The remove* flags are independent booleans with matching getters. Nothing in this class
	/// stops several of them from being set together.
	/// </summary>
	[SerializeField]
	private bool removeStackAtEndOfTurn;

	[SerializeField]
	private bool removeAtEndOfTurn;

	[SerializeField]
	private bool removeWhenTriggered;

	[SerializeField]
	[Tooltip("This is the same as Remove When Triggered except it will be removed only after the card currently being played finishes playing\n\nNOTE: This should only be used for status effects that are triggered by a card being played.")]
	private bool removeWhenTriggeredAfterCardPlayed;

	[SerializeField]
	private bool removeAtEndOfTurnIfTriggered;

	[SerializeField]
	private bool removeAtEndOfTurnAfterPostCombat;

	[SerializeField]
	private bool removeDuringDeployment;

	[SerializeField]
	private bool skipTriggerDuringDeployment;

	/// <summary>
	/// Defaults to true. When it is false, ShowStackCount reports false whatever showStackCount
	/// holds.
	/// </summary>
	[SerializeField]
	private bool isStackable = true;

	[SerializeField]
	private bool isPropagatable;

	[SerializeField]
	private bool scalesInEndless = true;

	[SerializeField]
	private bool excludeHeroPropagation;

	[SerializeField]
	private bool excludeMonsterPropagation;

	[SerializeField]
	private bool showStackCount = true;

	[SerializeField]
	private bool showNotificationsOnRemoval = true;

	[SerializeField]
	private bool showOnPyreHeart;

	/// <summary>
	/// These are generic parameters with no fixed meaning here; each getter returns its value
	/// unchanged.
	/// </summary>
	[SerializeField]
	private string paramStr;

	[SerializeField]
	private int paramInt;

	[SerializeField]
	private int paramSecondaryInt;

	[SerializeField]
	private float paramFloat;

	[SerializeField]
	private bool allowSecondaryTooltipPlacement;

	[SerializeField]
	private bool allowSecondaryUIPlacement;

	public string GetStatusEffectStateName()
	{
		return statusEffectStateName;
	}

	public string GetStatusId()
	{
		return statusId;
	}

	public Sprite GetIcon()
	{
		return icon;
	}

	public string GetAppliedSFXName()
	{
		return appliedSFXName;
	}

	public string GetTriggeredSFXName()
	{
		return triggeredSFXName;
	}

	public VFXDisplayType GetVFXDisplayType()
	{
		return vfxDisplayType;
	}

	public VfxAtLoc GetOnAddedVFX()
	{
		return addedVFX;
	}

	public VfxAtLocList GetMoreOnAddedVFX()
	{
		return moreAddedVFX;
	}

	public VfxAtLoc GetPersistentVFX()
	{
		return persistentVFX;
	}

	public VfxAtLocList GetMorePersistentVFX()
	{
		return morePersistentVFX;
	}

	public VfxAtLoc GetOnTriggeredVFX()
	{
		return triggeredVFX;
	}

	public VfxAtLocList GetMoreOnTriggeredVFX()
	{
		return moreTriggeredVFX;
	}

	public VfxAtLoc GetOnRemovedVFX()
	{
		return removedVFX;
	}

	public VfxAtLocList GetMoreOnRemovedVFX()
	{
		return moreRemovedVFX;
	}

	public VfxAtLoc GetOnAffectedVFX()
	{
		return affectedVFX;
	}

	public DisplayCategory GetDisplayCategory()
	{
		return displayCategory;
	}

	public TriggerStage GetPrimaryTriggerStage()
	{
		return triggerStage;
	}

	/// <summary>
	/// Returns the stored list itself, not a copy, so adding or removing entries changes this data
	/// for every later reader.
	/// </summary>
	public List<TriggerStage> GetAdditionalTriggerStages()
	{
		return additionalTriggerStages;
	}

	public bool IsHidden()
	{
		return hidden;
	}

	public bool GetRemoveStackAtEndOfTurn()
	{
		return removeStackAtEndOfTurn;
	}

	public bool GetRemoveAtEndOfTurn()
	{
		return removeAtEndOfTurn;
	}

	public bool GetRemoveWhenTriggered()
	{
		return removeWhenTriggered;
	}

	public bool GetRemoveWhenTriggeredAfterCardPlayed()
	{
		return removeWhenTriggeredAfterCardPlayed;
	}

	public bool GetRemoveAtEndOfTurnIfTriggered()
	{
		return removeAtEndOfTurnIfTriggered;
	}

	public bool GetRemoveAtEndOfTurnAfterPostCombat()
	{
		return removeAtEndOfTurnAfterPostCombat;
	}

	public bool GetRemoveDuringDeployment()
	{
		return removeDuringDeployment;
	}

	public bool GetSkipTriggerDuringDeployment()
	{
		return skipTriggerDuringDeployment;
	}

	public bool IsStackable()
	{
		return isStackable;
	}

	public bool IsPropagatable()
	{
		return isPropagatable;
	}

	public bool ScalesInEndless()
	{
		return scalesInEndless;
	}

	public bool GetExcludeHeroPropagation()
	{
		return excludeHeroPropagation;
	}

	public bool GetExcludeMonsterPropagation()
	{
		return excludeMonsterPropagation;
	}

	/// <summary>
	/// Example: isStackable false and showStackCount true gives false; both true gives true;
	/// stackable with showStackCount false gives false.
	/// </summary>
	public bool ShowStackCount()
	{
		if (isStackable)
		{
			return showStackCount;
		}
		return false;
	}

	public bool ShowNotificationsOnRemoval()
	{
		return showNotificationsOnRemoval;
	}

	public bool ShowOnPyreHeart()
	{
		return showOnPyreHeart;
	}

	public string GetParamStr()
	{
		return paramStr;
	}

	public int GetParamInt()
	{
		return paramInt;
	}

	public int GetParamSecondaryInt()
	{
		return paramSecondaryInt;
	}

	public float GetParamFloat()
	{
		return paramFloat;
	}

	public bool GetAllowSecondaryTooltipPlacement()
	{
		return allowSecondaryTooltipPlacement;
	}

	public bool GetAllowSecondaryUIPlacement()
	{
		return allowSecondaryUIPlacement;
	}
}
