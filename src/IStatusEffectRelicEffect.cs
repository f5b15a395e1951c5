/// <summary>
/// Relic effect contract that exposes its status effects as an array of stack data entries.
/// </summary>
public interface IStatusEffectRelicEffect
{
    StatusEffectStackData[] GetStatusEffects();
}
