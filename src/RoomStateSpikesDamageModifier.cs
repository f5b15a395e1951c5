/*
 * Raises spikes-type damage by the room's parameter for each spikes stack the attacker holds, and
 * reports that same per-stack value as the modifier for the spikes status. Every other damage type
 * and status gets 0.
 */
using UnityEngine;
using UnityEngine.Assertions;

public sealed class RoomStateSpikesDamageModifier : RoomStateModifierBase, IRoomStateDamageModifier, ILocalizationParamInt, IRoomStateStatusEffectModifier
{
    private int modifiedDamage = 0;
    
    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);

        modifiedDamage = roomModifierData.GetParamInt();
    }

    public int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers)
    {
        return 0;
    }

    public int GetModifiedAttackDamage(Damage.Type damageType, CharacterState attacker, bool requestingForCharacterStats, ICoreGameManagers coreGameManagers)
    {
        if (damageType == Damage.Type.Spikes)
        {
            // For example, a parameter of 2 and 3 spikes stacks gives 6 extra damage.
            return modifiedDamage * attacker.GetStatusEffectStacks("spikes");
        }
        
        return 0;
    }

    public int GetStatusEffectModifier(string id)
    {
        if (id == "spikes")
            return modifiedDamage;
        return 0;
    }
}
