/// <summary>
/// Room modifier turning a card cost into a modified ember stat.
/// </summary>
public interface IRoomStateEmberForCostStatModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	int GetModifiedStat(int cost, CardState cardState, ICoreGameManagers coreGameManagers);
}
