/// <summary>
/// Silence status effect. When a trigger that could fire is tested, it clears the output's
/// canFireTriggers flag and reports that it acted.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectSilencedState : StatusEffectState
{
    public const string StatusId = "silenced";

    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        var triggerType = inputTriggerParams.triggerType;
        // Silence-gained, silence-lost and status-changed triggers are exempt, so they can still
        // fire on a silenced character.
        if (triggerType == CharacterTriggerData.Trigger.OnSilence ||
            triggerType == CharacterTriggerData.Trigger.OnSilenceLost ||
            triggerType == CharacterTriggerData.Trigger.OnStatusEffectChanged)
        {
            return false;
        }

        if (inputTriggerParams.canFireTriggers)
        {
            outputTriggerParams.canFireTriggers = false;
            return true;
        }

        return false;
    }
}
