/*
 * Lets the player pick an eligible card from hand and adds a temporary copy of it to the hand,
 * with one upgrade applied if one is configured. Setup caches that upgrade. TestEffect checks that
 * some hand card other than the played one is eligible. ApplyEffect opens the hand selection,
 * whose choice callback builds the copy, and CardFilterFunc is the eligibility check shared by the
 * test and the selection.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

[SearchWindowPath("Cards")]
public sealed class CardEffectDuplicateCardInHand : CardEffectBase, ICardEffectUiDialog, ICardEffect, ICardEffectAddsCards
{
	/// <summary>
	/// Filled by Setup from the effect parameters; when unset, copies get no extra upgrade.
	/// </summary>
	private CardUpgradeData upgradeData;

	public override bool CanPlayAfterBossDead => false;

	public override bool CanApplyInPreviewMode => false;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardFilter)] = new PropDescription("Card Filter"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Card Upgrade", "Optional upgrade to apply to the new card copy")
		};
	}

	public override void Setup(CardEffectState cardEffectState)
	{
		upgradeData = cardEffectState.GetParamCardUpgradeData();
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		CardManager cardManager = coreGameManagers.GetCardManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		// An empty hand offers nothing to copy, so the effect cannot be played.
		if (cardManager.GetNumCardsInHand() == 0)
		{
			return false;
		}
		bool result = false;
		CardUpgradeMaskData paramCardFilter = cardEffectState.GetParamCardFilter();
		List<CardState> hand = cardManager.GetHand(shouldCopy: false);
		for (int i = 0; i < hand.Count; i++)
		{
			CardState cardState = hand[i];
			// CardFilterFunc returns true for excluded cards, so a card counts only if it is not
			// excluded and is not the played card; one such card is enough.
			if (!CardFilterFunc(cardState, paramCardFilter, relicManager) && cardState != cardEffectParams.playedCard)
			{
				result = true;
			}
		}
		return result;
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		CardUpgradeMaskData cardFilter = cardEffectState.GetParamCardFilter();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		yield return coreGameManagers.GetCardManager().SelectCardFromHand(new HandSelectionUI.Params
		{
			descriptionKey = "ScreenDeck_Select_CardEffectDuplicate",
			overrideActionKey = "ScreenDeck_Select_Action",
			filterCallback = (CardState checkCard) => CardFilterFunc(checkCard, cardFilter, relicManager),
			cardChosenCallback = (CardState cardState, CardManager cardManager) => HandleChooseCard(cardState, cardManager, coreGameManagers),
			instantApplyDelay = coreGameManagers.GetAllGameData().GetBalanceData()
				.GetAnimationTimingData()
				.cardDrawAnimationDuration,
			disableIneligibleCards = true,
			selectionHandState = CardUI.CardUIState.HandDuplicateCard
		});
	}

	private IEnumerator HandleChooseCard(CardState chosenCard, CardManager cardManager, ICoreGameManagers coreGameManagers)
	{
		// The pooled upgrades list is released when this block ends and holds the cached upgrade
		// only when one is set.
		using (GenericPools.GetList<CardUpgradeData>(out var upgrades))
		{
			if (upgradeData)
			{
				upgrades.Add(upgradeData);
			}
			CardManager.AddCardUpgradingInfo addCardCopyUpgradingInfo = new CardManager.AddCardUpgradingInfo
			{
				upgradeDatas = upgrades,
				copyModifiersFromCard = chosenCard
			};
			string cardDataID = chosenCard.GetCardDataID();
			CardData cardData = coreGameManagers.GetAllGameData().FindCardData(cardDataID);
			// The copy goes into the hand as a non-permanent card carrying the chosen card's
			// modifiers; its text is refreshed only if a card was returned.
			CardState cardState = cardManager.AddNewCardCopy(cardData, chosenCard, CardPile.HandPile, permanent: false, addCardCopyUpgradingInfo);
			if (cardState != null)
			{
				cardState.UpdateDamageText();
				cardState.UpdateCardBodyText();
			}
			cardManager.RefreshHandCards();
		}
		yield break;
	}

	/// <summary>
	/// Returns true for an ineligible card. With a mask, a card failing the mask is rejected at
	/// once; in every case champion cards and cards that cannot be copied are rejected. Example: a
	/// copyable non-champion card gives true if it fails the mask and false if it passes.
	/// </summary>
	private bool CardFilterFunc(CardState checkCard, CardUpgradeMaskData mask, RelicManager relicManager)
	{
		if (mask)
		{
			if (!mask.FilterCard(checkCard, relicManager))
			{
				return true;
			}
			return checkCard.IsChampionCard() || !checkCard.CanBeCopied();
		}
		if (!checkCard.IsChampionCard())
		{
			return !checkCard.CanBeCopied();
		}
		return true;
	}
}
