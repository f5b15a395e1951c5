/*
 * Runs a draft in which the player picks one positive/negative mutator pair and then receives both
 * of its rewards. Setup stores the options and an optional choice callback, then calls
 * TryInitialize, which goes ahead only once CanInitialize sees the managers and a non-empty option
 * list. Initialize then builds one hidden pair view per option. ApplyDraft reports the pick to the
 * callback once. GrantRelicAndClose logs analytics and a replay entry, grants the negative reward
 * and then the positive one, and closes. Closing or deactivating the screen clears the stored
 * options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine;

public sealed class EndlessMutatorDraftScreen : DraftScreenBase
{
	[SerializeField] [LocalizedTextKey(false, true)]
	string instructionsKey = "";

	[Space]
	[SerializeField] TMPro.TMP_Text instructionsLabel = null!;

	/// <summary>
	/// Views built by Initialize; ApplyScreenInput also forwards input to them.
	/// </summary>
	List<EndlessMutatorPairUI> mutatorPairUIs = new List<EndlessMutatorPairUI>();

	[SerializeField] ChoiceRewardPreview rewardPreview = null!;

	List<EndlessMutatorPairRewardData.EndlessMutatorPair>? mutatorPairOptions;
	Action<EndlessMutatorPairRewardData.EndlessMutatorPair?>?      mutatorPairChosenCallback;
	EndlessMutatorPairUI?                 chosenMutatorPairUI;
	/// <summary>
	/// The pair view whose preview is showing, so a HidePreview call from a view that is no longer
	/// current does nothing.
	/// </summary>
	EndlessMutatorPairUI?                 currentPreviewMutatorPairUI;

	StatusEffectManager? statusEffectManager;
	public void Setup(
		List<EndlessMutatorPairRewardData.EndlessMutatorPair> setMutatorPairOptions,
		string title,
		Action<EndlessMutatorPairRewardData.EndlessMutatorPair?>? setMutatorPairChosenCallback = null)
	{
		// The list is stored by reference, so Close and SetScreenActive(false) later empty the
		// same list the caller passed in.
		mutatorPairOptions = setMutatorPairOptions;
		mutatorPairChosenCallback = setMutatorPairChosenCallback;

		// The draft is not skippable; SkipDraft still covers the skip case by passing null to the
		// callback.
		canSkip = false;
		headerLabel.OrNull()?.SetTextSafe(title);

		TryInitialize();
	}

	protected override bool CanInitialize()
	{
		return base.CanInitialize() &&
		       saveManager != null &&
		       statusEffectManager != null &&
		       playerManager != null &&
		       relicManager != null &&
		       !mutatorPairOptions.IsNullOrEmpty();
	}

	protected override void Initialize()
	{
		base.Initialize();

		chosenMutatorPairUI = null;
		instructionsLabel.OrNull()?.SetLocKey(instructionsKey);
		itemLayout.EnableLayoutGroup();
		rewardPreview.SetUp(saveManager, statusEffectManager, relicManager);

		mutatorPairUIs = itemLayout.PopulateViewList<EndlessMutatorPairRewardData.EndlessMutatorPair, EndlessMutatorPairUI>(mutatorPairOptions, true,
			selectablesCollection);
		foreach (var mutatorPairUI in mutatorPairUIs)
		{
			mutatorPairUI.Initialize(this, saveManager, statusEffectManager, relicManager);
			mutatorPairUI.SetTooltipsEnabled(true);
			// Pair views start unrevealed, with their overlay shown, until SetRevealed(true) runs,
			// for example through AnimateReveal.
			mutatorPairUI.SetRevealed(false);
		}

		// Only views left active are draftable; a pair view deactivates itself in Clear, which Set
		// also calls when it gets null data.
		FinishSetup(mutatorPairUIs.Where(ui => ui.gameObject.activeSelf).Cast<IDraftableUI>().ToList());
	}

	protected override void ApplyDraft(IDraftableUI draftedItem)
	{
		if (draftedItem is EndlessMutatorPairUI mutatorPairUI)
		{
			soundManager.PlaySfx("Collect_Blessing");
			chosenMutatorPairUI = mutatorPairUI;

			if (mutatorPairChosenCallback != null)
			{
				mutatorPairChosenCallback(mutatorPairUI.MutatorPair);
				// The callback is cleared so the choice is reported at most once, even if
				// SkipDraft or Close run later.
				mutatorPairChosenCallback = null;
			}
		}
	}

	public void GrantRelicAndClose()
	{
		if (chosenMutatorPairUI?.MutatorPair is { } mutatorPair)
		{
			Log.Info(LogGroups.Gameplay,
				$"Granted endless mutator pair {mutatorPair.positive.GetAssetKey()}/{mutatorPair.negative.GetAssetKey()}");

			AnalyticsTrackPick(mutatorPair);
			ReplayRecordMutatorChoice(chosenMutatorPairUI, mutatorPair);

			// Rewards are granted one after another. The negative reward is granted and its
			// floating reward finishes before the positive reward is granted, and Close runs only
			// after the positive floating reward finishes. Each floating reward is placed over the
			// matching half of the chosen pair view.
			GrantReward(mutatorPair.negative, rewardStateNeg =>
			{
				rewardStateNeg?.SetFloatingRewardScreenPos(chosenMutatorPairUI
					.GetEndlessMutatorUINegative().GetFloatingRewardPosition());
				ShowFloatingReward(rewardStateNeg,
					() =>
					{
						GrantReward(mutatorPair.positive, rewardStatePos =>
						{
							rewardStatePos?.SetFloatingRewardScreenPos(chosenMutatorPairUI
								.GetEndlessMutatorUIPositive()
								.GetFloatingRewardPosition());
							ShowFloatingReward(rewardStatePos, Close);
						});
					});
			});
		}
		else
		{
			// No pair was drafted, so nothing is granted, tracked or recorded.
			Close();
		}
	}

	/// <summary>
	/// With no state or no floating reward, the callback runs at once, so the chain in
	/// GrantRelicAndClose does not wait on a reward that has nothing to show.
	/// </summary>
	void ShowFloatingReward(RewardState? rewardState, Action floatingDoneCallback)
	{
		var floatingReward = rewardState?.GetFloatingReward();
		if (floatingReward != null)
			floatingRewardManager.CreateFloatingReward(floatingReward, floatingDoneCallback);
		else
			floatingDoneCallback();
	}

	/// <summary>
	/// Expands rewardData into its grantable parts and reports completion through doneCallback. In
	/// the reward-flow case the reward screen is shown, and doneCallback gets null when that screen
	/// completes. Otherwise each grantable reward is granted directly, and doneCallback runs after
	/// the last one finishes.
	/// </summary>
	void GrantReward(RewardData rewardData, Action<RewardState?> doneCallback)
	{
		var grantableRewardDatas = new List<GrantableRewardData>();
		rewardData.GatherGrantableRewards(grantableRewardDatas, saveManager, null);

		CardAnimator.DoClearRecentCardUpgrades
			.Dispatch(); // any card upgrade animation currently playing is invalid because the reward is being granted
		SoundManager.PlaySfxSignal.Dispatch(rewardData.CollectSFXCueName);

		if (rewardData.ShowRewardFlowInEvent)
		{

			void ScreenClosed(IScreen screen)
			{
				doneCallback(null);
			}

			var rewardStates = new List<RewardState>();
			var cardsToLoad = new List<CardData>();
			// Cards the reward screen will display are gathered so they can be loaded before the
			// screen opens. Card, converted-card, built-card and merged-spell rewards each add
			// their cards.
			foreach (var grantableRewardData in grantableRewardDatas)
			{
				if (grantableRewardData is CardRewardData cardReward)
					cardsToLoad.Add(cardReward.GetCardData());
				else if (grantableRewardData is ConvertCardRewardData convertCardRewardData)
					cardsToLoad.Add(convertCardRewardData.GetOutputCardData());
				else if (grantableRewardData is BuildCardRewardData buildCardReward)
					cardsToLoad.Add(buildCardReward.GetCardData());
				else if (grantableRewardData is SpellMergeRewardData spellMergeRewardData)
					cardsToLoad.AddRange(spellMergeRewardData.GetAllCardData());

				var rewardState = new RewardState(grantableRewardData, saveManager);
				rewardStates.Add(rewardState);
			}

			if (cardsToLoad.Count > 0)
			{
				LoadingScreen.AddTask(new LoadAdditionalCards(cardsToLoad,
					true,
					LoadingScreen.DisplayStyle.Background, () =>
					{
						screenManager.ShowScreen(ScreenName.Reward,
							screen => ((RewardScreen) screen).Show(rewardStates, GrantableRewardData.Source.Event));
						screenManager.OnScreenCompleted(ScreenName.Reward, ScreenClosed);
					}));
			}
			else
			{
				screenManager.ShowScreen(ScreenName.Reward,
					screen => ((RewardScreen) screen).Show(rewardStates, GrantableRewardData.Source.Event));
				screenManager.OnScreenCompleted(ScreenName.Reward, ScreenClosed);
			}

			// The direct grant below is skipped in this case, and doneCallback is left to
			// ScreenClosed.
			return;
		}

		if (grantableRewardDatas.Count == 0)
		{
			// There is nothing to grant, so the caller's chain continues at once with no state.
			doneCallback(null);
			return;
		}

		var allDoneCallback = doneCallback;
		int remainingRewards = grantableRewardDatas.Count;
		// Wraps the callback in a countdown so the caller hears back once for all rewards. With
		// three grantables, the first two completions only decrement the count, and the third
		// passes its reward state to the original callback.
		doneCallback = state =>
		{
			if (--remainingRewards == 0)
				allDoneCallback(state);
		};

		foreach (var grantableRewardData in grantableRewardDatas)
		{
			var rewardState = new RewardState(grantableRewardData, saveManager);
			// Per-reward guard: whichever of the two completion callbacks runs first is counted,
			// and a second call does not decrement the countdown again.
			bool? rewardGranted = null;
			List<CardData> cardsToLoad = new List<CardData>();
			if (grantableRewardData is CardRewardData cardReward)
			{
				cardsToLoad.Add(cardReward.GetCardData());
			}
			
			// Only plain card rewards with an in-event animation wait for their card data to load
			// before granting; every other reward is granted right away.
			if (cardsToLoad.Count > 0 && rewardState.RewardData.ShowRewardAnimationInEvent)
			{
				LoadingScreen.AddTask(new LoadAdditionalCards(cardsToLoad,
					true,
					LoadingScreen.DisplayStyle.Background, () =>
					{
						rewardState.GrantReward(
							saveManager,
							playerManager,
							screenManager,
							allGameManagers,
							_ =>
							{
								if (!rewardGranted.HasValue)
								{
									rewardGranted = true;

									CardAnimator.DoRecentCardUpgradeAnimations.Dispatch(() =>
									{
										doneCallback(rewardState);
									}, null);
								}
							},
							() =>
							{
								if (!rewardGranted.HasValue)
								{
									rewardGranted = true;
									doneCallback(rewardState);
								}
							},
							GrantableRewardData.Source.Event, 0, false);
					}));
			}
			else
			{
				rewardState.GrantReward(
					saveManager,
					playerManager,
					screenManager,
					allGameManagers,
					_ =>
					{
						if (!rewardGranted.HasValue)
						{
							rewardGranted = true;

							CardAnimator.DoRecentCardUpgradeAnimations.Dispatch(() =>
							{
								doneCallback(rewardState);
							}, null);
						}
					},
					() =>
					{
						if (!rewardGranted.HasValue)
						{
							rewardGranted = true;
							doneCallback(rewardState);
						}
					},
					GrantableRewardData.Source.Event, 0, false);
			}
		}
	}

	void AnalyticsTrackPick(EndlessMutatorPairRewardData.EndlessMutatorPair mutatorPairChosen)
	{
		// Records up to the first three offered pairs; missing slots and missing halves become
		// empty IDs.
		var pair0 = draftItems.Count > 0 ? (draftItems[0] as EndlessMutatorPairUI)?.MutatorPair : null;
		var pair1 = draftItems.Count > 1 ? (draftItems[1] as EndlessMutatorPairUI)?.MutatorPair : null;
		var pair2 = draftItems.Count > 2 ? (draftItems[2] as EndlessMutatorPairUI)?.MutatorPair : null;

		if (saveManager == null)
		{
			Log.Warning(LogGroups.Analytics,
				$"{nameof(AnalyticsEvent)}.{nameof(AnalyticsEvent.EndlessMutatorPickEvent)}: not tracked because {nameof(saveManager)} is null");
			return;
		}

		var commonRunProperties = saveManager.GetCommonAnalyticsRunProperties();
		// The event carries the three offered pairs and the chosen pair, each as a
		// positive/negative ID pair.
		var analyticsEvent = new AnalyticsEvent.EndlessMutatorPickEvent(commonRunProperties)
		{
			stringArray1 =
				new[]
				{
					GetIDOrEmpty(pair0?.positive),
					GetIDOrEmpty(pair0?.negative)
				},
			stringArray2 =
				new[]
				{
					GetIDOrEmpty(pair1?.positive),
					GetIDOrEmpty(pair1?.negative)
				},
			stringArray3 =
				new[]
				{
					GetIDOrEmpty(pair2?.positive),
					GetIDOrEmpty(pair2?.negative)
				},
			stringArray4 =
				new[]
				{
					GetIDOrEmpty(mutatorPairChosen.positive),
					GetIDOrEmpty(mutatorPairChosen.negative)
				}
		};

		Analytics.Track(analyticsEvent);
		return;

		static string GetIDOrEmpty(RewardData? rewardData) => rewardData?.GetID() ?? string.Empty;
	}

	private void ReplayRecordMutatorChoice(EndlessMutatorPairUI chosenMutatorPairUI, EndlessMutatorPairRewardData.EndlessMutatorPair mutatorPairChosen)
	{
		// The replay entry stores the chosen position in the draft list together with both reward
		// IDs.
		int choiceIndex = this.draftItems.IndexOf(chosenMutatorPairUI);
		Log.Assert(choiceIndex >= 0);

		var rewardDataID = mutatorPairChosen.positive.GetID() ?? string.Empty;
		var rewardDataOtherID = mutatorPairChosen.negative.GetID() ?? string.Empty;
		allGameManagers.GetReplayManager()
			.RecordEntry(new ReplayEntryEndlessMutatorChoice(choiceIndex, rewardDataID, rewardDataOtherID));
	}

	/// <summary>
	/// Returns the draft view at choiceIndex only when that index exists and the single-byte hashes
	/// of its positive and negative reward IDs match the given ones. Any mismatch yields false and
	/// a null view.
	/// </summary>
	public bool TryGetDraftChoiceUI(int choiceIndex, byte positiveRewardDataIdHash, byte negativeRewardDataIdHash, out MonoBehaviour draftChoiceUI)
	{
		if ( !this.draftItems.HasIndex(choiceIndex))
		{
			draftChoiceUI = null;
			return false;
		}

		EndlessMutatorPairUI endlessMutatorPairUI = (this.draftItems[choiceIndex] as EndlessMutatorPairUI);
		byte mutatorPairIdHash = ReplayManager.HashString(endlessMutatorPairUI?.MutatorPair?.positive.GetID() ?? "");
		if (positiveRewardDataIdHash != mutatorPairIdHash)
		{
			draftChoiceUI = null;
			return false;
		}

		mutatorPairIdHash = ReplayManager.HashString(endlessMutatorPairUI?.MutatorPair?.negative.GetID() ?? "");
		if (negativeRewardDataIdHash != mutatorPairIdHash)
		{
			draftChoiceUI = null;
			return false;
		}

		draftChoiceUI = endlessMutatorPairUI;
		return draftChoiceUI != null;
	}

	protected override void SkipDraft()
	{
		base.SkipDraft();

		// Reports "no choice" to the caller and clears the callback so it is not reported again.
		mutatorPairChosenCallback?.Invoke(null);
		mutatorPairChosenCallback = null;

		Log.Warning(LogGroups.Gameplay, "Endless mutator draft skipped though it shouldn't be able to be skipped");
	}

	public void ShowPreview(EndlessMutatorPairUI mutatorPairUI, IEnumerable<StoryChoiceData.RewardInfo> rewardInfos, RectTransform choiceTransform)
	{
		// Hides any earlier preview first, so a preview from another view is replaced rather than
		// kept.
		rewardPreview.Hide();

		currentPreviewMutatorPairUI = mutatorPairUI;
		rewardPreview.Show(rewardInfos, choiceTransform, selectablesCollection);
	}

	public void HidePreview(EndlessMutatorPairUI mutatorPairUI)
	{
		if (currentPreviewMutatorPairUI == mutatorPairUI)
		{
			rewardPreview.Hide();
			currentPreviewMutatorPairUI = null;
		}
	}

	public override void Close()
	{
		base.Close();

		chosenMutatorPairUI = null;
		mutatorPairChosenCallback = null;
		// Empties the caller's options list, so CanInitialize fails until Setup supplies a
		// non-empty list.
		mutatorPairOptions?.Clear();

		rewardPreview.Hide();
	}

	public override ScreenName GetScreenName()
	{
		return ScreenName.EndlessMutatorDraft;
	}

	public override void NewProviderAvailable(IProvider newProvider)
	{
		base.NewProviderAvailable(newProvider);

		// The status effect and player managers arrive through providers, and CanInitialize waits
		// for both.
		newProvider.MapProvider(ref statusEffectManager);
		newProvider.MapProvider(ref playerManager);
	}

	public override void ProviderRemoved(IProvider removeProvider)
	{
		base.ProviderRemoved(removeProvider);

		removeProvider.UnmapProvider(ref statusEffectManager);
		removeProvider.UnmapProvider(ref playerManager);
	}

	public override void SetScreenActive(bool active)
	{
		base.SetScreenActive(active);
		if (!active)
		{
			mutatorPairOptions?.Clear();
		}
	}

	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent? triggeredUI,
		InputManager.Controls triggeredMappingID)
	{
		// Pair views get the input first. The ones shown here always return false, so after they
		// show or hide previews the base screen still handles the input.
		foreach (var ui in mutatorPairUIs)
		{
			if (ui.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
				return true;
		}

		return base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
	}
}
