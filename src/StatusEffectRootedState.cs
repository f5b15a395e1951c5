/// <summary>
/// Stops the character it belongs to from moving. It always sets the output movement speed to 0 and
/// returns true. For a treasure collector, it also stops attacking, healing and trigger firing.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectRootedState : StatusEffectState
{
    public const string StatusId = "rooted";
    
    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        outputTriggerParams.movementSpeed = 0;

        var associatedCharacter = inputTriggerParams.associatedCharacter;
        
        // A null associated character counts as not a treasure collector.
        if (associatedCharacter?.IsTreasureCollector() ?? false)
        {
            // Writes only when either ability is currently allowed, so both flags are cleared
            // together.
            if (inputTriggerParams.canAttackOrHeal || inputTriggerParams.canFireTriggers)
            {
                outputTriggerParams.canAttackOrHeal = false;
                outputTriggerParams.canFireTriggers = false;
            }
        }
        
        return true;
    }
}
