/*
 * Multiplies the damage an attacker holding this effect deals to a target that carries another
 * status. That status id comes from the string parameter, and the multiplier from the float
 * parameter. If the attacker or the target is missing, it logs a warning and passes the base
 * damage through. The result is floored to an int, and the method returns true only when the
 * damage changed.
 */
using UnityEngine;

[SearchWindowPath("Core")]
public sealed class StatusEffectMultiplyDamageStatusEffectState : StatusEffectState
{
    public const string StatusId_ExploitPoison = "exploit poison";

    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        // The output is set to the base damage first, so the early return below leaves it
        // unchanged.
        outputTriggerParams.damage = inputTriggerParams.damage;
        if (inputTriggerParams.attacker == null || inputTriggerParams.attacked == null)
        {
            var attackedName = inputTriggerParams.attacked != null && inputTriggerParams.attacked.GetSourceCharacterData() != null ? inputTriggerParams.attacked.GetSourceCharacterData().name : "NULL";
            var attackerName = inputTriggerParams.attacker != null && inputTriggerParams.attacker.GetSourceCharacterData() != null ? inputTriggerParams.attacker.GetSourceCharacterData().name : "NULL";
            LansaLix.Logging.Log.Warning(
                LansaLix.Logging.LogGroups.Gameplay,
                $"Tried multiply damage for a character that's null! Returning base damage [{inputTriggerParams.damage}] for Attacker=[{attackerName}] Attacked=[{attackedName}]");
            return false;
        }

        // Min caps the count at 1, so whenever the multiplier is applied the (stacks - 1) term
        // below is 0.
        var stacks = Mathf.Min(inputTriggerParams.attacker.GetStatusEffectStacks(GetStatusId()), 1);
        var statusId = GetParamStr();
        var multiplier = GetParamFloat();
        outputTriggerParams.damage = inputTriggerParams.damage;
        
        // Zero or negative damage, no stacks on the attacker, or a target without the named status
        // all leave the damage as is.
        if (stacks >= 1 && outputTriggerParams.damage > 0 && inputTriggerParams.attacked.HasStatusEffect(statusId))
        {
            // With a multiplier of 1.5 and 7 damage, the result is FloorToInt(10.5) = 10.
            outputTriggerParams.damage = Mathf.FloorToInt((multiplier + (stacks - 1)) * outputTriggerParams.damage);
        }

        return outputTriggerParams.damage != inputTriggerParams.damage;
    }
}
