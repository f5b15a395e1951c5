/*
 * Targeting for teleport cards: it offers monster-side spawn points in a room and accepts a drop
 * only where the caster could be placed. A room with no monsters offers slot 0. Otherwise it
 * offers the occupied slots plus one, limited by the floor's slot count. Validity requires a
 * teleport card, a casting character, an enabled non-pyre room, a monster point and the monster
 * manager's approval.
 */
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;

public sealed class TeleportAreaTargetValidator : TargetValidator
{
	public TeleportAreaTargetValidator(CommonSelectionBehavior selectionBehaviour)
		: base(selectionBehaviour)
	{
	}

	/// <summary>
	/// Each wrapper is inserted at the front, so a loop over indices 0 to n-1 leaves the list
	/// highest slot first.
	/// </summary>
	private void SetTargetWrapper(List<TargetWrapper> targets, RoomState room, int index)
	{
		SpawnPointUI spawnPointUIAtIndex = room.GetSpawnPointUIAtIndex(index, Team.Type.Monsters);
		TargetWrapper item = new TargetWrapper();
		item.SetParamSpawnPointUI(spawnPointUIAtIndex);
		targets.Insert(0, item);
	}

	private void AddNoneMonstersTarget(List<TargetWrapper> targets, RoomState room)
	{
		if (room != null)
		{
			SetTargetWrapper(targets, room, 0);
		}
	}

	private void AddForMultipleMonsterTargets(List<TargetWrapper> targets, RoomState room, CombatManager combatManager)
	{
		if (room != null)
		{
			int slotsPerFloor = combatManager.NumSpawnPointsPerFloor(Team.Type.Monsters);
			// Offers one slot past the occupied ones, capped by slots per floor. For example, 2
			// monsters with 4 slots per floor give 3 targets, listed as slots 2, 1, 0.
			int slotCount = Mathf.Min(room.GetNumCharacters(Team.Type.Monsters, true) + 1, slotsPerFloor);
			for (int i = 0; i < slotCount; i++)
			{
				SetTargetWrapper(targets, room, i);
			}
		}
	}

	public override void GetTargetsFromRoom(List<TargetWrapper> targets, RoomState room, CombatManager combatManager, HeroManager heroManager, MonsterManager monsterManager, RoomTargetingUI targetingUI)
	{
		targets.Clear();
		// The room's index is read before any null check, so room must be non-null. Clearing the
		// list first means a rejected room yields no targets.
		if (activeCard != null && IsValidTargetRoom(room.GetRoomIndex()))
		{
			if (!room.HasCharacters(Team.Type.Monsters, true))
			{
				AddNoneMonstersTarget(targets, room);
			}
			else
			{
				AddForMultipleMonsterTargets(targets, room, combatManager);
			}
		}
	}

	public override void HighlightDropTarget(RoomTargetingUI targetingUI, SelectionStyle highlightColor, SpawnPointUI spawnPointUITarget, RoomState selectedRoom)
	{
	}

	public override void HighlightPossibleTargets(RoomTargetingUI targetingUI, SelectionStyle highlightColor, List<TargetWrapper> spawnPointTargets, RoomState selectedRoom)
	{
		HighlightDropTarget(targetingUI, highlightColor, null, selectedRoom);
	}

	public override bool IsValidTarget(CombatManager combatManager, MonsterManager monsterManager, RelicManager relicManager, RoomState selectedRoom, SpawnPointUI selectedSpawnPointUI, bool roomInFocus, System.Func<CharacterState, bool> characterValidator = null)
	{
		// Pyre rooms, disabled rooms, and calls without a card, caster or spawn point are rejected
		// before the monster manager is asked.
		if (selectedRoom == null || selectedSpawnPointUI == null || activeCard == null || characterCastingAbility == null || !selectedRoom.IsRoomEnabled() || selectedRoom.GetIsPyreRoom())
		{
			return false;
		}
		SpawnPoint parentSpawnPoint = selectedSpawnPointUI.GetParentSpawnPoint();
		if (parentSpawnPoint == null)
		{
			return false;
		}
		bool isTeleportCard = IsTeleportCard();
		// The teleport flag is passed as the duplicate argument, along with the caster's size and
		// whether the caster is already in the target room.
		bool duplicate = isTeleportCard;
		bool casterInRoom = characterCastingAbility.GetCurrentRoomIndex() == selectedRoom.GetRoomIndex();
		bool canSpawnMonster = monsterManager.GetCanSpawnMonster(selectedRoom.GetRoomIndex(), parentSpawnPoint, characterCastingAbility.GetSize(), duplicate, casterInRoom);
		bool isMonsterPoint = selectedRoom.IsMonsterPoint(parentSpawnPoint);
		bool isValidRoom = IsValidTargetRoom(selectedRoom.GetRoomIndex());
		// All four conditions must hold, so a non-teleport card fails even where a spawn would
		// fit.
		return isTeleportCard && canSpawnMonster && isMonsterPoint && isValidRoom;
	}
}
