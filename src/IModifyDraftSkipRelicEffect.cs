/// <summary>
/// Relic effect changing draft skip: gold, pyre health cost, which applies, hidden button.
/// </summary>
public interface IModifyDraftSkipRelicEffect : IRelicEffect
{
	int GoldForSkipping { get; }

	int PyreHealthCostForSkipping { get; }

	bool CostsPyreHealthInsteadOfGold { get; }

	bool HideSkipButton { get; }
}
