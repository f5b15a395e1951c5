/// <summary>
/// Room modifier for card costs: one cost using the relic manager, one card-played cost without it.
/// </summary>
public interface IRoomStateCostModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	int GetModifiedCost(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager);

	int GetModifiedCardPlayedCost(CardState cardState, CardStatistics cardStatistics);
}
