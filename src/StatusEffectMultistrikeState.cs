/// <summary>
/// Raises an attack count by the character's multistrike stacks. The magnitude is the int parameter
/// plus stacks minus one. The count grows by that magnitude less one, never by a negative amount.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectMultistrikeState : StatusEffectState
{
    public const string StatusId = "multistrike";

    public override bool TestTrigger(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams,
        ICoreGameManagers coreGameManagers)
    {
        var stacks = inputTriggerParams.associatedCharacter.GetStatusEffectStacks(GetStatusId());

        // -1 marks an unset count, so it starts at a single hit.
        if (outputTriggerParams.count == -1)
        {
            outputTriggerParams.count = 1;
        }

        if (stacks > 0)
        {
            // With a parameter of 1 and 2 stacks, the magnitude is 2 and one extra hit is added.
            var addition = UnityEngine.Mathf.Max(0, GetEffectMagnitude(stacks) - 1);
            outputTriggerParams.count += addition;
        }

        // Returns true even with zero stacks, after the count has been normalised.
        return true;
    }

    public override int GetEffectMagnitude(int stacks = 1)
    {
        return GetParamInt() + stacks - 1;
    }
}
