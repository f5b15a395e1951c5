/*
 * Adds attack damage equal to the character's missing HP times a per-point amount from the
 * modifier data. It counts only for character-stat requests, on a character holding this modifier
 * that has a spawn point and a current room; magic-power damage gets 0.
 */
using UnityEngine;

public sealed class RoomStateSelfDamagePerMissingHp : RoomStateModifierBase, IRoomStateDamageModifier
{
    private int missingHpAmount;
    private int additionalDamagePerMissingHp;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        additionalDamagePerMissingHp = roomModifierData.GetParamInt();
        missingHpAmount = roomModifierData.GetParamInt2();
    }

    public int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers)
    {
        return 0;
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
                // Example: max 20 and current 14 at 2 per point gives 12; a character at full HP
                // gets 0.
                return (characterContext.GetMaxHP() - characterContext.GetHP()) * additionalDamagePerMissingHp;
            }
        }

        return 0;
    }
}
