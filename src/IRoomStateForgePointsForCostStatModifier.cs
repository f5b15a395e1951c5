/// <summary>
/// Room modifier turning a card cost into a modified forge points stat.
/// </summary>
public interface IRoomStateForgePointsForCostStatModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	int GetModifiedStat(int cost, CardState cardState, ICoreGameManagers coreGameManagers);
}
