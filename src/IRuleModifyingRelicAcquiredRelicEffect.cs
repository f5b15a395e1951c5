/// <summary>
/// Relic effect hook that takes a single params object when a relic is acquired.
/// </summary>
public interface IRuleModifyingRelicAcquiredRelicEffect : IRelicEffect
{
    void OnRelicAcquired(RuleModifyingRelicAcquiredRelicEffectParams relicEffectParams);
}
