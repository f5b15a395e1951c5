using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Validates room-targeting cards and records which characters and spawn points in the room the
/// card would hit.
/// </summary>
public sealed class RoomTargetValidator : TargetValidator
{
    private List<CharacterState>     characters              = new List<CharacterState>();
    private List<SpawnPointUI> characterSpawnPointUIs = new List<SpawnPointUI>();

    public RoomTargetValidator(CommonSelectionBehavior selectionBehaviour) : base(selectionBehaviour)
    {
    }

    public bool IsCharacterPossibleTarget(CharacterState character)
    {
        return characters.Contains(character);
    }
    
    public List<SpawnPointUI> GetCharacterSpawnPointUIs()
    {
        return characterSpawnPointUIs;
    }

    public override void GetTargetsFromRoom(List<TargetWrapper> targets, RoomState room, CombatManager combatManager, HeroManager heroManager, MonsterManager monsterManager, RoomTargetingUI targetingUI)
    {
        // All output lists are cleared first, so an early return leaves no stale targets.
        targets.Clear();
        characterSpawnPointUIs.Clear();
        characters.Clear();
        if (activeCard == null)
        {
            return;
        }

        if (!IsValidTargetRoom(room.GetRoomIndex()))
        {
            return;
        }

        // Create a target for the room itself that we want to highlight. 
        if (targetingUI != null && targetingUI.GetRoomHighlight() != null)
        {
            // Order matters: GetKeyboardDefaultTargetIndex treats these as indices 0 to 3, center
            // first.
            Transform[]      roomTargetTranforms = new Transform[]
            {
                targetingUI.GetKeyboardRoomTargetCenter(),
                targetingUI.GetKeyboardRoomTargetLow(),
                targetingUI.GetKeyboardRoomTargetLeft(),
                targetingUI.GetKeyboardRoomTargetRight(),
            };

            foreach (Transform targetTr in roomTargetTranforms)
            {
                var roomTarget = new TargetWrapper();
                roomTarget.SetTransform(targetTr);
                targets.Add(roomTarget);
            }
        }

        // Create a target for characters that we can target (but only if there)
        if (room != null)
        {
            // Refilled per room; HighlightDropTarget and IsCharacterPossibleTarget read this list
            // afterwards.
            characters.Clear();
            combatManager.GetTargetCharacters(characters, activeCard, room);
            // Important: Currently we do NOT support selecting spawn points for cards that contain RandomTargeting.
            bool isRandomTargeting = false;
            foreach (CardEffectState ces in activeCard.GetEffectStates())
            {
                // One random-targeting effect anywhere on the card is enough to drop all character
                // targets.
                isRandomTargeting |= ces.GetTargetMode().GetIsRandomTargeting();
            }

            if (!isRandomTargeting)
            {
                foreach (CharacterState character in characters)
                {
                    // One entry per character, in the same order as the characters list.
                    SpawnPointUI spawnPointUI = room.GetSpawnPointUIFromSpawnPoint(character.GetSpawnPoint());
                    characterSpawnPointUIs.Add(spawnPointUI);
                }
            }
            else
            {
                characters.Clear(); // This also clears the target list of characters. We don't currently support highlighting targeted spawn points when a card has random targeting.
            }
        }
    }

    public override int GetKeyboardDefaultTargetIndex(List<TargetWrapper> targets)
    {
        int selectionIndex = -1;
        if (targets.Count > 0)
        {
            // Select character index (not the middle index) for certain targets
            selectionIndex = targets.Count > 3 ? (int)activeCard.GetRoomKeyboardDefaultTargetPos() : 0;
        }

        // -1 means there is nothing to select.
        return selectionIndex;
    }

    public override void HighlightDropTarget(RoomTargetingUI targetingUI, SelectionStyle highlightColor, SpawnPointUI spawnPointUITarget, RoomState selectedRoom)
    {
        targetingUI.ShowRoomHighlight(highlightColor.TargetType);

        // Highlight possible character targets
        foreach (CharacterState character in characters)
        {
            // Dead or destroyed characters may still be listed and are skipped rather than
            // highlighted.
            if (character.IsDead || character.IsDestroyed)
            {
                continue;
            }

            character.GetCharacterUI().SetHighlightVisible(true, highlightColor);
        }

    }

    public override void HighlightPossibleTargets(RoomTargetingUI targetingUI, SelectionStyle highlightColor, List<TargetWrapper> spawnPointTargets, RoomState selectedRoom)
    {
        HighlightDropTarget(targetingUI, highlightColor, null, selectedRoom);
    }

    public override bool IsValidTarget(CombatManager combatManager, MonsterManager monsterManager, RelicManager relicManager, RoomState selectedRoom, SpawnPointUI selectedSpawnPointUI, bool roomInFocus, Func<CharacterState, bool> characterValidator = null)
    {
        if (activeCard == null)
        {
            return false;
        }

        if (selectedRoom == null || !selectedRoom.IsRoomEnabled())
        {
            return false;
        }
        
        // A targetless card counts as valid on any enabled room once it has left the hand.
        if (activeCard.GetTargetless() && selectionBehaviour.IsCardOutOfHand(false))
        {
            return true;
        }

        // Spawner cards can only be played on empty spawn points, and not on a room.
        bool isSpawnerCard   = IsSpawnerCard();
        bool isTargetingRoom = TargetHelper.IsCardDropTargetRoom(activeCard, false);

        SpawnPoint spawnPoint = selectedSpawnPointUI?.GetParentSpawnPoint();
        if (spawnPoint != null)
        {
            // A spawn point from another room overrides roomInFocus to false; a room-less spawn
            // point maps to -1, which never matches a room index.
            RoomState spawnPointRoom = GameObjectUtil.OrNull<RoomState>(spawnPoint.GetRoomOwner());
            roomInFocus = (spawnPointRoom?.GetRoomIndex() ?? -1) == selectedRoom.GetRoomIndex();
        }

        bool hasValidCharactersToTarget = IsValidTargetRoom(selectedRoom.GetRoomIndex());

        // All four conditions must hold; spawner cards are never valid on a room itself.
        return roomInFocus && isTargetingRoom && !isSpawnerCard && hasValidCharactersToTarget;
    }
}
