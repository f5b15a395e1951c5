/*
 * Moves a targeted unit to the front or back slot of its room's floor and then runs the follow-up
 * triggers for every unit that moved. The unit reaches that slot by swapping places with its
 * team's other units, one slot at a time. TestEffect and ApplyEffect both read the destination
 * from the effect's int parameter through TryGetSpawnMode, and both take the first card target as
 * the unit to move. TestEffect only checks that the room lists characters for the target's team.
 * ApplyEffect hands off to the public FloorRearrange coroutine. That coroutine builds an ordered
 * list of spawn points, walks the target toward the goal index and waits out the movement time. It
 * then fires the relic, shift and sentry triggers and, outside preview mode, updates unlock
 * tracking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[SearchWindowPath("Movement")]
public sealed class CardEffectFloorRearrange : CardEffectBase, ICardEffectChangesUnitPosition, ICardEffect, ICardEffectStatuslessTooltip
{
	/// <summary>
	/// The editor shows only ParamInt, as a SpawnMode dropdown, but only FrontSlot and BackSlot
	/// pass TryGetSpawnMode at play time.
	/// </summary>
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
				new PropDescription("Rearrange Destination", "", typeof(SpawnMode), false)
			}
		};
	}

	/// <summary>
	/// Any other destination logs an error and fails the test. Otherwise the test passes only when
	/// GetTargetsActiveInRoom finds someone. With no target, or a target that has no spawn point,
	/// the list stays empty and the test fails.
	/// </summary>
	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		SpawnMode spawnMode;
		if (!CardEffectFloorRearrange.TryGetSpawnMode(cardEffectState, out spawnMode))
		{
			Log.Error(LogGroups.Gameplay, string.Format("Cannot floor rearrange on given SpawnMode of {0}", cardEffectState.GetParamInt()), LogOptions.None, "TestEffect", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Cards\\CardEffects\\CardEffectFloorRearrange.cs", 21);
			return false;
		}
		List<CharacterState> list;
		using (GenericPools.GetList<CharacterState>(out list))
		{
			CardEffectFloorRearrange.GetTargetsActiveInRoom(list, CardEffectFloorRearrange.GetDropTarget(cardEffectParams), coreGameManagers);
			return list.Count > 0;
		}
	}

	/// <summary>
	/// The drop target is read before the mode is checked. The -1 goal index is a placeholder that
	/// the switch in FloorRearrange replaces for both accepted modes.
	/// </summary>
	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		CharacterState dropTarget = CardEffectFloorRearrange.GetDropTarget(cardEffectParams);
		SpawnMode spawnMode;
		if (!CardEffectFloorRearrange.TryGetSpawnMode(cardEffectState, out spawnMode))
		{
			Log.Error(LogGroups.Gameplay, string.Format("Cannot floor rearrange on given SpawnMode of {0}", cardEffectState.GetParamInt()), LogOptions.None, "ApplyEffect", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Cards\\CardEffects\\CardEffectFloorRearrange.cs", 36);
			yield break;
		}
		yield return CardEffectFloorRearrange.FloorRearrange(cardEffectParams.playedCard, dropTarget, spawnMode, -1, coreGameManagers);
		yield break;
	}

	/// <summary>
	/// The goalIndex argument is kept as given only for modes the switch below does not handle, and
	/// a caller passing int.MaxValue gets no movement at all. A missing, dead or destroyed target
	/// stops the coroutine silently. An outer train boss or an immobile target stops it with a
	/// popup notification instead.
	/// </summary>
	public static IEnumerator FloorRearrange(CardState playedCard, [CanBeNull] CharacterState dropTarget, SpawnMode spawnMode, int goalIndex, ICoreGameManagers coreGameManagers)
	{
		if (dropTarget == null)
		{
			yield break;
		}
		if (goalIndex == int.MaxValue)
		{
			yield break;
		}
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		List<CharacterState> targetsActiveInRoom;
		using (GenericPools.GetList<CharacterState>(out targetsActiveInRoom))
		{
			CardEffectFloorRearrange.GetTargetsActiveInRoom(targetsActiveInRoom, dropTarget, coreGameManagers);
			// The room is captured before any move, so the position refresh and the sentry
			// triggers later use the room the target started in.
			RoomState room = dropTarget.GetCurrentRoom(false);
			if (dropTarget.IsDead || dropTarget.IsDestroyed)
			{
				yield break;
			}
			if (dropTarget.IsOuterTrainBoss())
			{
				dropTarget.ShowNotification(LocalizationExtensions.Localize("FloorRearrangeError_BigBoss", null), PopupNotificationUI.Source.General, null);
				yield break;
			}
			if (dropTarget.HasStatusEffect("immobile"))
			{
				dropTarget.ShowNotification(CardEffectBump.GetErrorMessage(CardEffectBump.BumpError.ImmobileCharacter), PopupNotificationUI.Source.General, null);
				yield break;
			}
			List<SpawnPoint> spawnPoints;
			using (GenericPools.GetList<SpawnPoint>(out spawnPoints))
			{
				// Spawn points are listed in the order the manager returned the characters,
				// skipping outer train bosses and dead or destroyed units. FrontSlot aims at index
				// 0 of this list.
				foreach (CharacterState character in targetsActiveInRoom)
				{
					if (!character.IsOuterTrainBoss() && character.IsAlive && !character.IsDestroyed)
					{
						spawnPoints.Add(roomManager.GetSpawnPointWithCharacter(character));
					}
				}
				int spawnPointCount = spawnPoints.Count;
				// FrontSlot sets the goal to 0 and BackSlot to the last index; with four usable
				// spawn points, BackSlot gives goalIndex 3. Any other mode keeps the passed
				// goalIndex.
				switch (spawnMode)
				{
				case SpawnMode.FrontSlot:
					goalIndex = 0;
					break;
				case SpawnMode.BackSlot:
					goalIndex = spawnPointCount - 1;
					break;
				}
				// currentIndex starts equal to goalIndex, so if the target's own spawn point is
				// not in the list, the while loop makes no moves.
				int currentIndex = goalIndex;
				// BackSlot with no usable spawn points yields -1 here, and so does ApplyEffect's
				// -1 for a mode the switch does not set. Either case logs and stops.
				if (goalIndex < 0)
				{
					Log.Error(LogGroups.Gameplay, "Cannot floor rearrange as no valid goal index could be determined.", LogOptions.None, "FloorRearrange", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Cards\\CardEffects\\CardEffectFloorRearrange.cs", 110);
					yield break;
				}
				for (int i = 0; i < spawnPoints.Count; i++)
				{
					if (spawnPoints[i] == roomManager.GetSpawnPointWithCharacter(dropTarget))
					{
						currentIndex = i;
					}
				}
				List<CharacterState> movedCharacters;
				using (GenericPools.GetList<CharacterState>(out movedCharacters))
				{
					// The target counts as moved even when it already sits at the goal, so its
					// relic and sentry triggers still fire.
					movedCharacters.Add(dropTarget);
					bool otherCharacterMoved = false;
					// Each pass moves the target one step and puts the occupant of that slot into
					// the target's old slot. Example: four points, target at 1, goal 3. The first
					// pass moves the target to 2 and the unit at 2 to 1. The second pass moves the
					// target to 3 and the unit at 3 to 2.
					while (currentIndex != goalIndex)
					{
						bool movingBack = currentIndex < goalIndex;
						int nextIndex = currentIndex + (movingBack ? 1 : -1);
						SpawnPoint nextSpawnPoint = CoreUtil.INRANGE(nextIndex, 0, spawnPoints.Count - 1) ? spawnPoints[nextIndex] : null;
						SpawnPoint currentSpawnPoint = CoreUtil.INRANGE(currentIndex, 0, spawnPoints.Count - 1) ? spawnPoints[currentIndex] : null;
						// The occupant of the next point is read before the target moves there,
						// because afterwards that point would report the target.
						CharacterState displacedCharacter = (nextSpawnPoint != null) ? nextSpawnPoint.GetCharacterState() : null;
						if (dropTarget != null && nextSpawnPoint != null)
						{
							dropTarget.SetSpawnPoint(nextSpawnPoint, true, true, null, 0f);
							if (!movedCharacters.Contains(dropTarget))
							{
								movedCharacters.Add(dropTarget);
							}
						}
						if (displacedCharacter != null && currentSpawnPoint != null)
						{
							displacedCharacter.SetSpawnPoint(currentSpawnPoint, true, true, null, 0f);
							if (!movedCharacters.Contains(displacedCharacter))
							{
								movedCharacters.Add(displacedCharacter);
								// otherCharacterMoved turns true only when a unit other than the
								// target is added to the moved list.
								otherCharacterMoved = true;
							}
						}
						currentIndex = nextIndex;
					}
					// Positions for both teams are refreshed once after all the swaps, then the
					// coroutine waits the active timing's MovementTime before any trigger runs.
					room.UpdateSpawnPointPositions(Team.Type.Heroes | Team.Type.Monsters, -1, false, true);
					yield return new WaitForSeconds(coreGameManagers.GetSaveManager().GetActiveTiming().MovementTime);
					// Triggers run unit by unit in the order the units moved, starting with the
					// target: the relic hook, then the shift trigger, then the sentry trigger. The
					// target's shift trigger is skipped when nobody else moved.
					foreach (CharacterState movedCharacter in movedCharacters)
					{
						yield return coreGameManagers.GetRelicManager().CharacterFloorRearranged(movedCharacter, playedCard);
						if (movedCharacter != dropTarget || otherCharacterMoved)
						{
							yield return coreGameManagers.GetHeroManager().ShiftCharacterTrigger(movedCharacter);
						}
						yield return combatManager.SentryCharacterTrigger(movedCharacter, room.GetRoomIndex(), true);
					}
					// The room order handler runs once after all the triggers. Outside preview
					// mode each unlock counter then rises by 1, however many units moved.
					yield return coreGameManagers.GetRoomManager().HandleRoomUnitOrderPossiblyChanged();
					if (!coreGameManagers.GetSaveManager().PreviewMode)
					{
						saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.UnitsMoved, 1, false);
						saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulUnitsMoved, 1, false);
						saveManager.CheckForNewUnlocks();
					}
				}
			}
		}
	}

	[CanBeNull]
	private static CharacterState GetDropTarget(CardEffectParams cardEffectParams)
	{
		// Only the first entry of the target list is used. A null or empty list means no drop
		// target.
		if (cardEffectParams.targets != null && cardEffectParams.targets.Count > 0)
		{
			return cardEffectParams.targets[0];
		}
		return null;
	}

	private static void GetTargetsActiveInRoom(List<CharacterState> targetsActiveInRoom, [CanBeNull] CharacterState dropTarget, ICoreGameManagers coreGameManagers)
	{
		// The list is cleared first, so the caller's pooled list holds only this call's results.
		// Only Heroes and Monsters targets fill it; any other team type leaves it empty.
		targetsActiveInRoom.Clear();
		if (dropTarget != null && dropTarget.GetSpawnPoint(false) != null)
		{
			if (dropTarget.GetTeamType() == Team.Type.Heroes)
			{
				coreGameManagers.GetHeroManager().AddCharactersInRoomToList(targetsActiveInRoom, dropTarget.GetCurrentRoom(false).GetRoomIndex());
				return;
			}
			if (dropTarget.GetTeamType() == Team.Type.Monsters)
			{
				coreGameManagers.GetMonsterManager().AddCharactersInRoomToList(targetsActiveInRoom, dropTarget.GetCurrentRoom(false).GetRoomIndex());
				return;
			}
		}
	}

	private static bool TryGetSpawnMode(CardEffectState cardEffectState, out SpawnMode spawnMode)
	{
		// The raw int is cast with no range check, and the method reports success only for the two
		// modes that FloorRearrange can turn into a goal index.
		spawnMode = (SpawnMode)cardEffectState.GetParamInt();
		return spawnMode == SpawnMode.FrontSlot || spawnMode == SpawnMode.BackSlot;
	}

	public string GetTooltipBaseKey(CardEffectState cardEffectState)
	{
		SpawnMode spawnMode;
		// Valid modes give keys such as "CardEffectFloorRearrange_FrontSlot". An invalid mode
		// leaves only the bare prefix with its underscore.
		string str = CardEffectFloorRearrange.TryGetSpawnMode(cardEffectState, out spawnMode) ? spawnMode.ToString() : string.Empty;
		return "CardEffectFloorRearrange_" + str;
	}

	public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
	{
		// The effect has no strength value, so this is fixed at 0.
		return 0;
	}
}
