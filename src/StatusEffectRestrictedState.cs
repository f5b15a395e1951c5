/// <summary>
/// Blocks attacking and healing. When the input allows them, it sets canAttackOrHeal to false in
/// the output and returns true. Otherwise it returns false and leaves the output alone.
/// </summary>
[SearchWindowPath("Clan")]
public sealed class StatusEffectRestrictedState : StatusEffectState
{
    public const string StatusId = "restricted";
    
    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        if (inputTriggerParams.canAttackOrHeal)
        {
            outputTriggerParams.canAttackOrHeal = false;
            return true;
        }

        return false;
    }
}
