/// <summary>
/// Gives monsters attack damage that scales with the corruption of the room they are in.
/// GetDynamicInt multiplies the room's current corruption by the integer parameter read in
/// Initialize, e.g. corruption 3 and parameter 2 give 6. It returns 0 for non-monsters and for
/// characters with no spawn point or no current room. The attack hook asks it only when
/// requestingForCharacterStats is true and returns 0 otherwise, and magic power is never changed.
/// </summary>
public sealed class RoomStateFriendlyDamagePerCorruptionModifier : RoomStateModifierBase, IRoomStateDamageModifier
{
    private int additionalDamagePerCorrupt;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);

        additionalDamagePerCorrupt = roomModifierData.GetParamInt();
    }

    public int GetModifiedAttackDamage(Damage.Type damageType, CharacterState attackerState, bool requestingForCharacterStats, ICoreGameManagers coreGameManagers)
    {
        if (requestingForCharacterStats)
        {
            return GetDynamicInt(attackerState);
        }
        else
        {
            return 0;
        }
    }

    public override int GetDynamicInt(CharacterState characterContext)
    {
        if (characterContext.GetTeamType() == Team.Type.Monsters)
        {
            if (characterContext.GetSpawnPoint(false) != null)
            {
                RoomState room = characterContext.GetCurrentRoom();

                if (room != null)
                {
                    return room.GetCurrentCorruption() * additionalDamagePerCorrupt;
                }
            }
        }

        return 0;
    }

    public int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers)
    {
        return 0;
    }
}
