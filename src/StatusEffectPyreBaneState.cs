/*
 * Never fires, because TestTrigger returns false and OnTriggered does nothing. Its magnitude is
 * the raw int parameter whatever the stack count. Its one effect is on targetability: in combat, a
 * character at exactly 1 HP that also has lifelink cannot be targeted.
 */
using System.Collections;

[SearchWindowPath("True Final Boss")]
public class StatusEffectPyreBaneState : StatusEffectState
{
    public const string StatusId = "pyrebane";

    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        return false;
    }

    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public override int GetEffectMagnitude(int stacks = 1)
    {
        return GetParamInt();
    }
    
    public override bool GetUnitIsTargetable(bool inCombat)
    {
        var state = GetAssociatedCharacter();
        // Stays targetable unless every condition holds: there is a character, it is at 1 HP, it
        // has lifelink, and combat is running.
        return state == null || state.GetHP() != 1 || !state.HasStatusEffect("lifelink") || !inCombat;
    }
}
