using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(VerticalLayoutGroup))]
public sealed class CardUpgradeDisplayContainer : MonoBehaviour
{
	[SerializeField] private bool _isRegionRunDisplay;
	public CardType cardType { get; set; }

	private LayoutGroup layoutGroup = null;

	public void DisplayUpgrades(List<CardUpgradeState> upgrades, List<CardUpgradeState> temporaryUpgrades, int minimumSlotCount = 0)
	{
		SaveManager saveManager = AllGameManagers.Instance?.GetSaveManager();
		// With no save manager, minimumSlotCount is kept as passed.
		if (saveManager != null && !saveManager.IsRegionRun && _isRegionRunDisplay)
		{
			// Don't show minimum slot count for non-region runs -- only concerned with the permanent
			minimumSlotCount = 0;
		}

		List<CardUpgradeState> data;
		// The pooled list starts as a copy of upgrades, so the filtering below never changes the
		// caller's lists. It goes back to the pool when the method ends.
		using var usingList = LansaLix.GenericPools.GetList(out data, upgrades);;
		data.AddRange(temporaryUpgrades);

		// Remove any upgrades that shouldn't show
		data.RemoveAll(upgrade => !upgrade.ShouldShowIcon());

		// Remove upgrades that don't match the run type of this display
		data.RemoveAll(upgrade => upgrade.GetIsRegionRunUpgrade() != _isRegionRunDisplay);

		// Null entries pad the list out to the minimum slot count, and each one shows as an empty
		// slot matching the card type.
		while (data.Count < minimumSlotCount)
		{
			data.Add(null);
		}

		// The layout group is looked up once and cached. The class's RequireComponent attribute
		// guarantees it exists.
		layoutGroup = layoutGroup ?? GetComponent<LayoutGroup>();
		GameObjectUtil.PopulateViewList<CardUpgradeState, CardUpgradeDisplayElement, CardType>(layoutGroup, data, cardType);
	}
}
