/*
 * Spell weakness status effect. It multiplies spell-card damage against a living target by stacks
 * + 1. It skips spell overflow damage, and it skips targets with a shielding status unless the
 * damage pierces and the target lacks "untouchable". TestTrigger writes the scaled damage and the
 * stack count to the output, and it reports a trigger only when the output damage differs from the
 * input. GetEffectMagnitude exposes the same multiplier.
 */
using LansaLix.Logging;

[SearchWindowPath("Core")]
public sealed class StatusEffectSpellWeaknessState : StatusEffectState
{
    public const string StatusId = "spell weakness";
    
    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        if (inputTriggerParams.damageSourceCard != null && inputTriggerParams.damageSourceCard.GetCardType() == CardType.Spell)
        {
            CharacterState attacked = null;
            if (inputTriggerParams.attacked != null && inputTriggerParams.attacked.IsAlive)
            {
                attacked = inputTriggerParams.attacked;
            }
            if (attacked == null)
            {
                return false;
            }
            if (inputTriggerParams.damageType == Damage.Type.SpellOverflow)
            {
                return false;
            }
            // A shield blocks the bonus unless the damage is piercing. Even piercing damage gets
            // no bonus against an "untouchable" target.
            if (attacked.HasShieldingStatusEffect())
            {
                bool isPiercingDamage = DamageHelper.IsPiercingDamage(inputTriggerParams.damageSourceCard, inputTriggerParams.damageSourceRelic, coreGameManagers, null, inputTriggerParams.damageType);
                bool isUntouchable = attacked.HasStatusEffect("untouchable");
                if (isPiercingDamage == false || isUntouchable)
                {
                    return false;
                }
            }

            int stacks = attacked.GetStatusEffectStacks(GetStatusId());
            int multiplier = GetDamageMultiplier(stacks);

            Log.Assert(inputTriggerParams.attacked != null, LogGroups.Gameplay, $"There must be an attacked character which is being tested for spell weakess damage.");

            outputTriggerParams.damage = inputTriggerParams.damage * multiplier;
            outputTriggerParams.count = stacks;
        }
        // For example, 5 damage at 2 stacks becomes 5 × 3 = 15 and this returns true. At 0 stacks
        // the multiplier is 1, so 5 stays 5 and it returns false.
        return outputTriggerParams.damage != inputTriggerParams.damage;
    }

    public override int GetEffectMagnitude(int stacks = 1)
    {
        return GetDamageMultiplier(stacks);
    }

    private int GetDamageMultiplier(int stacks)
    {
        // One stack doubles damage, two stacks triple it.
        return stacks + 1;
    }
}
