/*
 * Runtime state for a mutator. The constructor runs the relic state Setup with the mutator data
 * and optional rules, then keeps a copy of the mutator's required DLC.
 */
using System;
using LansaLix;

[Serializable]
public sealed class MutatorState : RelicState
{
    private DLC requiredDLC;

    public MutatorState(MutatorData mutatorData, MutableRules mutableRules = null)
    {
        Setup(mutatorData, mutableRules);
        requiredDLC = mutatorData.GetRequiredDLC();
    }

    public DLC GetRequiredDLC()
    {
        return requiredDLC;
    }

    public override string ToString()
    {
        return $"{GetAssetName()} {{{nameof(MutatorState)}}}";
    }
}
