/*
 * Grafts an equipment card onto a unit card through two deck-screen picks in a row. GrantReward
 * runs ShowDeckSelection as a coroutine on the save manager. Each pass opens a deck screen
 * filtered by its mask, unit first and equipment second, waits for the interaction to complete,
 * and stops early if nothing was picked. Only with both picks does GraftCards store a grafted copy
 * of the equipment, attach it to the unit and drop the equipment from the deck; analytics, the
 * grant callback and the claim follow.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix.Analytics;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.AddressableAssets;

public sealed class EquipmentGraftRewardData : GrantableRewardData, IGrantableDataFromFileLoadable
{
	[Header("EquipmentGraftRewardData")]
	[SerializeField]
	private CardUpgradeMaskData unitFilterData;
	[SerializeField]
	private CardUpgradeMaskData equipmentFilterData;

	private const string _firstPassInstructionKey = "GraftEquipment_FirstInstruction";
	private const string _nextPassInstructionKey = "GraftEquipment_NextInstruction";

	/// <summary>
	/// Must match the length of maskDatas in ShowDeckSelection, which is indexed by pass.
	/// </summary>
	public readonly int numCardsToSelect = 2;
	/// <summary>
	/// Filled in pick order, unit at index 0 and equipment at index 1; GraftCards and the analytics
	/// event rely on that order.
	/// </summary>
	List<CardState> cardsChosen = new List<CardState>();

	//---------------------------------------
	public override InteractionType interactionType => InteractionType.Targeted;
	
	//---------------------------------------
	public override void GrantReward(GrantParams grantParams)
	{
		grantParams.coreGameManagers.GetSaveManager().StartCoroutine(ShowDeckSelection(grantParams));
	}

	//---------------------------------------
	private IEnumerator ShowDeckSelection(GrantParams grantParams)
	{
		// Cleared so a new attempt after a cancelled one starts with no picks.
		cardsChosen.Clear();

		CardUpgradeMaskData[] maskDatas = new CardUpgradeMaskData[] { unitFilterData, equipmentFilterData };


		for (int i = 0; i < numCardsToSelect; ++i)
		{
			string instructionContent = _firstPassInstructionKey.Localize();
			if (i > 0)
			{
				// The second pass's instruction names the card picked in the previous pass, using
				// the localized format string.
				instructionContent = string.Format(_nextPassInstructionKey.Localize(), cardsChosen[i - 1].GetTitle());
			}

			bool cardChosen = false;
			bool interactionCompleted = false;
			// The flag is local to this pass, so the handler added here only ends this pass's wait
			// below.
			grantParams.interactionCompleteCallback += () => interactionCompleted = true;
			DoUIScreenConfirmationFlow(ScreenName.Deck, grantParams, (IScreen screen, ScreenSetupConfirmationDelegate screenSetupConfirmation) =>
			{
				// The second pass excludes the card picked first; numDeckScreensNeededAfterThis
				// gives 1 on the first pass and 0 on the second.
				DeckScreen deckScreen = screen as DeckScreen;
				(screen as DeckScreen).Setup(new DeckScreen.Params
				{
					mode = DeckScreen.Mode.SpellMergeSelection,
					showCancel = true,
					rewardSource = grantParams.source,
					cardUpgradeMaskData = maskDatas[i],
					totalUses = grantParams.correspondingReward.TotalUses,
					sourceRewardState = grantParams.correspondingReward,
					forceExcludeCard = (i > 0) ? cardsChosen[0] : null,
					numDeckScreensNeededAfterThis = numCardsToSelect - i - 1,
					titleKey = _rewardTitleKey,
					overrideInstructionContent = instructionContent,
				});

				deckScreen.AddDeckScreenCardStateChosenDelegate((CardState returnCardState) =>
				{
					// A null card leaves cardChosen false, so the loop ends once the wait
					// finishes.
					if (returnCardState != null)
					{
						cardsChosen.Add(returnCardState);
						cardChosen = true;
					}
				});

			}, RewardGrantedCallbackTiming.OnItemChosen);
			yield return new WaitWhile(() => interactionCompleted == false);

			if (cardChosen == false)
				break;
		}



		// Fewer than two picks means the selection was cancelled, so nothing is grafted or
		// claimed.
		if (cardsChosen.Count == numCardsToSelect)
		{
			GraftCards();

			LansaLix.Analytics.Analytics.Track(new LansaLix.Analytics.AnalyticsEvent.EquipmentGraftedToUnitEvent(saveManager.GetCommonAnalyticsRunProperties()) { string1 = name, string2 = cardsChosen[0].GetID(), string3 = cardsChosen[1].GetID() });
			grantParams.rewardGrantedCallback?.Invoke(new GrantResult());
			grantParams.correspondingReward.ClaimReward();

			var dr = saveManager.GetAllGameData().FindCardData(cardsChosen[0].GetCardDataID());
			Log.Info(LogGroups.Gameplay, $"Granted EquipmentGraftRewardData reward {dr.GetAssetKey()}");
		}
		else
		{
			Log.Info(LogGroups.Gameplay, $"Cancelled EquipmentGraftRewardData");
		}
	}

	//---------------------------------------
	private void GraftCards()
	{
		CardState unitCardToUpgrade = cardsChosen[0];
		CardState equipmentCardToRemove = cardsChosen[1];

		// The equipment is stored as a new grafted card state first, so the unit can refer to it
		// by the returned ID once the original leaves the deck.
		int newCardStateId = saveManager.AddGraftedCardState(equipmentCardToRemove);
		unitCardToUpgrade.GetCardStateModifiers().GraftEquipment(newCardStateId, saveManager);
		saveManager.RemoveCardFromDeck(equipmentCardToRemove);

		saveManager.ShowCardAddedAnimation(unitCardToUpgrade);
	}

	//---------------------------------------
	public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
	{
		// No ID is stored, so loading has nothing to resolve.
		return true;
	}

	//---------------------------------------
	public void SetIdFromData()
	{
	}
}
