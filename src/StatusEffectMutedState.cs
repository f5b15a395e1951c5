/// <summary>
/// Blocks trigger firing. When the input allows triggers, it sets canFireTriggers to false in the
/// output and returns true. Otherwise it leaves the output alone.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectMutedState : StatusEffectState
{
    public const string StatusId = "muted";
    
    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        if (inputTriggerParams.canFireTriggers)
        {
            outputTriggerParams.canFireTriggers = false;
            return true;
        }

        return false;
    }
}
