/*
 * Offers a draft of up to draftOptionsCount relics and grants the one the player picks. Options
 * come from previously pregenerated save entries when a complete set exists. Otherwise they are
 * built from the draft pool, filtered by class flags, owned and reserved relics, with a preference
 * for non-deprioritized relics in first-time runs. Granting opens the relic choice screen. If the
 * chosen relic needs a deck screen, the grant waits until a card is chosen there.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class RelicDraftRewardData : GrantableRewardData
{
	#region Variables
	/// <summary>
	/// When false, options are taken in the order the pool helpers return them rather than
	/// shuffled.
	/// </summary>
	[SerializeField]
	bool randomizeOrder = true;

	[SerializeField]
	[Range(1, 3)]
	uint draftOptionsCount = 3;

	[Header("Relic Draft Reward Data")]
	[SerializeField]
	RelicPool draftPool = null;

	/// <summary>
	/// When set, the whole pool is eligible and classType is ignored.
	/// </summary>
	[SerializeField]
	bool ignoreClassFilter = false;

	/// <summary>
	/// Flags combine, and each set flag adds its own group of relics.
	/// </summary>
	[SerializeField]
	[EnumFlag]
	RunState.ClassType classType;
	#endregion Variables

	#region Properties		
	public override InteractionType interactionType => (InteractionType.Draft);
	public override int GetGoldForSkipping(BalanceData.GoldForSkippingRewardsData data)
	{
		return GetGoldForSkippingOverride(data.blessingDraft);
	}
	/// <summary>
	/// Only the first pool entry is checked: a boss-given first relic makes the draft unskippable,
	/// while an empty pool leaves it skippable.
	/// </summary>
	public override bool CanBeSkipped
	{
		get
		{
			using (GenericPools.GetList(out List<CollectableRelicData> cardDataList))
			{
				draftPool.GetAllChoices(cardDataList);

				return cardDataList.IsNullOrEmpty() || !cardDataList[0].IsBossGivenRelic();
			}
		}
	}

	public RelicPool DraftPool => (draftPool);
	#endregion Properties

	#region Grant
	public override void GrantReward(GrantParams grantParams)
	{
        List<CollectableRelicData> selectedRelics = new List<CollectableRelicData>();
		GetRelicsFromClasses(saveManager, selectedRelics, grantParams.pregenRewardId);

		// With no options the reward counts as skipped, and the interaction still completes.
		if (selectedRelics.Count == 0)
		{
			grantParams.rewardSkippedCallback?.Invoke();
			grantParams.interactionCompleteCallback?.Invoke();
			return;
		}

		DoUIScreenConfirmationFlow(ScreenName.RelicChoice, grantParams,
			(screen, relicScreenSetupConfirmation) =>
			{
				RelicDraftScreen relicScreen = screen as RelicDraftScreen;

				string rewardTitle = grantParams.correspondingReward?.FromRewardNode?.GetTooltipTitle()
					?? RewardTitle;
				// Without a corresponding reward state the screen allows skipping.
				bool canBeSkipped = grantParams.correspondingReward?.CanBeSkipped ?? true;
				relicScreen.Setup(selectedRelics, rewardTitle, canBeSkipped,
					setRelicChosenCallback: (relicData) =>
					{
						// The choice is confirmed as soon as a relic is picked, before any deck
						// screen opens, matching the OnItemChosen timing.
						relicScreenSetupConfirmation.Invoke(new GrantResult(relicData?.GetID(), relicData?.GetAssetKey(), "Blessing"));

						DeckScreen.Mode deckScreenMode;
						// A null choice or a relic needing no deck screen grants immediately.
						// Otherwise the relic screen stays open until a card is picked on the deck
						// screen.
						if (relicData != null &&
							ShouldOpenDeckScreen(relicData, out deckScreenMode))
						{
							DoUIScreenConfirmationFlow(ScreenName.Deck, grantParams,
								(innerScreen, deckScreenSetupConfirmation) =>
								{
									DeckScreen deckScreen = innerScreen as DeckScreen;
									deckScreen.Setup(new DeckScreen.Params
									{
										mode = deckScreenMode,
										relicData = relicData,
										showCancel = grantParams.source != Source.Event || _showCancelOverride,
										rewardSource = grantParams.source,
										confirmCost = grantParams.displayedCost,
										sourceRewardState = grantParams.correspondingReward,
									});
									deckScreen.AddDeckScreenCardStateChosenDelegate((CardState cardState) =>
									{
										// The deck screen is deactivated before the relic is
										// granted and its screen closed.
										grantParams.systemManagers.GetScreenManager().SetScreenActive(ScreenName.Deck, false);
										relicScreen.GrantRelicAndClose();
									});
								}, RewardGrantedCallbackTiming.OnItemChosen);
						}
						else
						{
							relicScreen.GrantRelicAndClose();
						}
					});
			}, RewardGrantedCallbackTiming.OnItemChosen);
	}

	/// <summary>
	/// Passing no pregenerated id forces fresh generation, and each option is stored as its own
	/// entry under the same location.
	/// </summary>
	public override void PregenerateRelicRewards(IRewardGiver giver, RewardState.Location location, SaveManager saveManager, bool fromReroll = false)
	{
		List<CollectableRelicData> relicChoices = new List<CollectableRelicData>();
		GetRelicsFromClasses(saveManager, relicChoices, null);

		foreach (CollectableRelicData cardData in relicChoices)
		{
			saveManager.AddPregeneratedRelicReward(giver, location, cardData);
		}
	}

	/// <summary>
	/// Returns true only when exactly draftOptionsCount relics are found for the id. A partial set
	/// is discarded so the caller generates a fresh one.
	/// </summary>
	bool GatherPregeneratedRelics(List<CollectableRelicData> outList, SaveManager saveManager, PregeneratedRewardID pregenId)
	{
		if (pregenId == null)
		{
			return false;
		}

		// For three-option drafts the lookup keeps Distance and Index but passes 0 as the middle
		// constructor argument.
		if (draftOptionsCount == 3)
		{
			pregenId.location = new RewardState.Location(pregenId.location.Distance, 0, pregenId.location.Index);
		}

		Log.Info(LogGroups.Gameplay, $"Attempting to get relics at {pregenId}");
		foreach (SaveData.PregeneratedRelicReward pregenRelic in saveManager.GetPregeneratedRelicRewards())
		{
			if (pregenRelic.id.Equals(pregenId))
			{
				// Saved ids that no longer resolve in the draft pool are dropped, which can leave
				// the count short and trigger the fallback below.
				CollectableRelicData cardData = draftPool.FindRelic(pregenRelic.relicDataID);
				if (cardData != null)
				{
					outList.Add(cardData);
				}
			}
		}

		if (outList.Count != draftOptionsCount)
		{
			Log.Error(LogGroups.Gameplay,$"RelicDraftRewardData.GatherPregeneratedReward: Should have gathered {draftOptionsCount} relics, but gathered {outList.Count} instead.");
			outList.Clear();
			return false;
		}

		return true;
	}

	void GetRelicsFromClasses(SaveManager saveManager, List<CollectableRelicData> outList, PregeneratedRewardID pregenId)
	{
		if (GatherPregeneratedRelics(outList, saveManager, pregenId))
		{
			return;
		}

		// Relics matching several set flags can be added more than once, and AddNonDuplicateRandom
		// skips the repeats.
		List<CollectableRelicData> choicesList = new List<CollectableRelicData>();
		List<string> ownedRelicIds = GetRelicDataIds(saveManager.GetCollectedRelics());

		if (ignoreClassFilter)
		{
			choicesList.AddRange(RelicPoolHelper.GetAllRelics(draftPool, saveManager, ownedRelicIds));
		}
		else
		{
			if (classType.HasFlag(RunState.ClassType.MainClass))
			{
				choicesList.AddRange(RelicPoolHelper.GetNonStartingRelicsForClass(draftPool, saveManager, saveManager.GetMainClass(), ownedRelicIds));
			}

			if (classType.HasFlag(RunState.ClassType.SubClass))
			{
				choicesList.AddRange(RelicPoolHelper.GetNonStartingRelicsForClass(draftPool, saveManager, saveManager.GetSubClass(), ownedRelicIds));
			}

			if (classType.HasFlag(RunState.ClassType.NonClass))
			{
				choicesList.AddRange(RelicPoolHelper.GetNonClassRelics(draftPool, saveManager, ownedRelicIds));
			}
		}

		if (choicesList.Count == 0)
		{
			Log.Warning(LogGroups.Gameplay, $"Insufficient options on relic reward '{name}', no relic rewards provided.");
			return;
		}

		// Iterating backwards keeps indices still to be visited valid after RemoveAt.
		for (int i = choicesList.Count - 1; i >= 0; i--)
		{
			if (saveManager.IsRelicReserved(choicesList[i].GetID()))
			{
				choicesList.RemoveAt(i);
			}
		}

		// First-time runs prefer relics not marked as deprioritized. For example, with three
		// options and one preferred relic, that relic is added and then up to two more are drawn
		// from the full list, skipping the one already added.
		if (saveManager != null && saveManager.IsFtueRun)
		{
			List<CollectableRelicData> filteredList = new List<CollectableRelicData>();

			foreach (CollectableRelicData relicData in choicesList)
			{
				if (!relicData.GetIsDeprioritizedInFtueDrafts())
				{
					filteredList.Add(relicData);
				}
			}

			if (filteredList.Count >= draftOptionsCount)
			{
				AddNonDuplicateRandom(filteredList, outList, draftOptionsCount);
			}
			else if (filteredList.Count > 0)
			{
				AddNonDuplicateRandom(filteredList, outList, (uint) filteredList.Count);
				AddNonDuplicateRandom(choicesList, outList, draftOptionsCount - (uint) filteredList.Count);
			}
			else
			{
				AddNonDuplicateRandom(choicesList, outList, draftOptionsCount);
			}
		}
		else
		{
			AddNonDuplicateRandom(choicesList, outList, draftOptionsCount);
		}
	}

	/// <summary>
	/// Works on a copy so shuffling leaves the caller's list untouched. Items already in outList
	/// are skipped, so fewer than count may be added when the options run out.
	/// </summary>
	void AddNonDuplicateRandom<T>(List<T> optionsList, List<T> outList, uint count) where T : class
	{
		List<T> randomOptions = new List<T>(optionsList);
		if (randomizeOrder)
		{
			randomOptions.Shuffle(RngId.Rewards);
		}

		int added = 0;
		for (int i = 0; added < count && i < randomOptions.Count; i++)
		{
			if (outList.Contains(randomOptions[i]))
			{
				continue;
			}

			outList.Add(randomOptions[i]);
			added++;
		}
	}

	List<string> GetRelicDataIds(IReadOnlyList<RelicState> relics)
	{
		List<string> ids = new List<string>(relics.Count);
		foreach (RelicState relic in relics)
		{
			ids.Add(relic.GetRelicDataID());
		}

		return (ids);
	}

	#endregion Grant

	/// <summary>
	/// The truthiness check uses Unity's object test, so an unassigned or destroyed pool adds
	/// nothing.
	/// </summary>
	public void CollectAllRelics(HashSet<CollectableRelicData> relicDatas)
    {
		using (GenericPools.GetList(out List<CollectableRelicData> choices))
		{
			if (draftPool)
			{
				relicDatas.UnionWith(draftPool.GetAllChoices(choices));
			}
		}	
    }

	/// <summary>
	/// Adds only the pool's relics flagged as dragon's hoard relics, and leaves the set unchanged
	/// when no pool is assigned.
	/// </summary>
	public void CollectAllDragonsHoardRelics(HashSet<CollectableRelicData> relicDatas)
	{
		if (draftPool == null)
			return;

		using (GenericPools.GetList(out List<CollectableRelicData> choices))
		{
			foreach (CollectableRelicData cardData in draftPool.GetAllChoices(choices))
			{
				if (cardData.IsDragonsHoardRelic())
				{
					relicDatas.Add(cardData);
				}
			}
		}
	}
}
