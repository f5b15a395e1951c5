/*
 * Applies the relic's card effects at a turn-phase timing to the selected room, to each room in a
 * range, or to one random room, as RoomAppliedMode chooses. TestEffectTurnPhaseTiming reports
 * whether any candidate room would accept the effects. ApplyEffectTurnPhaseTiming applies them
 * according to the mode and then removes dead characters. Each application notifies the relic
 * through OnEffectsApplied.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public sealed class RelicEffectAddEffectStartOfTurn : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect, IRelicEffect
{
	/// <summary>
	/// Stored in the ParamInt slot as its numeric value, 0, 1 or 2, in declaration order.
	/// </summary>
	public enum RoomAppliedMode
	{
		ApplyToCurrentRoom,
		ApplyToAllRooms,
		ApplyToRandomRoom
	}

	private RoomAppliedMode roomAppliedMode;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Rooms Affected", "Which Rooms will be affected when this artifact triggers", typeof(RoomAppliedMode))
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardEffects),
				new PropDescription("Card Effects")
			}
		};
	}

	/// <summary>
	/// Preview is turned off only for the random-room mode, the one mode whose room choice draws
	/// from the battle RNG.
	/// </summary>
	public override bool CanApplyInPreviewMode => roomAppliedMode != RoomAppliedMode.ApplyToRandomRoom;

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		roomAppliedMode = (RoomAppliedMode)relicEffectData.GetParamInt();
		foreach (CardEffectData paramCardEffectData in relicEffectData.GetParamCardEffectData())
		{
			CardEffectState cardEffectState = new CardEffectState();
			cardEffectState.Setup(paramCardEffectData);
			_effects.Add(cardEffectState);
		}
	}

	public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		switch (roomAppliedMode)
		{
		case RoomAppliedMode.ApplyToCurrentRoom:
			if (coreGameManagers.GetCombatManager().TestEffects(_effects, roomManager.GetSelectedRoom(), null, null, null, null, null, out var _))
			{
				return true;
			}
			break;
		// The all-rooms and random-room modes share one test: any room in the loop range that
		// accepts the effects is enough.
		case RoomAppliedMode.ApplyToAllRooms:
		case RoomAppliedMode.ApplyToRandomRoom:
		{
			// Indices 0 through GetNumRooms() - 2 are tested; with 4 rooms, indices 0, 1 and 2 are
			// checked.
			for (int i = 0; i < roomManager.GetNumRooms() - 1; i++)
			{
				if (coreGameManagers.GetCombatManager().TestEffects(_effects, i, null, null, null, null, null, out var _))
				{
					return true;
				}
			}
			break;
		}
		}
		return false;
	}

	public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		switch (roomAppliedMode)
		{
		case RoomAppliedMode.ApplyToCurrentRoom:
			yield return combatManager.ApplyEffects(_effects, roomManager.GetSelectedRoom(), null, fromPlayedCard: false, _srcRelicState, null, null, ignoreDeadInTargeting: true, null, null, (CharacterState _characterState, List<CharacterState> _targets) => OnEffectsApplied(_characterState, _targets, relicManager));
			break;
		case RoomAppliedMode.ApplyToAllRooms:
		{
			// Uses the same range as the test, so with 4 rooms the effects are applied to rooms 0,
			// 1 and 2 in that order.
			for (int roomIndex = 0; roomIndex < roomManager.GetNumRooms() - 1; roomIndex++)
			{
				yield return combatManager.ApplyEffects(_effects, roomIndex, null, fromPlayedCard: false, _srcRelicState, null, null, ignoreDeadInTargeting: true, null, null, (CharacterState _characterState, List<CharacterState> _targets) => OnEffectsApplied(_characterState, _targets, relicManager));
			}
			break;
		}
		case RoomAppliedMode.ApplyToRandomRoom:
		{
			// Borrows a pooled int list for candidate room indices; it is returned when the using
			// block ends.
			using (LansaLix.GenericPools.GetList<int>(out var result))
			{
				for (int i = 0; i < roomManager.GetNumRooms() - 1; i++)
				{
					RoomState room = roomManager.GetRoom(i);
					// Unlike the test pass, a candidate room must also exist and be enabled before
					// its effects are tested.
					if (room != null && room.IsRoomEnabled() && coreGameManagers.GetCombatManager().TestEffects(_effects, i, null, null, null, null, null, out var _))
					{
						result.Add(i);
					}
				}
				// With no candidates, nothing is applied and no notification is sent, but dead
				// characters are still removed below.
				if (result.Count > 0)
				{
					// Picks one candidate index using the Battle RNG stream.
					int index = RandomManager.Range(0, result.Count, RngId.Battle);
					int roomIndex = result[index];
					yield return combatManager.ApplyEffects(_effects, roomIndex, null, fromPlayedCard: false, _srcRelicState, null, null, ignoreDeadInTargeting: true, null, null, (CharacterState _characterState, List<CharacterState> _targets) => OnEffectsApplied(_characterState, _targets, relicManager));
				}
				break;
			}
		}
		}
		// Runs after every mode, including the case where nothing was applied.
		yield return combatManager.RemoveDeadCharacters();
	}

	private IEnumerator OnEffectsApplied(CharacterState characterState, List<CharacterState> targets, RelicManager relicManager)
	{
		NotifyRelicTriggered(relicManager, characterState);
		yield break;
	}

	private List<CardEffectState> _effects = new List<CardEffectState>();
}
