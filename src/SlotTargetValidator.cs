/*
 * Targeting rules for cards aimed at character slots, using the inherited activeCard.
 * GetTargetsFromRoom gets the card's target characters from the combat manager. It orders them
 * left to right and wraps the spawn point UI of each one. The highlight methods outline those
 * wrappers, or the slot under the drop. IsValidTarget accepts a slot only on a targeted team's
 * side that holds a character other than the pyre heart, and only for cards that do not spawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class SlotTargetValidator : TargetValidator
{
    /// <summary>
    /// Scratch list reused on each call and cleared before it is filled, so gathering targets makes
    /// no new list.
    /// </summary>
    private List<CharacterState> characters = new List<CharacterState>();

    public SlotTargetValidator(CardSelectionBehaviour selectionBehaviour) : base(selectionBehaviour) { }

    public override void GetTargetsFromRoom(List<TargetWrapper> targets, RoomState room, CombatManager combatManager, HeroManager heroManager, MonsterManager monsterManager, RoomTargetingUI targetingUI)
    {
        // The list is cleared first, so with no card or no room the caller gets an empty list and
        // no stale targets.
        targets.Clear();
        if (activeCard == null)
        {
            return;
        }

        if (room != null)
        {
            characters.Clear();
            combatManager.GetTargetCharacters(characters, activeCard, room);
            // Sorts by world x. For example, x values 2 and -1 put -1 first. If either entry is
            // null the comparer returns 0.
            characters.Sort((spawnPointA, spawnPointB) =>
            {
                if (spawnPointA != null && spawnPointB != null)
                {
                    return spawnPointA.transform.position.x <= spawnPointB.transform.position.x ? -1 : 1;
                }
                return 0;
            });
            foreach (CharacterState character in characters)
            {
                // A character whose spawn point has no UI in this room is skipped, so there may be
                // fewer targets than characters.
                SpawnPointUI spawnPointUIFromSpawnPoint = room.GetSpawnPointUIFromSpawnPoint(character.GetSpawnPoint());
                if (spawnPointUIFromSpawnPoint != null)
                {
                    var targetWrapper = new TargetWrapper();
                    targetWrapper.SetParamSpawnPointUI(spawnPointUIFromSpawnPoint);
                    targets.Add(targetWrapper);
                }
            }
        }
    }

    public override void HighlightDropTarget(RoomTargetingUI targetingUI, SelectionStyle highlightColor, SpawnPointUI spawnPointUITarget, RoomState selectedRoom)
    {
        spawnPointUITarget?.SetHighlightEnabled(setVisible: true, highlightColor.OutlineColor);
    }

    public override void HighlightPossibleTargets(RoomTargetingUI targetingUI, SelectionStyle highlightColor, List<TargetWrapper> spawnPointTargets, RoomState selectedRoom)
    {
        // With no list or no room nothing is outlined, and entries that have no spawn point UI are
        // skipped.
        if (spawnPointTargets == null || selectedRoom == null)
        {
            return;
        }
        foreach (var spawnPointTarget in spawnPointTargets)
        {
            spawnPointTarget.GetParamSpawnPointUI()?.SetHighlightEnabled(setVisible: true, highlightColor.OutlineColor);
        }
    }
    
    public override bool IsValidTarget(CombatManager combatManager, MonsterManager monsterManager, RelicManager relicManager, RoomState selectedRoom, SpawnPointUI selectedSpawnPointUI, bool roomInFocus, Func<CharacterState, bool> characterValidator = null)
    {
        if (activeCard == null || selectedSpawnPointUI == null || selectedRoom == null || !selectedRoom.IsRoomEnabled())
        {
            return false;
        }
        SpawnPoint parentSpawnPoint = selectedSpawnPointUI.GetParentSpawnPoint();
        Team.Type targetedTeamType = activeCard.GetTargetedTeamType(Team.Type.Monsters);
        // Team.Type is used as flags, so a card that targets both teams matches both hero points
        // and monster points.
        bool isTargetedTeamPoint = (targetedTeamType.HasFlag(Team.Type.Heroes) && selectedRoom.IsHeroPoint(parentSpawnPoint)) || (targetedTeamType.HasFlag(Team.Type.Monsters) && selectedRoom.IsMonsterPoint(parentSpawnPoint));
        bool hasSpawnPoint = parentSpawnPoint != null;
        bool isSpawnerCard = IsSpawnerCard();
        // The slot must hold a character, and a pyre heart does not count.
        bool holdsNonPyreCharacter = hasSpawnPoint && parentSpawnPoint.GetCharacterState() != null && !parentSpawnPoint.GetCharacterState().IsPyreHeart();
        // All four conditions must hold; for example, a spawner card is rejected even over an
        // occupied enemy slot.
        return isTargetedTeamPoint && hasSpawnPoint && !isSpawnerCard && holdsNonPyreCharacter;
    }
}
