/*
 * Shows a champion card a set of random upgrades from an upgrade tree, applies the one the player
 * clicks, then either rebuilds the offer or returns to the map. Setup stores the reward parameters
 * and tree and forces initialization, and Initialize builds the choices through InitializeOptions
 * into two lists in the same order: possibleUpgrades and its views in upgradeChoiceItems. A click
 * goes through ApplyScreenInput to DoUpgrade, which grants the reward, applies the upgrade and any
 * extra allied-champion upgrades, and records analytics and replay. It then plays AnimateUpgrade,
 * whose completion callback spends a use of the reward. Managers arrive through
 * NewProviderAvailable, and CanInitialize holds initialization back until they and the tree are
 * present.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine;

public sealed class ChampionUpgradeScreen : UIScreen, IProvider
{
	/// <summary>
	/// One offered choice: preCardState is the live deck card, postCardState is a preview copy with
	/// the upgrade and earlier tree upgrades merged in, and upgradeState is what gets applied if
	/// the choice is picked.
	/// </summary>
	public class UpgradeData
	{
		public CardState preCardState;

		public CardState postCardState;

		public CardUpgradeState upgradeState;

		public SaveManager saveManager;
	}

	/// <summary>
	/// An upgrade for another champion in the deck, applied together with the chosen one when a
	/// relic effect calls for it; the tree is kept so earlier upgrades from that same tree can be
	/// pruned from the card afterwards.
	/// </summary>
	private class AdditionalChampionUpgradeData
	{
		public CardState cardToUpgrade;

		public CardUpgradeState upgradeToApply;

		public CardUpgradeTreeData upgradeTreeToPrune;
	}

	[Space]
	[SerializeField]
	private GameObject sceneRoot;

	[SerializeField]
	private LayoutGroupReplacementElement optionsLayoutGroup;

	[SerializeField]
	private MerchantCharacterUI merchantCharacterUI;

	[SerializeField]
	private MerchantCharacterData merchantCharacterData;

	[SerializeField]
	private Transform championRoot;

	[SerializeField]
	private GameObject defaultCharacterPrefab;

	[SerializeField]
	private List<RimLight> characterRimLights;

	[SerializeField]
	private GameObject screenVfx;

	[Space]
	[SerializeField]
	private GameUISelectableButton noUpgradesButton;

	[SerializeField]
	private GameObject noUpgradesRoot;

	[SerializeField]
	private GameObject zoomButton;

	[Space]
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string skipButtonKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string goldForSkipFormatKey;

	[Space]
	[SerializeField]
	private GameObject standardBackgroundContainer;

	[SerializeField]
	private GameObject regionRunBackgroundContainer;

	private SaveManager saveManager;

	private StatusEffectManager statusEffectManager;

	private CardStatistics cardStatistics;

	private FloatingRewardManager floatingRewardManager;

	private RelicManager relicManager;

	[Space]
	[SerializeField]
	private float upgradeTweenDuration = 0.5f;

	/// <summary>
	/// Same order as upgradeChoiceItems, since the views are populated from this list; the index is
	/// what replay entries and analytics refer to.
	/// </summary>
	private List<UpgradeData> possibleUpgrades = new List<UpgradeData>();

	/// <summary>
	/// Dispatched with the upgraded card and its upgrade count, read after applying the upgrade but
	/// before earlier tree upgrades are removed; a null preCardState gives a count of 0.
	/// </summary>
	public Signal<CardState, int> championUpgradeSignal = new Signal<CardState, int>();

	private GrantableRewardData.Source rewardSource;

	private RewardState rewardState;

	/// <summary>
	/// Invoked once in DoUpgrade and then cleared, so later picks on the same screen (when uses
	/// remain) do not grant the reward again.
	/// </summary>
	private Action<GrantResult> rewardGrantedCallback;

	private CardUpgradeTreeData upgradeTree;

	private string targetChampionClassId;

	private CharacterState champion;

	/// <summary>
	/// Stays null unless a relic effect applies; rebuilt on every InitializeOptions.
	/// </summary>
	private List<AdditionalChampionUpgradeData> additionalChampionUpgrades;

	private List<UpgradeCardChoiceItem> upgradeChoiceItems = new List<UpgradeCardChoiceItem>();

	private bool hasOptions;

	private CardUI focusedCard;

	private UpgradeCardChoiceItem focusedOption;

	private DG.Tweening.Sequence animationSequence;

	public override ScreenName GetScreenName()
	{
		return ScreenName.ChampionUpgrade;
	}

	/// <summary>
	/// On Switch builds the screen VFX object is turned off.
	/// </summary>
	protected override void Start()
	{
		base.Start();
		DepInjector.AddProvider(this);
		if (CoreUtil.IsSwitchBuild())
		{
			screenVfx.gameObject.SetActive(false);
		}
		CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
	}

	/// <summary>
	/// Tweens are killed here so no sequence or scale tween keeps running on destroyed objects.
	/// </summary>
	protected override void OnDestroy()
	{
		base.OnDestroy();
		DepInjector.Remove(this);
		animationSequence?.Kill();
		foreach (UpgradeCardChoiceItem upgradeChoiceItem in upgradeChoiceItems)
		{
			upgradeChoiceItem.cardUI.transform.DOKill();
		}
		CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
		if (champion)
		{
			UnityEngine.Object.Destroy(champion);
		}
	}

	private void Update()
	{
		merchantCharacterUI?.UpdateSFXTimer();
	}

	/// <summary>
	/// Returns null before initialization, the skip button when there are no options, and otherwise
	/// the first option; GetValueOrDefault gives null for an empty list.
	/// </summary>
	public override IGameUIComponent GetDefaultGameUISelectable()
	{
		if (!initialized)
		{
			return null;
		}
		if (!hasOptions)
		{
			return noUpgradesButton;
		}
		return upgradeChoiceItems.GetValueOrDefault(0)?.SelectableUI;
	}

	public void Setup(string targetChampionClassId, CardUpgradeTreeData upgradeTree, GrantableRewardData.GrantParams grantParams, Action<GrantResult> callback)
	{
		rewardSource = grantParams.source;
		rewardState = grantParams.correspondingReward;
		rewardGrantedCallback = callback;
		this.upgradeTree = upgradeTree;
		this.targetChampionClassId = targetChampionClassId;
		// requireInitialization makes the screen initialize again here, since the upgrade tree
		// needed by CanInitialize is only set just above.
		TryInitialize(requireInitialization: true);
		// AnimateUpgrade leaves the picked card scaled up, so scales are reset to one for a fresh
		// offer.
		foreach (UpgradeCardChoiceItem upgradeChoiceItem in upgradeChoiceItems)
		{
			upgradeChoiceItem.transform.localScale = Vector3.one;
			upgradeChoiceItem.cardUI.transform.localScale = Vector3.one;
		}
	}

	/// <summary>
	/// A null choice does nothing. Otherwise the reward callback fires first, then the upgrade and
	/// any allied upgrades are applied to the live cards before the animation plays.
	/// </summary>
	private void DoUpgrade(UpgradeData data, List<AdditionalChampionUpgradeData> additionalChampUpgrades)
	{
		if (data == null)
		{
			return;
		}
		SoundManager.PlaySfxSignal.Dispatch("Forge_Upgrade");
		rewardGrantedCallback?.Invoke(new GrantResult(data.upgradeState.GetCardUpgradeDataId(), data.upgradeState.GetAssetName(), "ChampionUpgrade"));
		rewardGrantedCallback = null;
		CardState preCardState = data.preCardState;
		// Holds the card's upgrade count right after applying, before RemoveEarlierTreeUpgrades
		// shrinks it; this is the number sent with championUpgradeSignal.
		int num = 0;
		if (preCardState != null)
		{
			preCardState.ApplyPermanentUpgrade(data.upgradeState, saveManager, ignoreUpgradeAnimation: false);
			num = preCardState.GetCardStateModifiers().GetCardUpgrades().Count;
			preCardState.RemoveEarlierTreeUpgrades(data.upgradeState, upgradeTree);
		}
		if (additionalChampUpgrades != null)
		{
			foreach (AdditionalChampionUpgradeData additionalChampUpgrade in additionalChampUpgrades)
			{
				additionalChampUpgrade.cardToUpgrade.ApplyPermanentUpgrade(additionalChampUpgrade.upgradeToApply, saveManager, ignoreUpgradeAnimation: false);
				additionalChampUpgrade.cardToUpgrade.RemoveEarlierTreeUpgrades(additionalChampUpgrade.upgradeToApply, additionalChampUpgrade.upgradeTreeToPrune);
			}
		}
		AnalyticsTrackUpgrade(data);
		ReplayRecordChoice(data);
		merchantCharacterUI.HandleGoodPurchased();
		// Runs only when the animation finishes, so use counting and the next step wait for the
		// visuals.
		AnimateUpgrade(data, delegate
		{
			IRelicEffect relicEffect = relicManager.GetRelicEffect<RelicEffectExtraChampionUpgrades>();
			// With the extra-upgrades relic or in a region run one use is spent; otherwise uses
			// drop straight to zero. For example, RemainingUses 2 with the relic becomes 1 and the
			// screen rebuilds, while without it the value becomes 0 and the screen returns to the
			// map.
			bool hasFurtherUses = relicEffect != null || saveManager.IsRegionRun;
			rewardState.RemainingUses = (hasFurtherUses ? (rewardState.RemainingUses - 1) : 0);
			rewardState.ClaimReward(false);
			Action onUpgradeShown = delegate
			{
				if (rewardState.RemainingUses <= 0)
				{
					ReturnToMap();
				}
				else
				{
					Initialize();
					if (InputManager.Inst.currentInputModeUsesNavigation)
					{
						IGameUIComponent uIToSelectWhenInteractable = GetUIToSelectWhenInteractable();
						if (uIToSelectWhenInteractable != null)
						{
							InputManager.Inst.SelectGameUIComponent(uIToSelectWhenInteractable);
						}
					}
					if (relicEffect != null)
					{
						relicManager.ShowRelicActivatedInScreenCenter(relicEffect.GetRelicDataId());
					}
				}
			};
			// Only the first allied card's animation gets onUpgradeShown, so the rebuild or return
			// runs once however many allied cards were upgraded.
			if (additionalChampUpgrades != null && additionalChampUpgrades.Count > 0)
			{
				bool isFirst = true;
				foreach (AdditionalChampionUpgradeData additionalUpgrade in additionalChampUpgrades)
				{
					if (isFirst)
					{
						saveManager.ShowCardAddedAnimation(additionalUpgrade.cardToUpgrade, onUpgradeShown);
					}
					else
					{
						saveManager.ShowCardAddedAnimation(additionalUpgrade.cardToUpgrade, null);
					}
					isFirst = false;
				}
			}
			else
			{
				onUpgradeShown();
			}
		});
		// Dispatched at once, before the animation callback above has run.
		championUpgradeSignal?.Dispatch(preCardState, num);
	}

	/// <summary>
	/// The layout group is disabled first so the picked card stays where it is while the other
	/// items are cleared.
	/// </summary>
	private void AnimateUpgrade(UpgradeData data, Action callback)
	{
		optionsLayoutGroup.DisableLayoutGroup();
		UpgradeCardChoiceItem upgradeCardChoiceItem = null;
		foreach (UpgradeCardChoiceItem upgradeChoiceItem in upgradeChoiceItems)
		{
			if (upgradeChoiceItem.upgradeData == data)
			{
				upgradeCardChoiceItem = upgradeChoiceItem;
			}
			else
			{
				upgradeChoiceItem.Clear();
			}
		}
		if (upgradeCardChoiceItem != null)
		{
			upgradeCardChoiceItem.interactable = false;
			// The content scale is captured before focus is cleared and copied onto the card root,
			// so the grow to 1.1 times starts from that captured size.
			Vector3 localScale = upgradeCardChoiceItem.cardUI.contentTransform.localScale;
			SetFocusedCard(null);
			SetFocusedOption(null);
			upgradeCardChoiceItem.cardUI.transform.localScale = localScale;
			animationSequence?.Kill();
			animationSequence = DOTween.Sequence();
			animationSequence.Append(upgradeCardChoiceItem.cardUI.transform.DOScale(localScale * 1.1f, upgradeTweenDuration).SetEase(Ease.InOutCubic));
			// Join makes the VFX run alongside the scale tween, and the callback is appended after
			// both.
			animationSequence.Join(upgradeCardChoiceItem.GetUpgradeVFXSequence());
			animationSequence.AppendCallback(delegate
			{
				callback?.Invoke();
			});
		}
		else
		{
			// Without a matching item the callback still runs, so the reward flow is not left
			// waiting.
			Log.Error(LogGroups.UI, "Can't animate champion upgrade because the upgrade is missing.");
			callback?.Invoke();
		}
	}

	/// <summary>
	/// The tree is set only by Setup, so initialization cannot happen before Setup has been called
	/// and every manager has been provided.
	/// </summary>
	protected override bool CanInitialize()
	{
		return base.CanInitialize() && upgradeTree != null && saveManager != null && statusEffectManager != null && assetLoadingManager != null && relicManager != null;
	}

	protected override void Initialize()
	{
		Log.Info(LogGroups.Gameflow, "Entered Champion Upgrade");
		base.Initialize();
		standardBackgroundContainer.gameObject.SetActive(!saveManager.IsRegionRun);
		regionRunBackgroundContainer.gameObject.SetActive(saveManager.IsRegionRun);
		soundManager.TransitionToSnapshot("Forge");
		// The zoom button is for non-mouse devices only.
		zoomButton.SetActive(InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
		hasOptions = InitializeOptions();
		noUpgradesRoot.SetActive(!hasOptions);
		focusedCard = null;
		focusedOption = null;
		foreach (UpgradeCardChoiceItem upgradeChoiceItem in upgradeChoiceItems)
		{
			upgradeChoiceItem.transform.localScale = Vector3.one;
			upgradeChoiceItem.cardUI.transform.localScale = Vector3.one;
			animationSequence?.Kill();
		}
		merchantCharacterUI.Initialize(merchantCharacterData, saveManager.GetBalanceData().GetAnimationTimingData(), saveManager);
		merchantCharacterUI.ShowGreeting();
	}

	/// <summary>
	/// Returns whether any upgrade is offered. Earlier views and state are cleared first, because
	/// this runs again after each pick when uses remain.
	/// </summary>
	private bool InitializeOptions()
	{
		possibleUpgrades.Clear();
		additionalChampionUpgrades = null;
		foreach (UpgradeCardChoiceItem upgradeChoiceItem in upgradeChoiceItems)
		{
			upgradeChoiceItem.Clear();
		}
		upgradeChoiceItems.Clear();
		List<CardState> deckState = saveManager.GetDeckState();
		CardState cardState = deckState.Find((CardState cs) => cs.IsChampionCard() && cs.GetLinkedClassID() == targetChampionClassId);
		CardData cardData = saveManager.GetAllGameData().FindCardData(cardState.GetCardDataID());
		// The number of choices shown comes from balance data.
		List<CardUpgradeData> randomChoices = upgradeTree.GetRandomChoices(saveManager.GetBalanceData().GetChampionUpgradesShown(), cardState, saveManager.IsRegionRun);
		RelicEffectAddAlliedChampionToDeckAndRandomUpgradeItAtLightforge relicEffect = relicManager.GetRelicEffect<RelicEffectAddAlliedChampionToDeckAndRandomUpgradeItAtLightforge>();
		// The remaining allied upgrades are the relic's UpgradeCount minus those already applied;
		// for example, 3 with 1 applied leaves 2, which is above 0, so extras are built. Without
		// that relic the value is 0, and only the add-all-champions relic can enable extras.
		int? num = relicEffect?.UpgradeCount;
		int valueOrDefault = saveManager.GetRelicPersistentState().GetCountRandomAlliedChampionUpgradesApplied();
		if ((num.HasValue ? (num.GetValueOrDefault() - valueOrDefault) : 0) > 0 || relicManager.GetRelicEffect<RelicEffectAddAllChampionsToDeck>() != null)
		{
			additionalChampionUpgrades = new List<AdditionalChampionUpgradeData>();
			BalanceData balanceData = saveManager.GetBalanceData();
			// Every other champion card in the deck gets one random upgrade from its own tree; a
			// card with missing character data, no tree or no choice is skipped with a warning.
			List<CardState> list = deckState.FindAll((CardState cs) => cs.IsChampionCard() && cs != cardState);
			foreach (CardState item in list)
			{
				CharacterData spawnCharacterData = item.GetSpawnCharacterData();
				if (spawnCharacterData == null)
				{
					Log.Warning(LogGroups.Gameplay, "Could not get spawned character data when upgrading additional champion " + item.GetCardDataID() + ".");
					continue;
				}
				CardUpgradeTreeData upgradeTree = ChampionUpgradeRewardData.GetUpgradeTree(spawnCharacterData, balanceData);
				if (upgradeTree == null)
				{
					Log.Warning(LogGroups.Gameplay, "Could not get upgrade tree when upgrading additional champion " + item.GetCardDataID() + ".");
					continue;
				}
				List<CardUpgradeData> alliedUpgradeChoices = upgradeTree.GetRandomChoices(1, item);
				if (alliedUpgradeChoices.Count < 1)
				{
					Log.Warning(LogGroups.Gameplay, "Could not get random upgrade when upgrading additional champion " + item.GetCardDataID() + ".");
					continue;
				}
				CardUpgradeState cardUpgradeState = new CardUpgradeState();
				cardUpgradeState.Setup(alliedUpgradeChoices[0], skipPersistentData: false, setIsFromHiddenTrigger: false);
				additionalChampionUpgrades.Add(new AdditionalChampionUpgradeData
				{
					cardToUpgrade = item,
					upgradeToApply = cardUpgradeState,
					upgradeTreeToPrune = upgradeTree
				});
			}
		}
		foreach (CardUpgradeData upgradeChoice in randomChoices)
		{
			CardUpgradeState cardUpgradeState = new CardUpgradeState();
			cardUpgradeState.Setup(upgradeChoice, skipPersistentData: false, setIsFromHiddenTrigger: false);
			// The preview state gets this upgrade plus the earlier tree upgrades merged in, so the
			// card shown reflects the combined result.
			CardState upgradedCardState = CardManager.GetUpgradedCardState(cardData, cardState, cardUpgradeState, saveManager, saveManager.GetAllGameData());
			CardUpgradeState mostRecentUpgrade = upgradedCardState.GetTemporaryCardStateModifiers().GetMostRecentUpgrade();
			upgradedCardState.MergeEarlierTreeUpgrades(mostRecentUpgrade, upgradeTree);
			possibleUpgrades.Add(new UpgradeData
			{
				preCardState = cardState,
				postCardState = upgradedCardState,
				upgradeState = cardUpgradeState,
				saveManager = saveManager
			});
			// Upgrades are marked discovered when they are shown, not only when picked.
			saveManager.MarkChampionUpgradeDiscovered(upgradeChoice);
		}
		optionsLayoutGroup.EnableLayoutGroup();
		// One view item per UpgradeData, in list order, which keeps indexes aligned for input and
		// replay.
		upgradeChoiceItems = GameObjectUtil.PopulateViewList<UpgradeData, UpgradeCardChoiceItem>(optionsLayoutGroup, possibleUpgrades);
		bool hasUpgrades = possibleUpgrades.Count > 0;
		if (!hasUpgrades)
		{
			Log.Warning(LogGroups.Gameplay, "Could not display ChampionUpgradeScreen! No upgrades displayed for card upgrade tree " + upgradeTree.name + ".");
		}
		optionsLayoutGroup.gameObject.SetActive(hasUpgrades);
		// The previous champion model is destroyed before a new one is spawned for this offer.
		if (champion)
		{
			UnityEngine.Object.Destroy(champion.gameObject);
		}
		// An exception while spawning the model is ignored, so the options still show.
		try
		{
			champion = InstantiateCharacter(cardState.GetSpawnCharacterData(), championRoot, isInSilhouette: false, defaultCharacterPrefab, characterRimLights);
		}
		catch
		{
		}
		return hasUpgrades;
	}

	/// <summary>
	/// sceneRoot is turned on before the base activation and off only after the base deactivation.
	/// </summary>
	public override void SetScreenActive(bool active)
	{
		if (active)
		{
			sceneRoot.SetActive(value: true);
		}
		base.SetScreenActive(active);
		if (!active)
		{
			sceneRoot.SetActive(value: false);
		}
	}

	/// <summary>
	/// Analytics records no selection, and the screen returns to the map without invoking the
	/// reward callback.
	/// </summary>
	private void SkipUpgrade()
	{
		AnalyticsTrackUpgrade(null);
		ReturnToMap();
	}

	/// <summary>
	/// Input is tried in order: merchant character, skip button, settings, focus changes, then
	/// clicks on options. Every path returns true, so this screen consumes all input.
	/// </summary>
	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (triggeredUI != null && triggeredUI.GetUISubComponent<MerchantCharacterUI>() == merchantCharacterUI && merchantCharacterUI.HandleInput(mapping, triggeredMappingID))
		{
			return true;
		}
		if (noUpgradesButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			SkipUpgrade();
			return true;
		}
		if (screenManager.TryHandleSettingsInput(triggeredMappingID))
		{
			return true;
		}
		switch (triggeredMappingID)
		{
		case InputManager.Controls.PointerEnter:
		{
			foreach (UpgradeCardChoiceItem upgradeChoiceItem in upgradeChoiceItems)
			{
				if (upgradeChoiceItem.WasCardTriggered(triggeredUI))
				{
					SetFocusedOption(upgradeChoiceItem);
					SoundManager.PlaySfxSignal.Dispatch("UI_HighlightLight");
				}
			}
			CardUI uISubComponent = triggeredUI?.GetUISubComponent<CardUI>();
			if (uISubComponent)
			{
				SetFocusedCard(uISubComponent);
			}
			break;
		}
		case InputManager.Controls.PointerExit:
			// Pointer exits from directional input (input type None) leave the focus as it is.
			if (mapping.inputTypeID != InputType.None)
			{
				SetFocusedOption(null);
				SetFocusedCard(null);
			}
			break;
		case InputManager.Controls.ShowCardPreview:
		{
			if (focusedCard != null)
			{
				CardUI prevFocusedCard = focusedCard;
				// The card is copied into a local because the callback clears focusedCard before
				// the details screen uses it.
				screenManager.ShowScreen(ScreenName.CardDetails, delegate(IScreen screen)
				{
					(screen as CardDetailsScreen)?.ShowCard(prevFocusedCard.GetCardState());
					SetFocusedOption(null);
					SetFocusedCard(null);
				});
			}
			break;
		}
		}
		// A click picks the first option whose card was triggered. The allied-upgrade counter goes
		// up by one per pick that had extras, not once per allied card.
		if (InputHelper.IsClickInput(triggeredMappingID, mapping))
		{
			foreach (UpgradeCardChoiceItem upgradeChoiceItem in upgradeChoiceItems)
			{
				if (upgradeChoiceItem.WasCardTriggered(triggeredUI))
				{
					DoUpgrade(upgradeChoiceItem.upgradeData, additionalChampionUpgrades);
					RelicPersistentState relicPersistentState = saveManager.GetRelicPersistentState();
					int countRandomAlliedChampionUpgradesApplied = relicPersistentState.GetCountRandomAlliedChampionUpgradesApplied();
					if (additionalChampionUpgrades != null && additionalChampionUpgrades.Count > 0)
					{
						relicPersistentState.SetCountRandomAlliedChampionUpgradesApplied(countRandomAlliedChampionUpgradesApplied + 1);
					}
					return true;
				}
			}
		}
		return true;
	}

	public override void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
	{
		base.OnInputModeChanged(deviceID, previousdeviceID);
		// Shows the zoom button only while a card is focused and the device is not a mouse.
		zoomButton.SetActive(focusedCard != null && InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
	}

	public override void Close()
	{
		base.Close();
		soundManager.TransitionToSnapshot("Map");
	}

	/// <summary>
	/// Close runs as a full-screen loading task, which brings back the map sound snapshot through
	/// Close.
	/// </summary>
	private void ReturnToMap()
	{
		LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.FullScreen, delegate
		{
			Close();
		}));
	}

	/// <summary>
	/// Acts only on a change: the old card's focus is reset before the new card is focused in the
	/// layout group.
	/// </summary>
	private void SetFocusedCard(CardUI card)
	{
		if (focusedCard != card)
		{
			focusedCard?.ResetFocus();
			focusedCard = card;
			UIScreen.FocusCardInLayoutGroup(focusedCard, optionsLayoutGroup, CardTooltipContainer.LoreTooltipSetting.Never, skipTooltipDelay: false);
			zoomButton.SetActive(focusedCard != null && InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
		}
	}

	/// <summary>
	/// Acts only on a change, unfocusing the old option before focusing the new one; null clears
	/// focus.
	/// </summary>
	private void SetFocusedOption(UpgradeCardChoiceItem option)
	{
		if (focusedOption != option)
		{
			focusedOption?.SetFocused(focused: false);
			focusedOption = option;
			focusedOption?.SetFocused(focused: true);
		}
	}

	/// <summary>
	/// Fills the injected managers, including the ones that CanInitialize waits for.
	/// </summary>
	public override void NewProviderAvailable(IProvider newProvider)
	{
		base.NewProviderAvailable(newProvider);
		DepInjector.MapProvider(newProvider, ref saveManager);
		DepInjector.MapProvider(newProvider, ref statusEffectManager);
		DepInjector.MapProvider(newProvider, ref cardStatistics);
		DepInjector.MapProvider(newProvider, ref floatingRewardManager);
		DepInjector.MapProvider(newProvider, ref relicManager);
	}

	/// <summary>
	/// Only the first two offered upgrades are recorded; a null upgradeData marks a skip.
	/// </summary>
	private void AnalyticsTrackUpgrade(UpgradeData upgradeData)
	{
		Analytics.Track(new AnalyticsEvent.ChampionUpgradeEvent(saveManager.GetCommonAnalyticsRunProperties())
		{
			string1 = ((possibleUpgrades.Count > 0) ? possibleUpgrades[0].upgradeState.GetCardUpgradeDataId() : null),
			string2 = ((possibleUpgrades.Count > 1) ? possibleUpgrades[1].upgradeState.GetCardUpgradeDataId() : null),
			stringSelected1 = ((upgradeData != null) ? upgradeData.upgradeState.GetCardUpgradeDataId() : null)
		});
	}

	/// <summary>
	/// Records the choice's index in possibleUpgrades plus its id; the assert flags a choice that
	/// is not in the current offer.
	/// </summary>
	private void ReplayRecordChoice(UpgradeData upgradeData)
	{
		int value = possibleUpgrades.IndexOf(upgradeData);
		Log.Assert(value >= 0, LogGroups.Engine);
		string cardUpgradeDataId = upgradeData.upgradeState.GetCardUpgradeDataId();
		allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryChampionUpgradeChoice(value, cardUpgradeDataId));
	}

	/// <summary>
	/// Replay lookup: the item at choiceIndex is returned only if the byte hash of its upgrade id
	/// matches the recorded hash, so a replay with a differing offer is rejected.
	/// </summary>
	public bool TryGetDraftChoiceUI(int choiceIndex, byte upgradeDataIdHash, out UpgradeCardChoiceItem draftChoiceUI)
	{
		if (!upgradeChoiceItems.HasIndex(choiceIndex))
		{
			draftChoiceUI = null;
			return false;
		}
		draftChoiceUI = upgradeChoiceItems[choiceIndex];
		if (upgradeDataIdHash != ReplayManager.HashString(draftChoiceUI.upgradeData.upgradeState.GetCardUpgradeDataId()))
		{
			draftChoiceUI = null;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Focus is cleared whenever the screen becomes non-interactable so no option stays
	/// highlighted.
	/// </summary>
	public override void SetScreenInteractable(bool setInteractable)
	{
		base.SetScreenInteractable(setInteractable);
		if (!setInteractable)
		{
			SetFocusedOption(null);
			SetFocusedCard(null);
		}
	}
}
