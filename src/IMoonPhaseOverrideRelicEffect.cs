/// <summary>
/// Relic effect exposing additional moon phases as an int mask value.
/// </summary>
public interface IMoonPhaseOverrideRelicEffect : IRelicEffect
{
	int AdditionalPhaseMask { get; }
}
