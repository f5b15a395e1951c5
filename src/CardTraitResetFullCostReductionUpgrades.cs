/// <summary>
/// When an upgrade whose cost reduction is exactly 99 is applied to a card, replaces that reduction
/// with the card's current cost. The cost is computed with card statistics, monsters and relics, so
/// a card costing 3 gets a reduction of 3. Other upgrades, and calls with a null card, are left
/// untouched. The method returns true in every case.
/// </summary>
public sealed class CardTraitResetFullCostReductionUpgrades : CardTraitState, IScaleAppliedUpgradesCardTrait, ICardTraitDataOrState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override bool OnCardBeingUpgraded(CardState cardState, CardState upgradingCardSource, CardUpgradeState cardUpgradeState, ICoreGameManagers coreGameManagers)
	{
		if (cardUpgradeState.GetCostReduction() == 99 && cardState != null)
		{
			CardStatistics cardStatistics = coreGameManagers.GetCardStatistics();
			RelicManager relicManager = coreGameManagers.GetRelicManager();
			MonsterManager monsterManager = coreGameManagers.GetMonsterManager();
			int cost = cardState.GetCost(cardStatistics, monsterManager, relicManager);
			cardUpgradeState.SetCostReduction(cost);
		}
		return true;
	}
}
