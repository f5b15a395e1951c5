/*
 * Copies one character's ability and combat stats onto another without changing the source.
 * CopyCharacterAbility is a coroutine because setting an ability can itself yield.
 * CopyCharacterStats brings the target's status stacks in line with the source's in two passes,
 * then copies attack damage, damage buff and health.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public static class CharacterHelper
{
    public static IEnumerator CopyCharacterAbility(CharacterState copyToChar, CharacterState copyFromChar)
    {
        if (copyToChar == null || copyFromChar == null)
        {
            yield break;
        }

        if (copyFromChar.GetUnitAbility() == null)
        {
            yield break;
        }

        // The ability is replaced only when the target has none or has one with a different ID,
        // but the cooldown is copied either way.
        if (copyToChar.GetUnitAbility() == null || copyToChar.GetUnitAbility().GetID() != copyFromChar.GetUnitAbility().GetID())
        {
            yield return copyToChar.SetUnitAbility(copyFromChar.GetUnitAbility(), copyFromChar.GetUnitAbilityIsFromEquipment());
        }

        copyToChar.SetUnitAbilityCooldown(copyFromChar.GetUnitAbilityCooldown());
    }

    public static void CopyCharacterStats(CharacterState copyToChar, CharacterState copyFromChar)
    {
        if (copyToChar == null || copyFromChar == null)
        {
            return;
        }

        using (GenericPools.GetList(out List<CharacterState.StatusEffectStack> currentStatusEffects))
        {
            // Skips statuses with no source data, hidden statuses, the grafted-equipment and
            // silenced statuses, and any status the source gets from equipment upgrades.
            bool ShouldSkip(CharacterState.StatusEffectStack statusEffectStack)
            {
                if (statusEffectStack.State.GetSourceStatusEffectData() == null)
                {
                    return true;
                }

                if (statusEffectStack.State.GetSourceStatusEffectData().IsHidden())
                {
                    return true;
                }

                if (statusEffectStack.State.GetStatusId() == "unit_grafted_equipment")
                {
                    /// These are only added based on upgrades to the character
                    return true;
                }

                if (copyFromChar.GetHasEquipmentWithStatusEffectUpgrade(statusEffectStack.State.GetStatusId()))
                {
                    /// These are only added based on upgrades to the character
                    return true;
                }

                if (statusEffectStack.State.GetStatusId() == "silenced")
                {
                    return true;
                }

                return false;
            }

            copyFromChar.GetStatusEffects(ref currentStatusEffects);

            foreach (CharacterState.StatusEffectStack statusEffectStack in currentStatusEffects)
            {
                if (ShouldSkip(statusEffectStack))
                {
                    continue;
                }

                // Only the missing stacks are added. With 3 on the source and 1 on the target, 2
                // are added. A target already at or above the source count gets nothing here.
                int numToCopy = statusEffectStack.Count - copyToChar.GetStatusEffectStacks(statusEffectStack.State.GetStatusId());
                
                if (numToCopy > 0)
                {
                    copyToChar.AddStatusEffect(statusEffectStack.State.GetStatusId(), numToCopy);
                }
            }

            // The same pooled list is reused for the target's statuses.
            currentStatusEffects.Clear();

            copyToChar.GetStatusEffects(ref currentStatusEffects);

            // This second pass trims target stacks above the source count. With 5 on the target
            // and 3 on the source, 2 are removed, and a status the source lacks is removed
            // entirely. Only cardless and the target's equipment-granted statuses are exempt, so
            // statuses skipped in the first pass can still be trimmed here.
            foreach (CharacterState.StatusEffectStack statusEffectStack in currentStatusEffects)
            {
                if (statusEffectStack.State.GetStatusId() == "cardless")
                {
                    continue;
                }

                if (copyToChar.GetHasEquipmentWithStatusEffectUpgrade(statusEffectStack.State.GetStatusId()))
                {
                    /// In this situation, the character got this status effect from equipment
                    continue;
                }


                int numToRemove = statusEffectStack.Count - copyFromChar.GetStatusEffectStacks(statusEffectStack.State.GetStatusId());

                if (numToRemove > 0)
                {
                    copyToChar.RemoveStatusEffect(statusEffectStack.State.GetStatusId(), numToRemove);
                }
            }
        }

        /// damage has to be done manually or we will have doubled attacks and overkill
        copyToChar.SetAttackDamage(copyFromChar.GetUnbuffedAttackDamage());
        copyToChar.BuffDamage(copyFromChar.GetDamageBuff());

        copyToChar.SetHealth(copyFromChar.GetHP(), copyFromChar.GetMaxHP());
    }
}
