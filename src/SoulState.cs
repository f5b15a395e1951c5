/*
 * Runtime state of a soul, a relic whose source relic data is a SoulData. The tier, class and
 * unlock accessors read through that data and fall back to 0 or null when it is absent.
 */
using System;

[Serializable]
public sealed class SoulState : RelicState
{
    public int TierLevel => GetSoulData().OrNull()?.GetTierLevel() ?? 0;
    public ClassData LinkedClass => GetSoulData().OrNull()?.GetLinkedClass();
    public int UnlockLevel => GetSoulData().OrNull()?.GetUnlockLevel() ?? 0;
    public UnlockCriteria UnlockCriteria => GetSoulData().OrNull()?.GetUnlockCriteria();
    public SoulData NextTier => GetSoulData().OrNull()?.GetNextTier();

    public SoulData GetSoulData()
    {
        return GetSourceRelicData() as SoulData;
    }

    public SoulState()
    {
    }
    
    public SoulState(SoulData soulData)
    {
        Initialize(soulData);
    }
    
    public SoulState(SoulData soulData, MutableRules mutableRules)
    {
        Initialize(soulData, mutableRules);
    }

    private void Initialize(SoulData soulData, MutableRules mutableRules = null)
    {
        Setup(soulData, mutableRules);
    }

    public bool IsClassSpecific()
    {
        return LinkedClass != null;
    }
    
    public SoulData.SoulType GetSoulType()
    {
        // A source relic that is not SoulData reports SoulType.None, which SoulHelper's switches
        // log as unhandled.
        return (GetSourceRelicData() as SoulData)?.GetSoulType() ?? SoulData.SoulType.None;
    }

    public override string ToString()
    {
        // For example, an asset named X renders as "X {SoulState}".
        return $"{GetAssetName()} {{{nameof(SoulState)}}}";
    }
}
