/// <summary>
/// Room modifier that returns a modified hand size value.
/// </summary>
public interface IRoomStateHandSizeModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	int GetModifiedHandSize();
}
