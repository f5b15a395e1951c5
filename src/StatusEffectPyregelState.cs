/// <summary>
/// Adds flat bonus damage to hits on a living target that carries this effect. The bonus is the int
/// parameter plus the relic per-stack modifier, times the target's stacks. The modifier's team
/// comes from the associated character. The method returns true only when the damage changed.
/// </summary>
[SearchWindowPath("Clan")]
public sealed class StatusEffectPyregelState : StatusEffectState
{
    public const string StatusId = "pyregel";
    
    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        var attacker = inputTriggerParams.attacker;
        var attacked = inputTriggerParams.attacked;
        // A missing or dead target returns false without writing the output.
        if (attacked == null || !attacked.IsAlive)
        {
            return false;
        }
        
        var stacks = attacked.GetStatusEffectStacks(GetStatusId());
        
        // With a parameter of 2, a modifier of 0 and 3 stacks, 10 damage becomes 16. Zero stacks
        // adds nothing, so the method returns false.
        outputTriggerParams.damage = inputTriggerParams.damage + GetDamageAmount(stacks);
        return outputTriggerParams.damage != inputTriggerParams.damage;
    }

    private int GetDamageAmount(int stacks)
    {
        return (GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType())) * stacks;
    }
}
