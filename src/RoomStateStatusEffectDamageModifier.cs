/*
 * Gives a flat damage bonus, read from the room's parameter int, to any attacker that holds at
 * least one of the configured status effects. Only the status ids are kept from the parameter
 * stacks.
 */
using System.Collections.Generic;

public sealed class RoomStateStatusEffectDamageModifier : RoomStateModifierBase, IRoomStateDamageModifier
{
    private int modifiedDamage = 0;
    private List<string> statusEffects = new List<string>();
    
    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);

        modifiedDamage = roomModifierData.GetParamInt();
        foreach (StatusEffectStackData statusEffectStack in roomModifierData.GetParamStatusEffects())
        {
            statusEffects.Add(statusEffectStack.statusId);
        }
    }

    public int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers)
    {
        return 0;
    }

    public int GetModifiedAttackDamage(Damage.Type damageType, CharacterState attackerState, bool requestingForCharacterStats, ICoreGameManagers coreGameManagers)
    {
        // The damage type is ignored, and the bonus is returned once, even when the attacker holds
        // several of the listed statuses.
        foreach (var statusId in statusEffects)
        {
            if(attackerState.HasStatusEffect(statusId))
                return modifiedDamage;
        }

        return 0;
    }
}
