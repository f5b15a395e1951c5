/*
 * Valor raises a character's attack damage per stack and, when triggered, tops the character's
 * armor up to a target based on its stacks. Adding stacks buffs damage and removing stacks debuffs
 * it by the same per-stack amount, so the net buff follows the stack count. Both per-stack amounts
 * are the param plus relic rebalance bonuses, and the magnitude getters report them for display.
 */
using System.Collections;
using System.Collections.Generic;
using System;

using LansaLix.Logging;


using LansaLix;

[SearchWindowPath("Clan")]
public class StatusEffectValor : StatusEffectState
{
    public const string StatusId = "valor";

    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        // Nothing happens while the combat turn count is zero; without a combat manager this check
        // is skipped.
        if (combatManager != null && combatManager.GetTurnCount() == 0)
        {
            yield break;
        }

        CharacterState associatedCharacter = inputTriggerParams.associatedCharacter;
        // Armor is topped up only when the carrier is at the front of its room.
        if (associatedCharacter != null && associatedCharacter.IsInFrontOfRoom(true))
        {
            int valorStacks = associatedCharacter.GetStatusEffectStacks(StatusEffectValor.StatusId);
            int targetArmorAmount = this.GetArmorCountForStacks(valorStacks);
            this.ChangeCharacterArmor(associatedCharacter, targetArmorAmount);
        }
        yield break;
    }

    public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (character == null)
        {
            Log.Debug(LogGroups.Gameplay, "StatusEffectValor.OnStackAdded() could not add buff because a NULL character was provided.", LogOptions.None);
            return;
        }
        else if (character.IsDead)
        {
            return;
        }

        // Zero or negative additions change nothing. Each added stack raises damage by the param
        // plus the relic attack bonuses, so param 2 with a +1 relic and 3 stacks adds 9.
        if (numStacksAdded > 0)
        {
            int numDamageIncreaseThisTime = this.GetAttackIncreaseForStacks(character, numStacksAdded);
            character.BuffDamage(numDamageIncreaseThisTime);
        }
    }

    public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers)
    {
        if (character == null)
        {
            Log.Debug(LogGroups.Gameplay, "StatusEffectValor.OnStackAdded() could not add buff because a NULL character was provided.", LogOptions.None);
            return;
        }
        else if (character.IsDead)
        {
            return;
        }

        // Removing stacks takes back exactly what adding the same number gave, as long as the
        // param and the relics have not changed.
        if (numStacksRemoved > 0)
        {
            int numDamageDecreaseThisTime = GetAttackIncreaseForStacks(character, numStacksRemoved);
            character.DebuffDamage(numDamageDecreaseThisTime); ;
        }
    }

    /// <summary>
    /// The character argument is not used in the calculation, which lets GetMagnitudePerStack pass
    /// null.
    /// </summary>
    private int GetAttackIncreaseForStacks(CharacterState character, int numStacks)
    {
        int damageIncreasePerStack = this.GetParamInt();
        using (LansaLix.GenericPools.GetList(out List<IRebalanceValorRelicEffect> relicEffects))
        {
            foreach (IRebalanceValorRelicEffect relicEffect in relicManager.GetRelicEffects(relicEffects))
            {
                damageIncreasePerStack += relicEffect.AttackIncrease();
            }

            int totalIncreaseForStacks = damageIncreasePerStack * numStacks;
            return totalIncreaseForStacks;
        }
    }

    private int GetArmorCountForStacks(int numStacks)
    {
        int armorGainedPerStack = this.GetParamInt();
        using (LansaLix.GenericPools.GetList(out List<IRebalanceValorRelicEffect> relicEffects))
        {
            foreach (IRebalanceValorRelicEffect relicEffect in relicManager.GetRelicEffects(relicEffects))
            {
                armorGainedPerStack += relicEffect.ArmorIncrease();
            }

            int totalArmorForStacks = armorGainedPerStack * numStacks;
            return totalArmorForStacks;
        }
    }

    /// <summary>
    /// Adds only the armor needed to reach the target and never removes any: a target of 6 with 4
    /// armor adds 2, while 8 armor adds 0.
    /// </summary>
    private void ChangeCharacterArmor(CharacterState character, int targetAmount)
    {
        int currentArmor = character.GetStatusEffectStacks("armor");
        int deltaArmor = Math.Max(0, targetAmount - currentArmor);
        character.AddStatusEffect("armor", deltaArmor);
    }

    /// <summary>
    /// Per-stack values for display, with the attack bonus as the primary magnitude and the armor
    /// bonus as the secondary one.
    /// </summary>
    public override int GetMagnitudePerStack()
    {
        return GetAttackIncreaseForStacks(null, 1);
    }

    public override int GetEffectMagnitude(int stacks = 1)
    {
        return GetMagnitudePerStack() * stacks;
    }

    public override int GetSecondaryMagnitudePerStack()
    {
        return GetArmorCountForStacks(1);
    }

    public override int GetSecondaryEffectMagnitude(int stacks = 1)
    {
        return GetSecondaryMagnitudePerStack() * stacks;
    }
}
