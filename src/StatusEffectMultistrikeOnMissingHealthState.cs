/*
 * Keeps the character's multistrike stacks in step with how much of max HP is missing, counted in
 * bands of GetParamInt percent. A heal input removes stacks, a damage input adds stacks, and any
 * other input recounts from current HP and adds that many. The band count is the floor of the
 * missing fraction divided by the threshold. All changes go through
 * StatusEffectMultistrikeState.StatusId on the affected character.
 */
using System.Collections;
using UnityEngine;

[SearchWindowPath("Core")]
public sealed class StatusEffectMultistrikeOnMissingHealthState : StatusEffectState
{
    public const string StatusId = "multistrike_on_missing_health";

    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        // A parameter of 25 gives a threshold of 0.25, which is one band per quarter of max HP.
        var missingThreshold = GetParamInt() / 100f;
        if (inputTriggerParams.heal > 0 && inputTriggerParams.healTarget != null)
        {
            var healedCharacter = inputTriggerParams.healTarget;
            var healAmount = inputTriggerParams.heal;
            var currentHealth = healedCharacter.GetHP();
            var maxHealth = healedCharacter.GetMaxHP();
            // With max 100, current 70, a heal of 30 and a threshold of 0.25, this is 0.6, giving
            // 2 bands. The value below is 0.3, giving 1 band, so 1 stack is removed.
            var postHealMissingHealth = (float)(maxHealth - currentHealth + healAmount) / maxHealth;
            var preHealMissingHealth = (float)(maxHealth - currentHealth) / maxHealth;
            var postHealMultistrikeStacks = Mathf.FloorToInt(postHealMissingHealth / missingThreshold);
            var preHealMultistrikeStacks = Mathf.FloorToInt(preHealMissingHealth / missingThreshold);
            // Only a positive band difference removes stacks. A heal that stays within one band
            // changes nothing.
            var diff = postHealMultistrikeStacks - preHealMultistrikeStacks;
            if (diff > 0)
            {
                healedCharacter.RemoveStatusEffect(StatusEffectMultistrikeState.StatusId, diff);
            }
        }
        else if (inputTriggerParams.damage > 0 && inputTriggerParams.attacked != null)
        {
            var damagedCharacter = inputTriggerParams.attacked;
            var damageAmount = inputTriggerParams.damage;
            var currentHealth = damagedCharacter.GetHP();
            var maxHealth = damagedCharacter.GetMaxHP();
            // With max 100, current 70, damage of 10 and a threshold of 0.25, this is 0.2, giving
            // 0 bands. Against 0.3, giving 1 band, the difference of 1 adds one stack.
            var postHealMissingHealth = (maxHealth - currentHealth - damageAmount) / (float)maxHealth;
            var preHealMissingHealth = (maxHealth - currentHealth) / (float)maxHealth;
            var postHealMultistrikeStacks = Mathf.FloorToInt(postHealMissingHealth / missingThreshold);
            var preHealMultistrikeStacks = Mathf.FloorToInt(preHealMissingHealth / missingThreshold);
            var diff = preHealMultistrikeStacks - postHealMultistrikeStacks;
            if (diff > 0)
            {
                damagedCharacter.AddStatusEffect(StatusEffectMultistrikeState.StatusId, diff);
            }
        }
        else
        {
            var state = GetAssociatedCharacter();
            var currentHealth = state.GetHP();
            var maxHealth = state.GetMaxHP();
            // With max 100 and current 40, the missing fraction is 0.6, which at a threshold of
            // 0.25 adds 2 stacks.
            var currentMissingHealth = (maxHealth - currentHealth) / (float)maxHealth;
            var currentMultistrikeStacks = Mathf.FloorToInt(currentMissingHealth / missingThreshold);
            if (currentMultistrikeStacks > 0)
            {
                state.AddStatusEffect(StatusEffectMultistrikeState.StatusId, currentMultistrikeStacks);
            }
        }

        // All the work happens before the first yield, so the coroutine finishes in one step.
        yield break;
    }
}
