/*
 * Mirrors the full-moon effect with the moon phases swapped. TestTrigger accepts only OnSilence
 * and OnSilenceLost. On silence, it queues OnMoonshadeLost, and also queues OnMoonlitLost when the
 * character's moon phase mask includes Full. When silence ends, it waits for the character's
 * ResetMoonPhaseUnderstanding coroutine.
 */
using System.Collections;

[SearchWindowPath("Clan")]
public sealed class StatusEffectMoonNewState : StatusEffectState
{
    public const string StatusId = "newmoon";
    
    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        return inputTriggerParams.triggerType switch
        {
            CharacterTriggerData.Trigger.OnSilence => true,
            CharacterTriggerData.Trigger.OnSilenceLost => true,
            _ => false
        };
    }
    
    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        var state = GetAssociatedCharacter();
        // With no associated character, nothing is queued or reset.
        if (state != null)
        {
            switch (inputTriggerParams.triggerType)
            {
                case CharacterTriggerData.Trigger.OnSilence:
                    coreGameManagers.GetCombatManager().QueueTrigger(state, CharacterTriggerData.Trigger.OnMoonshadeLost);
                    // The second trigger is queued only when Full is among the character's phase
                    // flags.
                    if (state.GetMoonPhaseMask().HasFlag(PlayerManager.MoonPhase.Full))
                        coreGameManagers.GetCombatManager().QueueTrigger(state, CharacterTriggerData.Trigger.OnMoonlitLost);
                    break;
                case CharacterTriggerData.Trigger.OnSilenceLost:
                    yield return state.ResetMoonPhaseUnderstanding();
                    break;
            }
        }
    }
}
