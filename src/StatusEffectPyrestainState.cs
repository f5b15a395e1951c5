/// <summary>
/// Raises damage against a living attacked character by its stacks of this effect. Each stack adds
/// the int parameter plus the relic manager's per-stack modifier for the associated character's
/// team. The method returns true only when the total differs from the incoming damage.
/// </summary>
[SearchWindowPath("Clan")]
public sealed class StatusEffectPyrestainState : StatusEffectState
{
    public const string StatusId = "pyrestain";
    
    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        var attacker = inputTriggerParams.attacker;
        var attacked = inputTriggerParams.attacked;
        // Missing or dead targets are skipped, and the output is not touched.
        if (attacked == null || !attacked.IsAlive)
        {
            return false;
        }
        
        var stacks = attacked.GetStatusEffectStacks(GetStatusId());
        
        // With a parameter of 1, a modifier of 1 and 2 stacks, 5 damage becomes 9.
        outputTriggerParams.damage = inputTriggerParams.damage + GetDamageAmount(stacks);
        return outputTriggerParams.damage != inputTriggerParams.damage;
    }

    private int GetDamageAmount(int stacks)
    {
        return (GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType())) * stacks;
    }
}
