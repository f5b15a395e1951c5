/*
 * Adds one randomly chosen configured status to a hero after it moves up or down a floor, or after
 * a failed attempt to move. TestCharacterRoomChangeEffect rejects invalid characters and filters
 * the trigger through a bit mask of Restrictions read from ParamInt.
 * ApplyCharacterRoomChangeEffect picks the status, adds it and shows the activated description
 * formatted with the chosen entry. IsCharacterValid, HasRestriction and the three parameter fields
 * are protected, so the unit-moved subclass reuses them.
 */
using System.Collections;

public class RelicEffectAddStatusOnUnitMovedUpDown : RelicEffectBase, ICharacterRoomChangeRelicEffect, IRelicEffect, IStatusEffectRelicEffect
{
	/// <summary>
	/// Combined as bits in ParamInt: 5 means AscendOnly with ExcludeAttemptedMovement, and 3 (both
	/// directions) rejects all four triggers.
	/// </summary>
	[System.Flags]
	public enum Restrictions
	{
		AscendOnly = 1,
		DescendOnly = 2,
		ExcludeAttemptedMovement = 4,
		ExcludeNormalMovement = 8
	}

	protected int paramRestrictions;

	protected SubtypeData[] paramExcludeCharacterSubtypes = System.Array.Empty<SubtypeData>();

	protected StatusEffectStackData[] paramStatusEffects = System.Array.Empty<StatusEffectStackData>();

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Restrictions", "", typeof(Restrictions)),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamExcludeCharacterSubtypes)] = new PropDescription("Excluded Subtypes"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects", "If more than one, a status will be selected at random")
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		paramRestrictions = relicEffectData.GetParamInt();
		paramExcludeCharacterSubtypes = relicEffectData.GetParamExcludeCharacterSubtypes();
		paramStatusEffects = relicEffectData.GetParamStatusEffects();
	}

	public bool TestCharacterRoomChangeEffect(RelicEffectParams relicEffectParams, CharacterState character, CharacterTriggerData.Trigger trigger, ICoreGameManagers coreGameManagers)
	{
		if (!IsCharacterValid(character))
		{
			return false;
		}
		// Each trigger is rejected by its opposite direction flag, and attempted moves also by
		// ExcludeAttemptedMovement; any other trigger fails.
		switch (trigger)
		{
		case CharacterTriggerData.Trigger.PostAscension:
			if (HasRestriction(Restrictions.DescendOnly))
			{
				return false;
			}
			break;
		case CharacterTriggerData.Trigger.PostAttemptedAscension:
			if (HasRestriction(Restrictions.DescendOnly) || HasRestriction(Restrictions.ExcludeAttemptedMovement))
			{
				return false;
			}
			break;
		case CharacterTriggerData.Trigger.PostDescension:
			if (HasRestriction(Restrictions.AscendOnly))
			{
				return false;
			}
			break;
		case CharacterTriggerData.Trigger.PostAttemptedDescension:
			if (HasRestriction(Restrictions.AscendOnly) || HasRestriction(Restrictions.ExcludeAttemptedMovement))
			{
				return false;
			}
			break;
		default:
			return false;
		}
		// ExcludeNormalMovement rejects any move made during the hero-movement combat phase.
		if (HasRestriction(Restrictions.ExcludeNormalMovement) && coreGameManagers.GetCombatManager().GetCombatPhase().IsHeroMovement())
		{
			return false;
		}
		return true;
	}

	public IEnumerator ApplyCharacterRoomChangeEffect(RelicEffectParams relicEffectParams, CharacterState character, CharacterTriggerData.Trigger trigger, ICoreGameManagers coreGameManagers)
	{
		int index = RandomManager.Range(0, paramStatusEffects.Length, RngId.Battle);
		// A configured count of zero or less becomes 1.
		int stacks = ((paramStatusEffects[index].count <= 0) ? 1 : paramStatusEffects[index].count);
		CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams
		{
			sourceRelicState = _srcRelicState
		};
		character.AddStatusEffect(paramStatusEffects[index].statusId, stacks, addStatusEffectParams, null, true, false, true, false, false);
		string text = GetActivatedDescription();
		// The chosen stack entry is substituted for {0} in the activated description.
		text = string.Format(text, paramStatusEffects[index]);
		// Shown over the character's UI rather than at screen center, with no delay.
		NotifyRelicTriggered(relicEffectParams.relicManager, character.GetCharacterUI(), text, screenCenter: false, 0f);
		yield break;
	}

	public StatusEffectStackData[] GetStatusEffects()
	{
		return paramStatusEffects;
	}

	/// <summary>
	/// Tests one flag against the stored mask: with mask 6, DescendOnly (2) gives 6 &amp; 2 = 2, so
	/// true, and AscendOnly (1) gives 0, so false.
	/// </summary>
	protected bool HasRestriction(Restrictions restriction)
	{
		return ((uint)paramRestrictions & (uint)restriction) != 0;
	}

	/// <summary>
	/// Accepts only heroes that are not destroyed, not the Pyre Heart, do not have "immune" or
	/// "purify", and have none of the excluded subtypes.
	/// </summary>
	protected bool IsCharacterValid(CharacterState character)
	{
		if (character.IsDestroyed)
		{
			return false;
		}
		if (character.IsPyreHeart())
		{
			return false;
		}
		if (character.GetTeamType() != Team.Type.Heroes)
		{
			return false;
		}
		if (character.HasStatusEffect("immune"))
		{
			return false;
		}
		if (character.HasStatusEffect("purify"))
		{
			return false;
		}
		SubtypeData[] array = paramExcludeCharacterSubtypes;
		foreach (SubtypeData subtype in array)
		{
			if (character.GetHasSubtype(subtype))
			{
				return false;
			}
		}
		return true;
	}
}
