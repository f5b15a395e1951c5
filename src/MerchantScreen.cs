/*
 * Runs the merchant shop screen. Once the save, status effect and player managers and the merchant
 * data are all present, it loads the active goods at the merchant location. It splits them into
 * items, sorted by cost into details views, and services, sorted by service index into fixed
 * service slots. All of these share one goodUIs list that selection, refreshes, purchases and
 * replay lookups walk. A purchase goes through TryPurchase and GrantGood, which take payment
 * before or after the grant depending on the reward's interaction type and then refresh
 * affordability, purchasability and claimed state. Gold and pyre HP signals rerun those refreshes,
 * ApplyScreenInput routes all input, and a reroll replaces only the item views, with animation.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Audio;
using LansaLix.Logging;
using LansaLix.Loading;
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class MerchantScreen : UIScreen
{
	/// <summary>
	/// Snapshot of the values the static refresh helpers need, so RefreshAffordability and
	/// RefreshPurchasability can run without a screen instance. Gold comes from the save manager,
	/// or in HandleGoldChanged from the signal's new value.
	/// </summary>
	public struct RefreshParameters
	{
		public SaveManager saveManager;

		public List<MerchantGoodUIBase> goodUIs;

		public MerchantData.Currency currency;

		public int gold;

		public int pyreDamageOnPurchase;

		public int pyreHealth;
	}

	[SerializeField]
	private AllGameData allGameData;

	[SerializeField]
	private Transform contentRoot;

	[SerializeField]
	private MerchantScreenContent content;

	private SaveManager saveManager;

	private RelicManager relicManager;

	private PlayerManager playerManager;

	private FloatingRewardManager floatingRewardManager;

	private StatusEffectManager statusEffectManager;

	private bool isZoomAllowed;

	private RewardState.Location merchantLocation;

	private MerchantData sourceMerchantData;

	private MerchantData.Currency currency;

	/// <summary>
	/// Holds item details views and service views in insertion order. After Initialize the items
	/// come first; after a reroll the services come first. Code that needs a position among items
	/// therefore counts only MerchantGoodDetailsUI entries.
	/// </summary>
	private List<MerchantGoodUIBase> goodUIs = new List<MerchantGoodUIBase>();

	private GrantableRewardData focusedRewardData;

	private MerchantCharacterUI character => GameObjectUtil.OrNull(content)?.Character;

	private TooltipHoverComponent cardTooltipHelper => GameObjectUtil.OrNull(content)?.CardTooltipHelper;

	private HorizontalLayoutGroup goodsHorizontalLayout => content?.GoodsContainer?.GetComponent<HorizontalLayoutGroup>();

	public override ScreenName GetScreenName()
	{
		return ScreenName.Merchant;
	}

	/// <summary>
	/// Picks the first unclaimed non-service good in goodUIs order and falls back to the first
	/// unclaimed service. For example, [claimed item, service S, item I] yields I, and [service S,
	/// claimed item] yields S. Returns null when everything is claimed.
	/// </summary>
	public override IGameUIComponent GetDefaultGameUISelectable()
	{
		MerchantGoodUIBase firstService = null;
		foreach (MerchantGoodUIBase goodUI in goodUIs)
		{
			if (goodUI?.GoodState != null && !goodUI.GoodState.Claimed)
			{
				if (goodUI.GoodState.IsService)
				{
					firstService = firstService ?? goodUI;
					continue;
				}
				return goodUI.SelectableUI;
			}
		}
		return firstService?.SelectableUI;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// SetData may have instantiated content under contentRoot, so its object is destroyed
		// explicitly along with the screen.
		if (content)
		{
			UnityEngine.Object.Destroy(content.gameObject);
			content = null;
		}
		// Removes the handlers added in NewProviderAvailable so the save manager's signals stop
		// reaching this screen.
		saveManager?.goldChangedSignal.RemoveListener(HandleGoldChanged);
		saveManager?.pyreHPChangedSignal.RemoveListener(HandleTowerHPChanged);
	}

	public override void NewProviderAvailable(IProvider provider)
	{
		base.NewProviderAvailable(provider);
		DepInjector.MapProvider(provider, ref floatingRewardManager);
		DepInjector.MapProvider(provider, ref statusEffectManager);
		DepInjector.MapProvider(provider, ref playerManager);
		DepInjector.MapProvider(provider, ref relicManager);
		// Listeners are attached only when the save manager mapping reports success, which pairs
		// with the removals in OnDestroy.
		if (DepInjector.MapProvider(provider, ref saveManager))
		{
			saveManager.goldChangedSignal.AddListener(HandleGoldChanged);
			saveManager.pyreHPChangedSignal.AddListener(HandleTowerHPChanged);
		}
	}

	public void SetData(MerchantData data, RewardState.Location location)
	{
		if (data != null)
		{
			// Swaps content only when the merchant supplies a prefab and the current content is
			// missing or its name doesn't match that prefab, so the same merchant reuses the
			// existing instance.
			if (data.GetContentPrefab() != null && (content == null || !GameObjectUtil.NameMatchesPrefab(content.gameObject, data.GetContentPrefab())))
			{
				if (content)
				{
					UnityEngine.Object.Destroy(content.gameObject);
				}
				GameObject contentObject = UnityEngine.Object.Instantiate(data.GetContentPrefab(), contentRoot);
				contentObject.transform.SetLocalPosition(0f, 0f);
				content = contentObject.GetComponent<MerchantScreenContent>();
			}
			// Runs after any swap, so the character comes from the content in use; it needs
			// content to exist whenever data is non-null.
			character.Initialize(data.GetCharacter(), allGameData.GetBalanceData().GetAnimationTimingData(), saveManager);
		}
		sourceMerchantData = data;
		// Keeps the previous currency when data is null, as the block above allows for it.
		currency = data?.GetCurrency() ?? currency;
		merchantLocation = location;
		// CanInitialize below needs the save, status effect and player managers besides the base
		// checks.
		TryInitialize();
	}

	private void Update()
	{
		character?.UpdateSFXTimer();
	}

	protected override bool CanInitialize()
	{
		if (base.CanInitialize() && saveManager != null && statusEffectManager != null)
		{
			return playerManager != null;
		}
		return false;
	}

	protected override void Initialize()
	{
		Log.Info(LogGroups.Gameflow, "Entered Merchant");
		base.Initialize();
		PreviouslySelectedUI = null;
		soundManager.TransitionToSnapshot("Merchant");
		List<MerchantGoodState> goods = new List<MerchantGoodState>();
		// Only active goods at this location are shown. Each good loads its reward data before
		// anything reads RewardData. Zooming becomes allowed once any card reward is present and
		// the content has a zoom button.
		goods.AddRange(saveManager.GetMerchantGoodsAtDistance(merchantLocation, activeOnly: true));
		goods.ForEach(delegate(MerchantGoodState g)
		{
			g.LoadRewardData(saveManager);
			g.MarkAsSeen();
			if (g.RewardData is CardRewardData && content.ZoomButton != null)
			{
				isZoomAllowed = true;
			}
		});
		List<MerchantGoodState> serviceGoods = new List<MerchantGoodState>();
		List<MerchantGoodState> itemGoods = new List<MerchantGoodState>();
		foreach (MerchantGoodState item in goods)
		{
			if (item.IsService)
			{
				serviceGoods.Add(item);
			}
			else
			{
				itemGoods.Add(item);
			}
		}
		GameObjectUtil.OrNull(cardTooltipHelper)?.EnableCardLayoutGroup();
		// Items are populated before services, which places item details views ahead of service
		// views in goodUIs.
		PopulateGoods(itemGoods);
		PopulateServices(serviceGoods);
		ProvideStatusEffectManager();
		// fromInitialization skips RefreshSelectedButton on entry.
		RefreshGoods(animateClaimed: false, fromInitialization: true);
		character.ShowGreeting();
		NotifyRelicTriggered(goods);
		// The zoom button starts hidden; pointer enter and input mode changes show it later.
		content.ZoomButton?.gameObject.SetActive(value: false);
	}

	/// <summary>
	/// Hands the status effect manager to every relic tooltip provider under the goods container.
	/// RerollItems calls this again because it rebuilds the details views.
	/// </summary>
	private void ProvideStatusEffectManager()
	{
		RelicTooltipProvider[] tooltipProviders = content.GoodsContainer.GetComponentsInChildren<RelicTooltipProvider>();
		for (int i = 0; i < tooltipProviders.Length; i++)
		{
			tooltipProviders[i].SetStatusEffectManager(statusEffectManager);
		}
	}

	/// <summary>
	/// Marks locked goods non-interactable, sorts by cost for this merchant in ascending order,
	/// logs that order and then builds details views. Without tweenInPlace the whole goodUIs list
	/// is reset; with it only non-service entries are dropped, and the new views scale in one by
	/// one. List.Sort is not stable, so goods of equal cost may not keep their input order.
	/// </summary>
	private void PopulateGoods(List<MerchantGoodState> goods, bool tweenInPlace = false)
	{
		MarkDiscoveredGoods(goods, saveManager);
		goods.Sort(delegate(MerchantGoodState firstGood, MerchantGoodState secondGood)
		{
			if (firstGood == null || secondGood == null)
			{
				return 0;
			}
			int cost = firstGood.GetCost(sourceMerchantData);
			return cost.CompareTo(secondGood.GetCost(sourceMerchantData));
		});
		DeterminismLogMerchantGoods(sourceMerchantData, goods);
		if (!tweenInPlace)
		{
			goodUIs.Clear();
			AddGoodsToGoodUIs(goods);
		}
		else
		{
			ClearNonServiceGoods();
			AddGoodsToGoodUIs(goods);
			AnimateGoodUIs(goods);
		}
	}

	/// <summary>
	/// Unlocked rewards are flagged in the metagame save to be discovered when visible. Locked ones
	/// stay in the list but become non-interactable.
	/// </summary>
	public static void MarkDiscoveredGoods(List<MerchantGoodState> goods, SaveManager saveManager)
	{
		for (int i = goods.Count - 1; i >= 0; i--)
		{
			GrantableRewardData rewardData = goods[i].RewardData;
			if (rewardData.IsContentUnlocked(saveManager))
			{
				rewardData.MarkDiscoveredWhenVisible(saveManager.GetMetagameSave());
			}
			else
			{
				goods[i].MarkNonInteractable();
			}
		}
	}

	private void ClearNonServiceGoods()
	{
		for (int i = goodUIs.Count - 1; i >= 0; i--)
		{
			if (!goodUIs[i].GoodState.IsService)
			{
				goodUIs.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// The returned views are appended, so entries already in goodUIs, such as kept service views,
	/// stay ahead of them.
	/// </summary>
	private void AddGoodsToGoodUIs(List<MerchantGoodState> goods)
	{
		List<MerchantGoodDetailsUI> detailsUIs = GameObjectUtil.PopulateViewList<MerchantGoodState, MerchantGoodDetailsUI, MerchantData>(content.GoodsContainer, goods, sourceMerchantData);
		goodUIs.AddRange(detailsUIs);
	}

	/// <summary>
	/// Pairs the k-th non-service view in goodUIs with goods[k]; service entries are skipped
	/// without advancing goodIndex. Each view collapses to zero scale at once, then on a delay is
	/// set, grown back to full size and shaken.
	/// </summary>
	private void AnimateGoodUIs(List<MerchantGoodState> goods)
	{
		int goodIndex = 0;
		for (int i = 0; i < goodUIs.Count && goodIndex < goods.Count; i++)
		{
			MerchantGoodUIBase goodUI = goodUIs[i];
			MerchantGoodState good = goods[goodIndex];
			if (goodUI.GoodState.IsService)
			{
				continue;
			}
			goodUI.transform.DOScale(0f, 0f);
			// Staggers each reveal by 0.3 seconds after a 0.1 second lead, e.g. the third item
			// appears at 2 * 0.3 + 0.1 = 0.7 seconds. Each closure captures its own copy of
			// goodIndex, so the delayed call reads the value the delay was computed from.
			int revealIndex = goodIndex;
			DOVirtual.DelayedCall(goodIndex * 0.3f + 0.1f, delegate
			{
				// Guards against the view being destroyed before the delayed call fires; the inner
				// call checks again for the same reason.
				if (goodUI != null)
				{
					goodUI.Set(good, sourceMerchantData, revealIndex);
					goodUI.RefreshClaimed(animate: false);
					goodUI.transform.DOScale(1f, 0.1f);
					DOVirtual.DelayedCall(0.1f, delegate
					{
						if (goodUI != null)
						{
							goodUI.transform.DOShakeScale(0.3f, 0.3f, 10, 90f);
						}
					});
				}
			});
			goodIndex++;
		}
	}

	/// <summary>
	/// Fills the fixed service slots in order of MerchantServiceIndex, and a good with null reward
	/// data compares as equal. Unused slots are cleared, and goods beyond the slot count get no
	/// view, only a warning. For example, three slots and two goods fill slots 0 and 1 and clear
	/// slot 2.
	/// </summary>
	private void PopulateServices(List<MerchantGoodState> serviceGoods)
	{
		List<MerchantServiceUI> serviceUIs = content?.ServiceUIs;
		if (serviceUIs.IsNullOrEmpty())
		{
			return;
		}
		serviceGoods?.Sort((MerchantGoodState a, MerchantGoodState b) => a.RewardData?.MerchantServiceIndex.CompareTo(b.RewardData?.MerchantServiceIndex) ?? 0);
		int count = serviceGoods?.Count ?? 0;
		for (int i = 0; i < serviceUIs.Count; i++)
		{
			if (count > i)
			{
				serviceUIs[i].Set(serviceGoods[i], sourceMerchantData, 0);
				goodUIs.Add(serviceUIs[i]);
			}
			else
			{
				serviceUIs[i].Clear();
			}
		}
		if (count > serviceUIs.Count)
		{
			Log.Warning(LogGroups.UI, $"MerchantScreen can't display more than {serviceUIs.Count} services!");
		}
	}

	/// <summary>
	/// Does nothing without a save manager. It builds one snapshot of gold, pyre damage per
	/// purchase and tower HP, then updates affordability and purchasability for every view. It then
	/// refreshes claimed state, animated only when called from a grant.
	/// </summary>
	public void RefreshGoods(bool animateClaimed = false, bool fromInitialization = false)
	{
		if (saveManager != null)
		{
			RefreshParameters parameters = new RefreshParameters
			{
				saveManager = saveManager,
				goodUIs = goodUIs,
				currency = currency,
				gold = saveManager.GetGold(),
				pyreDamageOnPurchase = relicManager.GetPyreDamageForMerchantPurhcase(),
				pyreHealth = playerManager.GetTowerHP()
			};
			RefreshAffordability(parameters);
			RefreshPurchasability(parameters);
			foreach (MerchantGoodUIBase goodUI in goodUIs)
			{
				goodUI.RefreshClaimed(animateClaimed);
			}
			if (!fromInitialization)
			{
				RefreshSelectedButton();
			}
		}
	}

	/// <summary>
	/// Clearing goodUIs before closing keeps later refreshes and lookups away from this visit's
	/// views; the close runs through a loading screen task.
	/// </summary>
	private void ReturnToMap()
	{
		soundManager.TransitionToSnapshot("Map");
		goodUIs.Clear();
		LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.FullScreen, base.Close));
	}

	/// <summary>
	/// Ignores missing, claimed or unaffordable goods. The character is disabled here and
	/// re-enabled by GrantGood's completion callback. Draft rewards are paid first, then granted as
	/// prepaid once their floating reward's callback runs. Other rewards are granted first and paid
	/// inside the grant callback. The purchase counter goes up once for every accepted attempt on
	/// either path.
	/// </summary>
	private void TryPurchase(MerchantGoodUIBase goodUI)
	{
		MerchantGoodState merchantGood = goodUI?.GoodState;
		if (merchantGood == null || merchantGood.Claimed)
		{
			return;
		}
		if (!saveManager.CanAfford(merchantGood.GetCost(sourceMerchantData)))
		{
			return;
		}
		if (character)
		{
			character.enabled = false;
		}
		ReplayRecordBuyButton(goodUI);
		if (merchantGood.RewardData.interactionType == GrantableRewardData.InteractionType.Draft)
		{
			saveManager.PurchaseReward(merchantGood.RewardData, merchantGood.GetCost(sourceMerchantData), currency);
			relicManager.ApplyPyreDamageForMerchantPurchaseIfNecessary();
			character?.HandleGoodPurchased();
			goodUI.CreateFloatingReward(floatingRewardManager, new FloatingRewardUI.Data
			{
				type = RewardType.Generic
			}, delegate
			{
				GrantGood(goodUI, prepaid: true);
			});
		}
		else
		{
			GrantGood(goodUI, prepaid: false);
		}
		saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulMerchantPurchases, 1, afterCrewUnlocked: false);
	}

	/// <summary>
	/// Reads the cost once, before the grant, so the same number feeds the grant, the deferred
	/// payment and analytics. Targeted rewards play the pre-purchase sounds first.
	/// </summary>
	private void GrantGood(MerchantGoodUIBase goodUI, bool prepaid)
	{
		MerchantGoodState good = goodUI?.GoodState;
		int cost = good.GetCost(sourceMerchantData);
		if (good.RewardData.interactionType == GrantableRewardData.InteractionType.Targeted)
		{
			SoundManager.PlaySfxSignal.Dispatch("UI_Prepurchase");
			character?.PlaySFX(MerchantCharacterData.MerchantChatterSFX.Merchant_Prepurchase);
		}
		// The first callback refreshes with animated claimed state. When not prepaid, it charges
		// the cost, applies pyre damage and shows the floating reward, passing HandleGoodPurchased
		// as its callback or calling it directly when no floating reward can be shown. Analytics
		// are sent in both cases.
		good.GrantReward(saveManager, playerManager, screenManager, allGameManagers, delegate(GrantResult grantResult)
		{
			RefreshGoods(animateClaimed: true);
			character?.PlaySFX(MerchantCharacterData.MerchantChatterSFX.Merchant_Purchase, ignoreSfxTimeout: true);
			if (!prepaid)
			{
				saveManager.PurchaseReward(good.RewardData, cost, currency);
				relicManager.ApplyPyreDamageForMerchantPurchaseIfNecessary();
				FloatingRewardUI.Data floatingReward = good.RewardData.GetFloatingReward();
				if (floatingReward != null && floatingRewardManager != null)
				{
					if (character != null)
					{
						goodUI.CreateFloatingReward(floatingRewardManager, floatingReward, character.HandleGoodPurchased);
					}
					else
					{
						goodUI.CreateFloatingReward(floatingRewardManager, floatingReward);
					}
				}
				else
				{
					character?.HandleGoodPurchased();
				}
			}
			AnalyticsTrackBuy(good, grantResult, cost, currency, saveManager);
		}, delegate
		{
			// Re-enables the character when it is still present as the grant completes.
			if (character)
			{
				character.enabled = true;
			}
		}, GrantableRewardData.Source.Merchant, cost, prepaid);
	}

	/// <summary>
	/// Uses the new gold from the signal instead of rereading the save. Only affordability depends
	/// on gold, so purchasability is left alone.
	/// </summary>
	public void HandleGoldChanged(SaveManager.GoldChangedSignalData data)
	{
		RefreshAffordability(new RefreshParameters
		{
			saveManager = saveManager,
			goodUIs = goodUIs,
			currency = currency,
			gold = data.newGold,
			pyreDamageOnPurchase = relicManager.GetPyreDamageForMerchantPurhcase(),
			pyreHealth = playerManager.GetTowerHP()
		});
	}

	/// <summary>
	/// Reruns both checks, since affordability takes pyre health and per-purchase damage. The
	/// signal payload is unused; HP is read from the player manager.
	/// </summary>
	private void HandleTowerHPChanged(SaveManager.PyreHPChangedSignalData data)
	{
		RefreshParameters parameters = new RefreshParameters
		{
			saveManager = saveManager,
			goodUIs = goodUIs,
			currency = currency,
			gold = saveManager.GetGold(),
			pyreDamageOnPurchase = relicManager.GetPyreDamageForMerchantPurhcase(),
			pyreHealth = playerManager.GetTowerHP()
		};
		RefreshAffordability(parameters);
		RefreshPurchasability(parameters);
	}

	public static void RefreshAffordability(RefreshParameters data)
	{
		data.goodUIs?.ForEach(delegate(MerchantGoodUIBase g)
		{
			g.RefreshAffordable(data.gold, data.currency, data.pyreHealth, data.pyreDamageOnPurchase);
		});
	}

	/// <summary>
	/// Skipped entirely without a save manager, while RefreshAffordability runs with whatever
	/// values the parameters carry.
	/// </summary>
	public static void RefreshPurchasability(RefreshParameters data)
	{
		if (data.saveManager != null)
		{
			data.goodUIs?.ForEach(delegate(MerchantGoodUIBase g)
			{
				g.RefreshPurchasable(data.saveManager);
			});
		}
	}

	/// <summary>
	/// The item ID falls back to "None". For a CardUpgrade grant that came from a relic reward, the
	/// relic's ID becomes the item ID and the grant's item ID moves to secondaryId.
	/// </summary>
	public static void AnalyticsTrackBuy(MerchantGoodState good, GrantResult grantResult, int pricePaid, MerchantData.Currency currency, SaveManager saveManager)
	{
		string secondaryId = "";
		string itemId = (string.IsNullOrEmpty(grantResult.itemAnalyticsId) ? "None" : grantResult.itemAnalyticsId);
		if (grantResult.typeAnalyticsName == "CardUpgrade" && good.RewardData is RelicRewardData relicRewardData)
		{
			secondaryId = itemId;
			itemId = relicRewardData.GetRelicData().GetID();
		}
		Analytics.Track(new AnalyticsEvent.MerchantPurchaseEvent(saveManager.GetCommonAnalyticsRunProperties())
		{
			string1 = grantResult.typeAnalyticsName,
			int1 = pricePaid,
			int2 = good.NumPurchases,
			string2 = itemId,
			string3 = secondaryId
		});
	}

	/// <summary>
	/// Service views record only which service was pressed, checked in the order shown. Details
	/// views record their position among items plus the reward's replay data ID. Other view types
	/// record nothing.
	/// </summary>
	public void ReplayRecordBuyButton(MerchantGoodUIBase goodUI)
	{
		if (goodUI is MerchantServiceUI)
		{
			if (goodUI.GoodState.RewardData is RerollMerchantRewardData)
			{
				allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryMerchantButtonReroll());
			}
			else if (goodUI.GoodState.RewardData is PurgeRewardData)
			{
				allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryMerchantButtonPurge());
			}
			else if (goodUI.GoodState.RewardData is EquipmentMergeRewardData)
			{
				allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryMerchantButtonMerge());
			}
			else if (goodUI.GoodState.RewardData is FrontlineRewardData)
			{
				allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryMerchantButtonDeployableUpgrade());
			}
			else if (ReplayManager.IsDuplicatorReward(goodUI.GoodState.RewardData))
			{
				allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryMerchantButtonDuplicate());
			}
		}
		else
		{
			if (!(goodUI is MerchantGoodDetailsUI))
			{
				return;
			}
			// The index counts only details views, so service views in goodUIs don't shift it;
			// FindItemBuyButton maps the same index back to a button.
			int buyItemIndex = GetBuyItemIndex(goodUI);
			string dataID = goodUI.GoodState.RewardData?.GetReplayDataID() ?? "";
			if (goodUI.GoodState.RewardData is EnhancerRewardData)
			{
				allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryMerchantButtonBuyEnhancer(buyItemIndex, dataID));
			}
			else if (goodUI.GoodState.RewardData is CardRewardData)
			{
				allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryMerchantButtonBuyCard(buyItemIndex, dataID));
			}
			else if (goodUI.GoodState.RewardData is RelicRewardData)
			{
				allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryMerchantButtonBuyRelic(buyItemIndex, dataID));
			}
		}
	}

	/// <summary>
	/// Writes goods and costs in their current list order, so calling it after the sort records the
	/// displayed order.
	/// </summary>
	public static void DeterminismLogMerchantGoods(MerchantData merchantData, List<MerchantGoodState> goods)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("Merchant goods ");
		foreach (MerchantGoodState good in goods)
		{
			stringBuilder.Append($"[Good: {good.RewardData.RewardTitle}, Cost: {good.GetCost(merchantData)}], ");
		}
		Log.Info(LogGroups.Determinism, stringBuilder.ToString());
	}

	/// <summary>
	/// Only non-service goods are passed to the save manager to reroll. The fresh active list is
	/// filtered the same way before being shown with the in-place tween. Goods are marked seen
	/// after populating, and tooltip providers are rewired because the details views were rebuilt.
	/// </summary>
	public void RerollItems()
	{
		List<MerchantGoodState> currentGoods = new List<MerchantGoodState>();
		currentGoods.AddRange(saveManager.GetMerchantGoodsAtDistance(merchantLocation, activeOnly: true));
		for (int i = currentGoods.Count - 1; i >= 0; i--)
		{
			if (currentGoods[i].IsService)
			{
				currentGoods.RemoveAt(i);
			}
		}
		saveManager.RerollMerchantGoodsAtCurrentDistance(merchantLocation, currentGoods);
		List<MerchantGoodState> rerolledGoods = new List<MerchantGoodState>();
		rerolledGoods.AddRange(saveManager.GetMerchantGoodsAtDistance(merchantLocation, activeOnly: true));
		for (int j = rerolledGoods.Count - 1; j >= 0; j--)
		{
			if (rerolledGoods[j].IsService)
			{
				rerolledGoods.RemoveAt(j);
			}
		}
		PreviouslySelectedUI = null;
		PopulateGoods(rerolledGoods, tweenInPlace: true);
		rerolledGoods.ForEach(delegate(MerchantGoodState g)
		{
			g.MarkAsSeen();
		});
		ProvideStatusEffectManager();
		RefreshGoods();
	}

	protected override IGameUIComponent GetUISelectableOnLayerChange(bool restorePrevious)
	{
		IGameUIComponent selectable = base.GetUISelectableOnLayerChange(restorePrevious);
		// If the restored selection can't be selected, the base is asked again without restoring.
		if (restorePrevious && !selectable.CanBeSelected())
		{
			return base.GetUISelectableOnLayerChange(restorePrevious: false);
		}
		return selectable;
	}

	/// <summary>
	/// Moves focus only in navigation input modes and when the screen allows UI navigation.
	/// </summary>
	private void RefreshSelectedButton()
	{
		if (inputManager.currentInputModeUsesNavigation && AllowUINavigation())
		{
			inputManager.SelectGameUIComponent(GetUIToSelectWhenInteractable());
		}
	}

	/// <summary>
	/// Returns the first service slot whose reward is of type T. For duplicate replay entries the
	/// reward must also pass IsDuplicatorReward, so other T slots are skipped. Returns null when
	/// nothing matches or the selectable isn't a GameUISelectableButton.
	/// </summary>
	public GameUISelectableButton FindServiceBuyButton<T>(ReplayEntryType replayEntryType = ReplayEntryType.None) where T : GrantableRewardData
	{
		foreach (MerchantServiceUI serviceUI in content.ServiceUIs)
		{
			if (serviceUI.GoodState?.RewardData is T)
			{
				if (replayEntryType == ReplayEntryType.MerchantButtonDuplicate && !ReplayManager.IsDuplicatorReward(serviceUI.GoodState?.RewardData))
				{
					continue;
				}
				return serviceUI.SelectableUI as GameUISelectableButton;
			}
		}
		return null;
	}

	/// <summary>
	/// Position among details views only, or -1 if absent. For example, [details A, service S,
	/// details B] gives B the index 1.
	/// </summary>
	public int GetBuyItemIndex(MerchantGoodUIBase goodUIBuyItem)
	{
		int index = 0;
		foreach (MerchantGoodUIBase goodUI in goodUIs)
		{
			if (goodUI is MerchantGoodDetailsUI)
			{
				if (goodUI == goodUIBuyItem)
				{
					return index;
				}
				index++;
			}
		}
		return -1;
	}

	/// <summary>
	/// Walks the details views to the given position and returns its button only if the one-byte
	/// hash of its replay data ID equals dataIdHash. A mismatch or an index past the end yields
	/// null rather than another good's button.
	/// </summary>
	public GameUISelectableButton FindItemBuyButton(int index, byte dataIdHash)
	{
		int itemIndex = 0;
		foreach (MerchantGoodUIBase goodUI in goodUIs)
		{
			if (goodUI is MerchantGoodDetailsUI)
			{
				if (itemIndex == index)
				{
					byte hash = ReplayManager.HashString((goodUI.GoodState.RewardData != null) ? goodUI.GoodState.RewardData.GetReplayDataID() : "");
					if (dataIdHash != hash)
					{
						return null;
					}
					return goodUI.SelectableUI as GameUISelectableButton;
				}
				itemIndex++;
			}
		}
		return null;
	}

	public GameUISelectableButton GetCloseButton()
	{
		return content.BackButton;
	}

	/// <summary>
	/// Takes the first non-empty relic ID among the goods; if none has one, the relic manager is
	/// called with an empty string.
	/// </summary>
	private void NotifyRelicTriggered(IReadOnlyList<MerchantGoodState> goods)
	{
		string relicIDFromMerchantID = string.Empty;
		foreach (MerchantGoodState good in goods)
		{
			if (!string.IsNullOrEmpty(good.RelicIdToNotify))
			{
				relicIDFromMerchantID = good.RelicIdToNotify;
				break;
			}
		}
		allGameManagers.GetRelicManager().ShowRelicActivatedInScreenCenter(relicIDFromMerchantID);
	}

	/// <summary>
	/// Returns false while a full-screen loading display is up; otherwise every path reports the
	/// input as handled. goodUI is the good enclosing the triggered element, and isGoodObject is
	/// true only when that element is the good's own object.
	/// </summary>
	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (LoadingScreen.IsDisplaying() && LoadingScreen.GetDisplayStyle() == LoadingScreen.DisplayStyle.FullScreen)
		{
			return false;
		}
		IGameUIComponent goodSelectable = null;
		MerchantGoodUIBase goodUI = triggeredUI?.component.GetComponentInParent<MerchantGoodUIBase>();
		if (goodUI != null)
		{
			goodSelectable = goodUI.SelectableUI;
		}
		bool isGoodObject = goodUI != null && goodUI.gameObject == (triggeredUI as MonoBehaviour)?.gameObject;
		switch (triggeredMappingID)
		{
		case InputManager.Controls.Submit:
			// Buys only on a press that isn't held and only when the triggered element is the
			// good's own selectable.
			if (goodUI != null && goodUI.GoodState != null && mapping.IsNotHeld() && triggeredUI == goodSelectable)
			{
				TryPurchase(goodUI);
				return true;
			}
			break;
		case InputManager.Controls.PointerEnter:
			if (inputManager.currentInputModeUsesNavigation)
			{
				content.ZoomButton?.gameObject.SetActive(goodUI?.GoodState?.RewardData is CardRewardData && isZoomAllowed);
				goodUI?.ShowTooltips();
			}
			// Focus follows every pointer enter; entering an element outside any good sets it to
			// null.
			focusedRewardData = goodUI?.GoodState?.RewardData;
			break;
		case InputManager.Controls.PointerExit:
			// Exits from child elements are ignored, so moving within a good keeps it focused.
			if (isGoodObject)
			{
				focusedRewardData = null;
				content.ZoomButton?.gameObject.SetActive(value: false);
				if (inputManager.currentInputModeUsesNavigation)
				{
					goodUI?.HideRelicTooltips();
				}
			}
			break;
		case InputManager.Controls.ShowCardPreview:
			// Builds a new CardState from the card data found by asset key, with starting upgrades
			// set up, and drops focus once the details screen shows it.
			if (focusedRewardData is CardRewardData { } cardRewardData)
			{
				screenManager.ShowScreen(ScreenName.CardDetails, delegate(IScreen screen)
				{
					if (screen is CardDetailsScreen cardDetailsScreen)
					{
						CardState cardState = new CardState(saveManager.GetAllGameData().FindCardDataByName(cardRewardData.GetCardData().GetAssetKey()), saveManager, setupStartingUpgrades: true);
						cardDetailsScreen.ShowCard(cardState);
						focusedRewardData = null;
						GameObjectUtil.OrNull(cardTooltipHelper)?.ResetFocusedUI();
					}
				});
			}
			break;
		}
		// Checked after the switch, so back and close inputs act even when no case matched; a
		// Submit purchase returns before reaching here.
		if (content.BackButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) || InputHelper.IsCloseInput(triggeredMappingID))
		{
			soundManager.PlaySfx("Merchant_Leave");
			ReturnToMap();
			return true;
		}
		// Character input is handled only when the triggered element's MerchantCharacterUI is this
		// screen's character.
		if (triggeredUI != null && triggeredUI.GetUISubComponent<MerchantCharacterUI>() == character && character.HandleInput(mapping, triggeredMappingID))
		{
			return true;
		}
		if (isGoodObject)
		{
			GameObjectUtil.OrNull(cardTooltipHelper)?.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
		}
		return true;
	}

	/// <summary>
	/// Shows the zoom button only while a card reward is focused and the new device isn't the
	/// mouse. For example, switching to a gamepad while hovering a card shows it, and switching
	/// back to the mouse hides it.
	/// </summary>
	public override void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
	{
		base.OnInputModeChanged(deviceID, previousdeviceID);
		bool isMouse = deviceID == InputDeviceType.Mouse;
		if (content.ZoomButton != null)
		{
			content.ZoomButton.gameObject.SetActive(focusedRewardData is CardRewardData && !isMouse);
		}
	}
}
