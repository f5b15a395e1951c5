/*
 * When it triggers, grants one stack of relentless, but only once the character has no countdown
 * stacks left and does not already have relentless.
 */
using System.Collections;

[SearchWindowPath("Other")]
public sealed class StatusEffectRelentlessCountdownState : StatusEffectState
{
    public const string StatusId = "relentlesscountdown";

    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        var state = inputTriggerParams.associatedCharacter;
        // Both conditions are needed: countdown stacks still remaining, or relentless already
        // present, both block the grant.
        if (state.GetStatusEffectStacks(StatusId) <= 0 &&
            state.GetStatusEffectStacks(StatusEffectRelentlessState.StatusId) <= 0)
        {
            state.AddStatusEffect(StatusEffectRelentlessState.StatusId, 1);
        }

        yield break;
    }
}
