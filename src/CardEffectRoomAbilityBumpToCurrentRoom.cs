/*
 * Moves a unit into the room whose ability was activated, by bumping it the difference in room
 * index between its room and that room. GetBumpAmount computes that difference. CanPlayCard uses
 * it to reject a unit that gets no bump, then checks that the destination has a free spawn point
 * for the unit's team. TestEffect writes the rejection reason into a field that
 * FailedEffectErrorMessageKey returns, so the key reflects the most recent test. ApplyEffect
 * performs the bump through CardEffectBump.Bump and then plays the VFX itself.
 */
using LansaLix;
using System.Collections;

[SearchWindowPath("Movement")]
public sealed class CardEffectRoomAbilityBumpToCurrentRoom : CardEffectBase, ICardEffectChangesUnitPosition
{
    /// <summary>
    /// Starts as RoomFull. Each TestEffect call that reaches CanPlayCard overwrites it, with None
    /// on success.
    /// </summary>
    CommonSelectionBehavior.SelectionError failedEffectErrorMessage = CommonSelectionBehavior.SelectionError.RoomFull;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override bool DoesPlayVfxManually => true;

    public override CommonSelectionBehavior.SelectionError FailedEffectErrorMessageKey
    {
        get
        {
            return failedEffectErrorMessage;
        }
    }

    public bool CanPlayCard(RoomState roomAbilityOwner, SpawnPoint spawnPoint, out CommonSelectionBehavior.SelectionError selectionError)
    {
        // A null room, a null spawn point, or an empty spawn point passes with None.
        if (roomAbilityOwner != null && spawnPoint != null && spawnPoint.GetCharacterState() != null)
        {
            CharacterState target = spawnPoint.GetCharacterState();
            if (target is not null)
            {
                // If the global managers or the room manager are unavailable, the bump-distance
                // check is skipped and only the capacity check runs.
                RoomManager roomManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetRoomManager();
                // A result of zero means the unit is already in the room. It also results when the
                // unit's spawn point or owning room is not found.
                if (roomManager != null && GetBumpAmount(target, roomAbilityOwner.GetRoomIndex(), roomManager) == 0)
                {
                    selectionError = CommonSelectionBehavior.SelectionError.InvalidTarget;
                    return false;
                }

                if (roomAbilityOwner.IsAtMaxSpawnPointsInUse(target.GetTeamType()))
                {
                    selectionError = CommonSelectionBehavior.SelectionError.RoomTargetedFull;
                    return false;
                }
            }
        }

        selectionError = CommonSelectionBehavior.SelectionError.None;
        return true;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (cardEffectParams.roomThatActivatedAbility == null 
            || cardEffectParams.targets.Count == 0)
        {
            return false;
        }

        // Checks the unit at the drop location, while ApplyEffect bumps using targets[0].
        if (!CanPlayCard(cardEffectParams.roomThatActivatedAbility, cardEffectParams.dropLocation, out failedEffectErrorMessage))
        {
            return false;
        }

        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var roomManager = coreGameManagers.GetRoomManager();
        RoomState abilityRoom = cardEffectParams.roomThatActivatedAbility;
        if (abilityRoom == null)
        {
            yield break;
        }

        if (cardEffectParams.targets.Count == 0)
        {
            yield break;
        }
        CharacterState target = cardEffectParams.targets[0];
        int bumpAmount = GetBumpAmount(target, abilityRoom.GetRoomIndex(), roomManager);
        // The amount comes from targets[0], but Bump receives the full params.
        yield return CardEffectBump.Bump(null, cardEffectParams, coreGameManagers, bumpAmount);
        // Runs after the bump finishes because DoesPlayVfxManually is true. The VFX is anchored on
        // the ability's room.
        cardEffectState.PlayEffectVfx(cardEffectParams, coreGameManagers, abilityRoom, sysManagers.GetGameVfxManager(), coreGameManagers.GetSaveManager().PreviewMode);
    }

    private int GetBumpAmount(CharacterState target, int sourceRoomIndex, RoomManager roomManager)
    {
        SpawnPoint spawnPoint = roomManager.GetSpawnPointWithCharacter(target);
        if (spawnPoint == null)
        {
            return 0;
        }
        RoomState targetRoom = spawnPoint.GetRoomOwner();
        if (targetRoom == null)
        {
            return 0;
        }

        // Example: a source room of 2 with the target in room 0 gives 2, and with the target in
        // room 3 gives -1.
        return sourceRoomIndex - targetRoom.GetRoomIndex();
    }
}
