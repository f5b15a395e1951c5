/*
 * Fires a relic's card effects whenever a unit spawns, filtered by team flags and subtype.
 * Initialize reads the source team, the subtype and the card effects. TestCharacterTriggerEffect
 * accepts only the OnSpawn trigger. ApplyCharacterTriggerEffect runs the effects in the spawned
 * unit's room with that unit as the source and reports the relic through the OnEffectsApplied
 * callback.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed class RelicEffectAddEffectOnUnitSpawn : RelicEffectBase, ICharacterActionRelicEffect, IRelicEffect
{
	/// <summary>
	/// Team flags; a spawned unit qualifies only when its team type is among them.
	/// </summary>
	private Team.Type sourceTeam;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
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

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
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
		// Any trigger other than OnSpawn is rejected before the unit is looked at.
		if (relicEffectParams.trigger == CharacterTriggerData.Trigger.OnSpawn)
		{
			CharacterState characterState = relicEffectParams.characterState;
			// A null unit or a team mismatch ends at the final return false.
			if (characterState != null && sourceTeam.HasFlag(characterState.GetTeamType()))
			{
				if (!characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(characterState, subtypeData))
				{
					return false;
				}
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Reads the room index from the spawned unit so that the effects resolve where it appeared.
	/// </summary>
	public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		CharacterState characterState = relicEffectParams.characterState;
		int currentRoomIndex = characterState.GetCurrentRoomIndex();
		yield return combatManager.ApplyEffects(_effects, currentRoomIndex, null, fromPlayedCard: false, _srcRelicState, characterState, null, ignoreDeadInTargeting: true, null, null, (CharacterState _characterState, List<CharacterState> _targets) => OnEffectsApplied(_characterState, _targets, relicManager));
	}

	/// <summary>
	/// Runs after ApplyEffects finishes and only notifies the relic manager.
	/// </summary>
	private IEnumerator OnEffectsApplied(CharacterState characterState, List<CharacterState> targets, RelicManager relicManager)
	{
		NotifyRelicTriggered(relicManager, characterState);
		yield break;
	}

	private SubtypeData subtypeData = SubtypeData.None;

	/// <summary>
	/// One CardEffectState per configured card effect, built in Initialize.
	/// </summary>
	private List<CardEffectState> _effects = new List<CardEffectState>();
}
