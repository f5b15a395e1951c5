/*
 * Defines a shop map node with a currency, a screen prefab, a character, a discount and an ordered
 * list of reward entries, each of which can require a mutator or be limited to once per visit.
 * Triggering plays the base selection sound, then shows the Merchant screen, hands that screen
 * this data and the node's location once it is active, and runs the caller's callback when the
 * screen completes. Visited state comes from the saved goods at the node's location.
 */
using System.Collections.Generic;
using Malee;
using UnityEngine;

[System.Serializable]
public sealed class MerchantRewardData
{
	public RewardData RewardData { get { return rewardData; } }
	public MutatorData RequiredMutator { get { return requiredMutator; } }
	public bool OncePerVisit { get { return oncePerVisit; } }

	[SerializeField]
	private RewardData rewardData;

	[SerializeField]
	private MutatorData requiredMutator;

	[SerializeField]
	private bool oncePerVisit;

	public MerchantRewardData( RewardData rewardData, MutatorData requiredMutator, bool oncePerVisit )
	{
		this.rewardData = rewardData;
		this.requiredMutator = requiredMutator;
		this.oncePerVisit = oncePerVisit;
	}
}

[CreateAssetMenu(fileName = "MerchantData", menuName = "Hades/MerchantData", order = 2105)]
[System.Serializable]
public sealed class MerchantData : MapNodeData, IRewardGiver
{
	public enum Currency
	{
		Gold = 0
	}

	[System.Serializable]
	private class MerchantRewardDataList : Malee.ReorderableArray<MerchantRewardData> { }

	[Header("Merchant Data"), Space, SerializeField]
	private Currency currency;

	[SerializeField]
	private GameObject merchantScreenContentPrefab;

	[SerializeField]
	private MerchantCharacterData characterData;

	[SerializeField]
	private float discountPercent;

	[Reorderable, SerializeField]
	private MerchantRewardDataList rewards;

	public Currency GetCurrency() { return currency; }
	public GameObject GetContentPrefab() { return merchantScreenContentPrefab; }
	public MerchantCharacterData GetCharacter() { return characterData; }
	public string GetRewardGiverID() { return GetID(); }
	public int GetNumRewards() { return rewards.Count; }
	public float GetDiscountPercent() { return discountPercent; }

	/// <summary>
	/// Out-of-range indexes give null: with 3 rewards, both -1 and 3 return null.
	/// </summary>
	public MerchantRewardData GetReward(int index)
	{
		if (index < 0 || index >= GetNumRewards())
		{
			return null;
		}
		return rewards[index];
	}

	/// <summary>
	/// A merchant can always be opened, whatever the location.
	/// </summary>
	public override bool CanBeTriggered(RewardState.Location location, SaveManager saveManager)
	{
		return true;
	}

	/// <summary>
	/// True only when every saved good at this location is marked Seen; TrueForAll on an empty list
	/// is true, so a location with no goods counts as visited.
	/// </summary>
	public override bool HasBeenVisited(RewardState.Location location, SaveManager saveManager)
	{
		return saveManager.GetMerchantGoodsAtDistance(location, true).TrueForAll(g => g.Seen);
	}

	public override void TriggerNode(RewardState.Location location, SaveManager saveManager, ScreenManager screenManager, System.Action callback = null)
	{
		base.TriggerNode( location, saveManager, screenManager, callback );

		var screenName = GetScreenNameAndType(location, out ScreenManager.ScreenActiveCallback screenCallback);
		LoadRelevantMerchantScreen(screenManager, screenName, screenCallback, callback);
	}

	/// <summary>
	/// The completion handler ignores the screen's result and only forwards to the map's callback,
	/// which may be null.
	/// </summary>
	private void LoadRelevantMerchantScreen(ScreenManager screenManager, ScreenName screenName, ScreenManager.ScreenActiveCallback screenCallback, System.Action callback)
	{
		screenManager.ShowScreen(screenName, screenCallback);
		screenManager.OnScreenCompleted(screenName, _ => callback?.Invoke()); //Pass in the map callback
	}

	/// <summary>
	/// Always returns the Merchant screen, and the callback captures location so the screen gets
	/// this node's data and place once active.
	/// </summary>
	private ScreenName GetScreenNameAndType(RewardState.Location location, out ScreenManager.ScreenActiveCallback callback)
	{
		var currency = GetCurrency();
		callback = (screen) =>
		{
			var merchantScreen = screen as MerchantScreen;
			merchantScreen.SetData(this, location);
		};
		return ScreenName.Merchant;
	}

	/// <summary>
	/// Adds every entry's rewards without checking RequiredMutator, so mutator-gated goods are
	/// included too.
	/// </summary>
	public override void CollectAllPossibleRewardDatas( HashSet<GrantableRewardData> intoSet )
	{
		foreach( var rewardElem in rewards )
		{
			rewardElem.RewardData.GatherAllPossibleRewards( intoSet );
		}
	}
}
