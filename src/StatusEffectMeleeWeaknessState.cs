/// <summary>
/// Scales direct-attack damage against a living target by one more than the target's stacks of this
/// effect. Targets that are untouchable or hold damage shield stacks are exempt. TestTrigger reads
/// the attacker, damage type, target and damage from the input, and writes the scaled damage and
/// the stack count to the output. GetEffectMagnitude reports the same multiplier that the damage
/// uses.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectMeleeWeaknessState : StatusEffectState
{
    public const string StatusId = "melee weakness";
    
    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        // Only direct attacks with a known attacker are scaled. Any other case skips straight to
        // the comparison below.
        if (inputTriggerParams.attacker != null &&
                inputTriggerParams.damageType == Damage.Type.DirectAttack)
        {
            var attackedCharacter = GetValidAttackedCharacter(inputTriggerParams);
            // A missing, dead, untouchable or shielded target returns false without writing
            // anything to the output.
            if (!CheckAttackedCharacterIsValid(attackedCharacter))
            {
                return false;
            }

            var stacks = attackedCharacter.GetStatusEffectStacks(GetStatusId());
            var multiplier = GetDamageMultiplier(stacks);
            
            LansaLix.Logging.Log.Assert(
                inputTriggerParams.attacked != null,
                LansaLix.Logging.LogGroups.Gameplay, 
                "There must be an attacked character which is being tested for spell weakess damage.");
            
            // With 2 stacks and 10 incoming damage, the multiplier is 3 and the output damage is
            // 30. With 0 stacks, the multiplier is 1 and the damage stays the same.
            outputTriggerParams.damage = inputTriggerParams.damage * multiplier;
            outputTriggerParams.count = stacks;
        }

        // Outside the direct-attack branch, this compares against whatever damage the output
        // already holds.
        return outputTriggerParams.damage != inputTriggerParams.damage;
    }

    /// <summary>
    /// Returns null both for a missing target and for a dead one, so callers only need one null
    /// check.
    /// </summary>
    private static CharacterState GetValidAttackedCharacter(InputTriggerParams inputTriggerParams)
    {
        if (inputTriggerParams.attacked != null && inputTriggerParams.attacked.IsAlive)
        {
            return inputTriggerParams.attacked;
        }

        return null;
    }

    private static bool CheckAttackedCharacterIsValid(CharacterState attackedCharacter)
    {
        if (attackedCharacter == null)
            return false;
        
        if (attackedCharacter.HasStatusEffect("untouchable"))
            return false;
        
        if (attackedCharacter.GetStatusEffectStacks("damage shield") > 0)
            return false;

        return true;
    }

    public override int GetEffectMagnitude(int stacks = 1)
    {
        return GetDamageMultiplier(stacks);
    }

    /// <summary>
    /// Adding 1 means zero stacks leaves damage unchanged, and each stack adds one more whole
    /// multiple of it.
    /// </summary>
    private int GetDamageMultiplier(int stacks)
    {
        return stacks + 1;
    }
}
