/*
 * Fires a relic's card effects when a matching unit dies from a hit. It listens to the OnHit
 * trigger and reports true only when the hit unit is already marked dead, after the team, damage
 * type and subtype filters pass. ApplyCharacterTriggerEffect then runs the effects from the dead
 * unit's room with that unit as the source. The relic notification is sent from the completion
 * callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed class RelicEffectAddEffectOnUnitDeath : RelicEffectBase, ICharacterActionRelicEffect, IRelicEffect
{
	/// <summary>
	/// Holds a Damage.Type as an int; zero accepts any damage type, and any other value must equal
	/// the hit's paramInt2.
	/// </summary>
	private int sourceDamageType;

	/// <summary>
	/// Team flags; only units whose team type is among them can fire the effect.
	/// </summary>
	private Team.Type sourceTeam;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("From Damage Type", "", typeof(Damage.Type))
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

	/// <summary>
	/// Unlike the status-count effect, only the damage type, team, subtype and card effects are
	/// read here.
	/// </summary>
	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		sourceDamageType = relicEffectData.GetParamInt();
		sourceTeam = relicEffectData.GetParamSourceTeam();
		subtypeData = relicEffectData.GetParamCharacterSubtype();
		foreach (CardEffectData paramCardEffectData in relicEffectData.GetParamCardEffectData())
		{
			CardEffectState cardEffectState = new CardEffectState();
			cardEffectState.Setup(paramCardEffectData);
			_effects.Add(cardEffectState);
		}
	}

	public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		if (relicEffectParams.trigger == CharacterTriggerData.Trigger.OnHit)
		{
			CharacterState characterState = relicEffectParams.characterState;
			if (characterState != null && sourceTeam.HasFlag(characterState.GetTeamType()))
			{
				// Example: a stored 0 skips this test, while a stored 2 rejects a hit whose
				// paramInt2 is 1.
				if (sourceDamageType != 0 && sourceDamageType != relicEffectParams.paramInt2)
				{
					return false;
				}
				if (!characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(characterState, subtypeData))
				{
					return false;
				}
				// Checked last, so a hit that leaves the unit alive never fires the relic.
				return characterState.IsDead;
			}
		}
		return false;
	}

	public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		CharacterState characterState = relicEffectParams.characterState;
		// The room index comes from the dead unit itself, so the effects are applied in the room
		// where it fell.
		int currentRoomIndex = characterState.GetCurrentRoomIndex();
		yield return combatManager.ApplyEffects(_effects, currentRoomIndex, null, fromPlayedCard: false, _srcRelicState, characterState, null, ignoreDeadInTargeting: true, null, null, (CharacterState _characterState, List<CharacterState> _targets) => OnEffectsApplied(_characterState, _targets, relicManager));
	}

	/// <summary>
	/// Completion callback for ApplyEffects; it only raises the relic notification for the given
	/// character.
	/// </summary>
	private IEnumerator OnEffectsApplied(CharacterState characterState, List<CharacterState> targets, RelicManager relicManager)
	{
		NotifyRelicTriggered(relicManager, characterState);
		yield break;
	}

	private SubtypeData subtypeData = SubtypeData.None;

	/// <summary>
	/// Built once in Initialize from the configured card effect data and reused on every death.
	/// </summary>
	private List<CardEffectState> _effects = new List<CardEffectState>();
}
