/// <summary>
/// Room modifier that returns a modified buff value through GetModifiedBuff.
/// </summary>
public interface IRoomStateBuffModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	int GetModifiedBuff();
}
