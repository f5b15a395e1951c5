/// <summary>
/// Room modifier exposing additional moon phases as an int mask.
/// </summary>
public interface IRoomStateMoonPhaseOverrideModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	int AdditionalPhaseMask { get; }
}
