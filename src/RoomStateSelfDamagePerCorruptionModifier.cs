/*
 * Adds attack damage equal to the room's current corruption times a per-corruption amount from the
 * modifier data. The bonus counts only for character-stat requests, on a character that holds this
 * modifier, has a spawn point and is in a room; magic-power damage gets 0.
 */
using UnityEngine;

public sealed class RoomStateSelfDamagePerCorruptionModifier : RoomStateModifierBase, IRoomStateDamageModifier
{
    private int additionalDamagePerCorrupt;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        additionalDamagePerCorrupt = roomModifierData.GetParamInt();
    }

    public int GetModifiedAttackDamage(Damage.Type damageType, CharacterState attackerState,
        bool requestingForCharacterStats, ICoreGameManagers coreGameManagers)
    {
        return requestingForCharacterStats ? GetDynamicInt(attackerState) : 0;
    }

    public override int GetDynamicInt(CharacterState characterContext)
    {
        if (characterContext.GetRoomStateModifiers().Contains(this) &&
            characterContext.GetSpawnPoint() != null)
        {
            var roomState = characterContext.GetCurrentRoom();
            if (roomState != null)
            {
                // Example: corruption 3 at 2 per point gives 6; a room with no corruption gives 0.
                return roomState.GetCurrentCorruption() * additionalDamagePerCorrupt;
            }
        }

        return 0;
    }

    public int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers)
    {
        return 0;
    }
}
