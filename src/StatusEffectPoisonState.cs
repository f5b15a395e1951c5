/*
 * Deals poison damage to the character it belongs to. TestTrigger must run first, because it
 * caches the living associated character and its poison stacks in fields. OnTriggered then reads
 * those fields, dispatches the poison damage sound, and applies the damage through the combat
 * manager. Damage per stack is the int parameter plus the relic manager's per-stack modifier for
 * the associated character's team.
 */
using System.Collections;
using LansaLix;
using static LansaLix.CoreSignals;
using UnityEngine;

[SearchWindowPath("Core")]
public sealed class StatusEffectPoisonState : StatusEffectState, IDamageStatusEffect
{
    public const string StatusId = "poison";
    
    /// <summary>
    /// Set by TestTrigger, and null when the character is missing or dead. OnTriggered targets
    /// whatever value it holds.
    /// </summary>
    private CharacterState associatedCharacter;
    /// <summary>
    /// Poison stacks read in TestTrigger. This is 0 when there is no living character.
    /// </summary>
    private int stacks;
    
    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        if (inputTriggerParams.associatedCharacter != null && inputTriggerParams.associatedCharacter.IsAlive)
        {
            associatedCharacter = inputTriggerParams.associatedCharacter;
        }
        else
        {
            associatedCharacter = null;
        }
        stacks = associatedCharacter?.GetStatusEffectStacks(GetStatusId()) ?? 0;
        
        // Fires only for a living character with at least one stack.
        return stacks > 0 && associatedCharacter != null;
    }
    
    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        DamageAppliedPlaySound.Dispatch(Damage.Type.Poison);
        // Uses the cached stacks and character rather than re-reading the input. The input's
        // suppressing relic is passed on as the damage's relic state.
        yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(GetDamageAmount(stacks), associatedCharacter, new CombatManager.ApplyDamageToTargetParameters()
        {
            damageType = Damage.Type.Poison,
            affectedVfx = GetSourceStatusEffectData()?.GetOnAffectedVFX(),
            relicState = inputTriggerParams.suppressingRelic,
        });
    }

    public override int GetEffectMagnitude(int stacks = 1)
    {
        return GetDamageAmount(stacks);
    }

    /// <summary>
    /// With a parameter of 2, a relic modifier of 1 and 3 stacks, the damage is (2 + 1) * 3 = 9.
    /// </summary>
    private int GetDamageAmount(int stacks)
    {
        return (GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType())) * stacks;
    }
}
