/*
 * Spikes status effect. When its holder takes direct-attack or trample damage from a living
 * attacker, it deals spikes damage back to that attacker. The damage equals the status parameter
 * plus the relic per-stack modifier, times the stack count. TestTrigger caches the attacker, the
 * target and the stack count in fields that OnTriggered then reads, so the two must run in that
 * order for the same hit.
 */
using System.Collections;

[SearchWindowPath("Core")]
public sealed class StatusEffectSpikesState : StatusEffectState
{
    public const string StatusId = "spikes";

    private CharacterState attacker;
    private CharacterState attacked;
    private int stacks;

    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        if (inputTriggerParams.damageType != Damage.Type.DirectAttack && inputTriggerParams.damageType != Damage.Type.Trample)
        {
            return false;
        }
        attacker = inputTriggerParams.attacker;
        attacked = inputTriggerParams.attacked;
        if (attacker != null && attacker.IsAlive && attacked != null)
        {
            stacks = attacked.GetStatusEffectStacks(GetStatusId());
            // Stacks are read from the attacked character, so a holder with zero stacks does not
            // trigger.
            return stacks > 0;
        }
        return false;
    }

    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        // If the spiked character died from the hit but has "undying", its death-card triggers run
        // before the retaliation.
        if (attacked != null && attacked.IsDead)
        {
            if (attacked.HasStatusEffect("undying"))
            {
                yield return attacked.CheckDeathCardTriggers(null, attacker);
            }
        }
        // The attacker receives the damage, with the spiked character passed as selfTarget.
        yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(GetDamageAmount(stacks), attacker, new CombatManager.ApplyDamageToTargetParameters
        {
            damageType = Damage.Type.Spikes,
            selfTarget = attacked,
            affectedVfx = GetSourceStatusEffectData()?.GetOnAffectedVFX()
        });
    }

    public override int GetEffectMagnitude(int stacks = 1)
    {
        return GetDamageAmount(stacks);
    }

    private int GetDamageAmount(int stacks)
    {
        // For example, a parameter of 2, a relic modifier of 1 and 3 stacks give (2 + 1) × 3 = 9
        // damage.
        return (GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusEffectSpikesState.StatusId, GetAssociatedCharacter().GetTeamType())) * stacks;
    }
}
