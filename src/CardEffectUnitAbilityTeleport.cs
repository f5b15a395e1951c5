using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

/// <summary>
/// Moves a unit to its drop location. It bumps the unit when the target is in another room and
/// rearranges the floor when it is in the same room.
/// </summary>
[SearchWindowPath("Movement")]
public sealed class CardEffectUnitAbilityTeleport : CardEffectBase, ICardEffectChangesUnitPosition
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override bool DoesPlayVfxManually => true;

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers)
    {
        if (!TryGetTeleportType(cardEffectParams, out var teleportDirection, out var currentRoomIndex, out var goalRoom))
        {
            return false;
        }

        if (cardEffectParams.selfTarget == null ||
            !TryGetGoalIndexInRoom(cardEffectParams.selfTarget.GetSpawnPoint(), cardEffectParams.dropLocation, goalRoom, out var goalIndexInRoom))
        {
            // If we fail this check we won't consider it a fatal flaw for the Bump case because the train
            // layout supports failed bumps and so does the game - when the intended target is invalid why not bump instead?
            // But that isn't the case for the FloorRearrange case, we know that will make no changes and so should mark
            // the card as not playable.
            if (teleportDirection == TeleportType.FloorRearrange)
            {
                return false;
            }
                
        }

        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState,
        CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (!TryGetTeleportType(cardEffectParams, out var teleportDirection, out var currentRoomIndex, out var goalRoom))
        {
            yield break;
        }

        switch (teleportDirection)
        {
            case TeleportType.Bump:
                // A signed room offset. For example, moving from room 1 to room 3 gives +2, and
                // from room 3 to room 1 gives -2.
                var difference = goalRoom.GetRoomIndex() - currentRoomIndex;
                var deadlatchBumpParams = new CardEffectParams
                {
                    sourceRelic = null,
                    characterThatActivatedAbility = cardEffectParams.characterThatActivatedAbility,
                };
                // The bump gets its own parameters, holding only the moved unit as target and no
                // source relic.
                deadlatchBumpParams.targets.Add(cardEffectParams.selfTarget);
                yield return CardEffectBump.Bump(null, deadlatchBumpParams, coreGameManagers, difference, cardEffectParams.dropLocation);
                // The VFX is played here after the move, because this effect reports that it plays
                // VFX manually.
                cardEffectState.PlayEffectVfx(cardEffectParams, coreGameManagers, goalRoom, sysManagers.GetGameVfxManager(), coreGameManagers.GetSaveManager().PreviewMode);
                break;
            
            case TeleportType.FloorRearrange:
                if (cardEffectParams.selfTarget != null &&
                    TryGetGoalIndexInRoom(cardEffectParams.selfTarget.GetSpawnPoint(), cardEffectParams.dropLocation, goalRoom, out var goalIndexInRoom))
                {
                    yield return CardEffectFloorRearrange.FloorRearrange(cardEffectParams.playedCard, cardEffectParams.selfTarget, SpawnMode.SelectedSlot, goalIndexInRoom, coreGameManagers);
                    cardEffectState.PlayEffectVfx(cardEffectParams, coreGameManagers, goalRoom, sysManagers.GetGameVfxManager(), coreGameManagers.GetSaveManager().PreviewMode);
                }
                break;
            
            case TeleportType.None:
            default:
                Log.Warning(LogGroups.Gameplay, $"Invalid teleport type. Should not be able to get here");
                yield break;
        }
    }

    /// <summary>
    /// Returns false when the adjusted goal equals the current index, meaning the move would not
    /// change the position.
    /// </summary>
    private static bool TryGetGoalIndexInRoom(SpawnPoint currentSpawnPoint, SpawnPoint targetSpawnPoint, RoomState goalRoom, out int goalIndexInRoom)
    {
        // Move to the exact target spawn point
        goalIndexInRoom = targetSpawnPoint.GetIndexInRoom();
        var currentIndex = currentSpawnPoint.GetIndexInRoom();

        // Assuming there is at least one other character in the room, then we need to adjust the goalIndex based on direction the
        // character is moving, because when calling UpdateSpawnPointPositions, the indices below the player are decreased to
        // keep the spawn points together but the index itself is increased so that it matches in the new room
        if (goalRoom.GetRemainingSpawnPointCount(Team.Type.Monsters) > 0)
        {
            // Because the mover's own slot is removed, slots after it shift down one. For example,
            // going from index 1 to index 3 in an occupied room gives a goal of 2.
            if (goalIndexInRoom > currentIndex)
            {
                goalIndexInRoom--;
            }
        }
        
        return goalIndexInRoom != currentIndex;
    }
    
    /// <summary>
    /// Fails on a missing target, a missing drop location, a drop outside the train, or a drop
    /// location with no room. Otherwise it picks Bump when the rooms differ and FloorRearrange when
    /// they are the same.
    /// </summary>
    private bool TryGetTeleportType(CardEffectParams cardEffectParams, out TeleportType teleportType, out int currentRoomIndex, out RoomState goalRoom)
    {
        teleportType = TeleportType.None;
        currentRoomIndex = -1;
        goalRoom = null;
        if (cardEffectParams.selfTarget == null)
        {
            return false;
        }

        if (cardEffectParams.dropLocation == null)
        {
            return false;
        }

        if (cardEffectParams.dropLocation.IsOutsideTrain)
        {
            return false;
        }

        // OrNull turns a destroyed Unity object into a real null, so the null check catches both
        // cases.
        var goalRoomNullIfInvalid = cardEffectParams.dropLocation.GetRoomOwner().OrNull();
        if (goalRoomNullIfInvalid == null)
        {
            return false;
        }
        
        goalRoom = goalRoomNullIfInvalid;
        currentRoomIndex = cardEffectParams.selfTarget.GetCurrentRoom().GetRoomIndex();
        var goalRoomIndex = goalRoom.GetRoomIndex();
        if (currentRoomIndex != goalRoomIndex)
        {
            teleportType = TeleportType.Bump;
        }
        else
        {
            teleportType = TeleportType.FloorRearrange;
        }
        
        return true;
    }
    
    private enum TeleportType
    {
        None,
        Bump,
        FloorRearrange
    }
}
