/*
 * Relic effect that adds a cost multiplier for one reward type.
 */
using System;

public interface IMerchantRelicEffect : IRelicEffect
{
    Type RewardType { get; }
    float AdditionalCostMultiplier { get; }
    bool ActivateSecondaryCosts => false;
}
