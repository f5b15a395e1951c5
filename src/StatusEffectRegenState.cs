/*
 * Heals the character it belongs to each time it triggers, from the second turn onward. The heal
 * is the int parameter plus the relic per-stack modifier, times the current stacks. It is applied
 * through ApplyHeal with true as its second argument.
 */
using System.Collections;

[SearchWindowPath("Core")]
public sealed class StatusEffectRegenState : StatusEffectState
{
    public const string StatusId = "regen";

    public override int GetTriggerOrder()
    {
        // Returns 1 as this effect's place in the trigger ordering.
        return 1;
    }

    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        var combatManager = coreGameManagers.GetCombatManager();
        // Regen does nothing on turn 0. Without a combat manager, this turn check is skipped
        // entirely.
        if (combatManager != null && combatManager.GetTurnCount() == 0)
            return false;

        var stacks = inputTriggerParams.associatedCharacter.GetStatusEffectStacks(GetStatusId());
        return stacks > 0;
    }

    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        var combatManager = coreGameManagers.GetCombatManager();
        // The turn and stack checks run again here, so a call that skipped TestTrigger or came
        // after stacks changed still heals correctly.
        if (combatManager != null && combatManager.GetTurnCount() == 0)
            yield break;

        var stacks = inputTriggerParams.associatedCharacter.GetStatusEffectStacks(GetStatusId());
        if (stacks <= 0) yield break;

        yield return inputTriggerParams.associatedCharacter.ApplyHeal(GetRegenAmount(stacks), true);
    }
    
    public override int GetEffectMagnitude(int stacks = 1)
    {
        return GetRegenAmount(stacks);
    }

    /// <summary>
    /// With a parameter of 1, a modifier of 0 and 4 stacks, the heal is 4.
    /// </summary>
    private int GetRegenAmount(int stacks)
    {
        return (GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType())) * stacks;
    }
}
