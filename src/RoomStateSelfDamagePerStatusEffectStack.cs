/*
 * Gives a unit bonus attack damage equal to its stacks of one status effect times a per-stack
 * amount; both values are read from the room modifier data on initialization. Only the first
 * status effect in the params is used, and magic power damage is never changed. Attack damage is
 * only raised when character stats are requested.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

public sealed class RoomStateSelfDamagePerStatusEffectStack : RoomStateModifierBase, IRoomStateDamageModifier
{
    /// <summary>
    /// FormerlySerializedAs makes values saved under the old field name load into this one.
    /// </summary>
    [FormerlySerializedAs("additionalDamage")] [SerializeField] private int additionalDamagePerStack;
    private string statusId = string.Empty;
    
    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        additionalDamagePerStack = roomModifierData.GetParamInt();
        StatusEffectStackData[] paramStatusEffects = roomModifierData.GetParamStatusEffects();

        // With no status effects in the params, statusId keeps its initial value.
        if (paramStatusEffects.Length > 0)
        {
            statusId = paramStatusEffects[0].statusId;
        }
    }
    
    public int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers)
    {
        return 0;
    }

    public int GetModifiedAttackDamage(Damage.Type damageType, CharacterState attackerState, bool requestingForCharacterStats, ICoreGameManagers coreGameManagers)
    {
        if (requestingForCharacterStats)
        {
            return GetDynamicInt(attackerState);
        }
        return 0;
    }
    
    public override int GetDynamicInt(CharacterState characterContext)
    {
        // Applies only while this modifier is attached to the character and the character has a
        // spawn point and a current room; for example, 4 stacks at 2 per stack give 8.
        if (characterContext.GetRoomStateModifiers().Contains(this) && characterContext.GetSpawnPoint() != null && characterContext.GetCurrentRoom() != null)
        {
            return characterContext.GetStatusEffectStacks(statusId) * additionalDamagePerStack;
        }

        return 0;
    }
}
