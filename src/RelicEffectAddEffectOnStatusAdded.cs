/*
 * Fires a relic's card effects when a unit gains a new status effect. Initialize reads the
 * designer parameters and builds a runtime list of card effect states. TestCharacterTriggerEffect
 * filters the trigger by team, subtype and the count carried in paramInt. On a pass,
 * ApplyCharacterTriggerEffect runs the list through the combat manager, and OnEffectsApplied
 * raises the relic notification once the effects have applied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed class RelicEffectAddEffectOnStatusAdded : RelicEffectBase, ICharacterActionRelicEffect, IRelicEffect
{
	/// <summary>
	/// Zero or less turns the count check off; a positive value is compared with the trigger's
	/// paramInt.
	/// </summary>
	private int uniqueRequiredStatusCount;

	/// <summary>
	/// Read only when uniqueRequiredStatusCount is positive; true asks for equality rather than
	/// at-least.
	/// </summary>
	private bool triggerAtExactCount;

	/// <summary>
	/// Team flags; a unit qualifies only when HasFlag finds its team type among them.
	/// </summary>
	private Team.Type sourceTeam;

	/// <summary>
	/// Labels the RelicEffectData parameter slots for the editor inspector, keyed by their field
	/// names.
	/// </summary>
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Unique Status Effects Needed", "If > 0, unit must have this many status effects to fire the Effects")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
				new PropDescription("Only Trigger at Needed Count", "TRUE - Only triggers when the needed count is reached exactly\n\nFALSE - trigger at needed count and above")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam),
				new PropDescription("Source Team")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype),
				new PropDescription("Subtype")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardEffects),
				new PropDescription("Card Effects")
			}
		};
	}

	public override bool CanApplyInPreviewMode => true;

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		uniqueRequiredStatusCount = relicEffectData.GetParamInt();
		triggerAtExactCount = relicEffectData.GetParamBool();
		sourceTeam = relicEffectData.GetParamSourceTeam();
		subtypeData = relicEffectData.GetParamCharacterSubtype();
		statusEffects = relicEffectData.GetParamStatusEffects();
		// Each configured card effect data gets its own CardEffectState, set up once here and
		// reused on every trigger.
		foreach (CardEffectData paramCardEffectData in relicEffectData.GetParamCardEffectData())
		{
			CardEffectState cardEffectState = new CardEffectState();
			cardEffectState.Setup(paramCardEffectData);
			_effects.Add(cardEffectState);
		}
	}

	public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		if (relicEffectParams.trigger == CharacterTriggerData.Trigger.OnNewStatusEffectAdded)
		{
			CharacterState characterState = relicEffectParams.characterState;
			// A null unit, or a unit whose team is not in sourceTeam, falls through to the final
			// return false.
			if (characterState != null && sourceTeam.HasFlag(characterState.GetTeamType()))
			{
				if (!characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(characterState, subtypeData))
				{
					return false;
				}
				int paramInt = relicEffectParams.paramInt;
				// Example with a required count of 3: paramInt 2 fails the at-least test, paramInt
				// 3 passes both tests, and paramInt 4 passes only while triggerAtExactCount is
				// false.
				if (uniqueRequiredStatusCount > 0)
				{
					if (uniqueRequiredStatusCount > paramInt)
					{
						return false;
					}
					if (triggerAtExactCount && uniqueRequiredStatusCount != paramInt)
					{
						return false;
					}
				}
				// With a required count of zero or less, any team and subtype match is enough.
				return true;
			}
		}
		return false;
	}

	public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		CharacterState characterState = relicEffectParams.characterState;
		int currentRoomIndex = characterState.GetCurrentRoomIndex();
		// The effects run from the unit's own room with the unit as the source. The
		// relic notification only comes from the callback once they have applied.
		yield return combatManager.ApplyEffects(_effects, currentRoomIndex, null, fromPlayedCard: false, _srcRelicState, characterState, null, ignoreDeadInTargeting: true, null, null, (CharacterState _characterState, List<CharacterState> _targets) => OnEffectsApplied(_characterState, _targets, relicManager));
	}

	/// <summary>
	/// Callback handed to ApplyEffects; it only notifies the relic manager for the given character
	/// and yields nothing.
	/// </summary>
	private IEnumerator OnEffectsApplied(CharacterState characterState, List<CharacterState> targets, RelicManager relicManager)
	{
		NotifyRelicTriggered(relicManager, characterState);
		yield break;
	}

	/// <summary>
	/// Stays SubtypeData.None until Initialize replaces it with the configured subtype.
	/// </summary>
	private SubtypeData subtypeData = SubtypeData.None;

	/// <summary>
	/// Filled once in Initialize and passed whole to ApplyEffects on every trigger.
	/// </summary>
	private List<CardEffectState> _effects = new List<CardEffectState>();

	private StatusEffectStackData[] statusEffects = Array.Empty<StatusEffectStackData>();
}
