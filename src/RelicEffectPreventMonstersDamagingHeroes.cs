/*
 * Zeroes damage from monster-team attackers to hero-team targets, before status effects adjust
 * that damage. Hits from the pyre heart and hits with no attacker are left unchanged. The
 * after-status hook does nothing.
 */
using System;
using UnityEngine;

public class RelicEffectPreventMonstersDamagingHeroes : RelicEffectBase, ICharacterDamageTakenRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    #region - ICharacterDamageTakenRelicEffect -

    public void ApplyDamageAdjustmentBeforeStatusEffects(StatusEffectState.InputTriggerParams inputTriggerParams, StatusEffectState.OutputTriggerParams outputTriggerParams)
    {
        // The null check comes first, so the pyre heart and team tests are never made on a missing
        // attacker.
        if (inputTriggerParams.attacker != null && !inputTriggerParams.attacker.IsPyreHeart())
        {
            // Both team checks are exact equality, and a null target is left unchanged.
            if (inputTriggerParams.attacker.GetTeamType() == Team.Type.Monsters && inputTriggerParams.attacked != null && inputTriggerParams.attacked.GetTeamType() == Team.Type.Heroes)
            {
                outputTriggerParams.damage = 0;
            }
        }
    }

    public void ApplyDamageAdjustmentAfterStatusEffects(StatusEffectState.InputTriggerParams inputTriggerParams, StatusEffectState.OutputTriggerParams outputTriggerParams)
    {
    }

    #endregion
}
