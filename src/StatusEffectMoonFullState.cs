/*
 * Reacts to silence starting and ending on the character this effect belongs to. TestTrigger
 * accepts only OnSilence and OnSilenceLost. On silence, OnTriggered queues OnMoonlitLost through
 * the combat manager, and also queues OnMoonshadeLost when the character's moon phase mask
 * includes New. When silence ends, it waits for the character's ResetMoonPhaseUnderstanding
 * coroutine to finish.
 */
using System.Collections;

[SearchWindowPath("Clan")]
public sealed class StatusEffectMoonFullState : StatusEffectState
{
    public const string StatusId = "fullmoon";
    
    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        // Every other trigger type is rejected here.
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
        // With no associated character, the coroutine ends without queuing anything.
        if (state != null)
        {
            switch (inputTriggerParams.triggerType)
            {
                case CharacterTriggerData.Trigger.OnSilence:
                    coreGameManagers.GetCombatManager().QueueTrigger(state, CharacterTriggerData.Trigger.OnMoonlitLost);
                    // HasFlag tests one bit of the mask, so other phases set alongside New do not
                    // matter.
                    if (state.GetMoonPhaseMask().HasFlag(PlayerManager.MoonPhase.New))
                        coreGameManagers.GetCombatManager().QueueTrigger(state, CharacterTriggerData.Trigger.OnMoonshadeLost);
                    break;
                case CharacterTriggerData.Trigger.OnSilenceLost:
                    yield return state.ResetMoonPhaseUnderstanding();
                    break;
            }
        }
    }
}
