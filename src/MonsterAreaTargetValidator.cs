/*
 * Targeting rules for a card aimed at a room's monster spawn points. GetTargetsFromRoom fills the
 * list with monster spawn point UI wrappers. When the room has no monsters, it adds only index 0.
 * Otherwise it adds one wrapper per monster plus one. IsValidTarget accepts a spawn point only for
 * a spawner card in an enabled, non-pyre room that is not summon blocked, on a monster spawn point
 * where the monster manager reports room for the card. Highlighting is a no-op.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class MonsterAreaTargetValidator : TargetValidator
{
    public MonsterAreaTargetValidator(CommonSelectionBehavior selectionBehaviour) : base(selectionBehaviour)
    {
    }

    private void SetTargetWrapper(List<TargetValidator.TargetWrapper> targets, RoomState room, int index)
    {
	    SpawnPointUI spawnPointUIAtIndex = room.GetSpawnPointUIAtIndex(index, Team.Type.Monsters);
	    TargetValidator.TargetWrapper item = new TargetValidator.TargetWrapper();
	    item.SetParamSpawnPointUI(spawnPointUIAtIndex);
	    // Each wrapper goes to the front, so indices 0, 1, 2 end up ordered as 2, 1, 0.
	    targets.Insert(0, item);
    }

    private void AddNoneMonstersTarget(List<TargetValidator.TargetWrapper> targets, RoomState room)
    {
	    if (room == null)
	    {
		    return;
	    }
	    SetTargetWrapper(targets, room, 0);
    }

    private void AddForMultipleMonsterTargets(List<TargetValidator.TargetWrapper> targets, RoomState room)
    {
	    if (room == null)
	    {
		    return;
	    }
	    // One more than the monster count, so two monsters give indices 0 to 2 and three wrappers.
	    int numCharactersInRoom = room.GetNumCharacters(Team.Type.Monsters, true) + 1;
	    for (int index = 0; index < numCharactersInRoom; index++)
	    {
			SetTargetWrapper(targets, room, index);
		}
    }

    public override void GetTargetsFromRoom(List<TargetWrapper> targets, RoomState room, CombatManager combatManager, HeroManager heroManager, MonsterManager monsterManager, RoomTargetingUI targetingUI)
    {
		// Cleared first so that an early return leaves an empty list rather than stale targets.
		targets.Clear();
	    if (activeCard == null || !this.IsValidTargetRoom(room.GetRoomIndex()))
	    {
		    return;
	    }
	    if (!room.HasCharacters(Team.Type.Monsters, true))
	    {
		    AddNoneMonstersTarget(targets, room);
	    }
	    else
	    {
		    AddForMultipleMonsterTargets(targets, room);
	    }
    }

    public override void HighlightDropTarget(RoomTargetingUI targetingUI, SelectionStyle highlightColor, SpawnPointUI spawnPointUITarget, RoomState selectedRoom)
    {
    }

    public override void HighlightPossibleTargets(RoomTargetingUI targetingUI, SelectionStyle highlightColor, List<TargetWrapper> spawnPointTargets, RoomState selectedRoom )
    {
	    // Passes a null spawn point to HighlightDropTarget, whose body here is empty.
	    HighlightDropTarget(targetingUI, highlightColor, null, selectedRoom);
    }

    public override bool IsValidTarget(CombatManager combatManager, MonsterManager monsterManager, RelicManager relicManager, RoomState selectedRoom, SpawnPointUI selectedSpawnPointUI, bool roomInFocus, Func<CharacterState, bool> characterValidator = null)
    {
	    if (selectedRoom == null || selectedSpawnPointUI == null || activeCard == null || !selectedRoom.IsRoomEnabled() || selectedRoom.GetIsPyreRoom() || selectedRoom.IsRoomSummonBlocked(relicManager))
	    {
		    return false;
	    }
	    SpawnPoint parentSpawnPoint = selectedSpawnPointUI.GetParentSpawnPoint();
	    if (parentSpawnPoint == null)
	    {
		    return false;
	    }
	    bool isSpawnerCard = IsSpawnerCard();
	    // The card's size is passed only for a spawner card, and 0 otherwise.
	    bool canSpawnMonster = monsterManager.GetCanSpawnMonster(selectedRoom.GetRoomIndex(), parentSpawnPoint, isSpawnerCard ? this.GetActiveCard().GetSize(false) : 0, false, false);
	    bool isMonsterPoint = selectedRoom.IsMonsterPoint(parentSpawnPoint);
	    bool isValidRoom = IsValidTargetRoom(selectedRoom.GetRoomIndex());
	    // The non-short-circuit & is harmless because all four values are already computed, and
	    // the result is true only when each holds.
	    return isSpawnerCard & canSpawnMonster & isMonsterPoint & isValidRoom;
    }
}
