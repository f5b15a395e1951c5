/// <summary>
/// Relic effect contract that answers, from one params object, whether a status effect should be
/// removed.
/// </summary>
public interface IShouldRemoveStatusEffectRelicEffect
{
    bool GetShouldRemove(GetShouldRemoveRelicEffectParams relicEffectParams);
}
