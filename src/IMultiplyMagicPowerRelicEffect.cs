/// <summary>
/// Relic effect giving an int multiplier applied to magic power.
/// </summary>
public interface IMultiplyMagicPowerRelicEffect : IRelicEffect
{
	int GetMagicPowerMultiplier();
}
