/*
 * Adds one card, picked at random from a filtered card pool, to a chosen card pile, then shows the
 * pyre notification. ApplyEffect stops early in three cases: the state or params are null, the
 * ephemeral-skip flag is set and the played card has the Ephemeral trait, or the pool filter
 * fails. Otherwise it fills a pooled list from the pool and draws an index on the Battle stream.
 * It then hands the card to the card manager, optionally copying modifiers from the played card or
 * the self target's spawner card. The target pile is stored as an int, so the editor enum and the
 * cast below must agree.
 */
using System;
using System.Collections;
using System.Linq;
using LansaLix;

[SearchWindowPath("Cards")]
public sealed class CardEffectAddRunCard : CardEffectBase, ICardEffectAddsCards
{
	public override bool CanPlayAfterBossDead => true;
	public override bool CanApplyInPreviewMode => false;
	// ..................................................................................................................

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		// Each parameter slot gets an editor label; ParamInt is shown as a CardPile dropdown, and
		// ApplyEffect casts it back from the stored int.
		return new PropDescriptions()
		{
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Target Card Pile", enumType: typeof(CardPile)),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.CopyModifiersFromSource)] = new PropDescription("Copy Modifiers From Source"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] = new PropDescription("Ignore if ephemeral", "Don't apply this effect if the card has the Ephemeral trait."),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardPool)] = new PropDescription("Card Pool"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardFilter)] = new PropDescription("Card Filter"),
		};
	}
	// ..................................................................................................................

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		if (cardEffectState == null || cardEffectParams == null)
		{
			yield break;
		}

		// The ephemeral check runs only when the flag is set and a played card exists; with no
		// played card the effect goes ahead.
		if (cardEffectState.GetParamBool() && cardEffectParams.playedCard != null)
		{
			if (cardEffectParams.playedCard.HasTrait(typeof(CardTraitEphemeral)))
			{
				yield break;
			}
		}

		var playedCard = cardEffectParams.playedCard;

		// The stored int is cast straight to CardPile with no range check, so it must be a value
		// of that enum.
		var cardPile = (CardPile) cardEffectState.GetParamInt();

		// The pooled list is returned when this scope ends, which for the iterator is when it
		// finishes or is disposed.
		using var listSCope = GenericPools.GetList(out System.Collections.Generic.List<CardData> cardDataList);
		// A false result ends the effect with no card added and no notification shown.
		if (cardEffectState.GetFilteredCardListFromPool(coreGameManagers.GetRelicManager(), ref cardDataList) == false)
		{
			yield break;
		}

		// The index is drawn on the Battle stream, so the pick follows the battle's random
		// sequence.
		var randomCard = RandomManager.Range(0, cardDataList.Count, RngId.Battle);
		var card =  cardDataList[randomCard];

		CardManager.AddCardUpgradingInfo addCardUpgradingInfo = new CardManager.AddCardUpgradingInfo();
		// When modifier copying is on, the played card is the default source.
		if (cardEffectState.GetCopyModifiersFromSource())
		{
			addCardUpgradingInfo.copyModifiersFromCard = playedCard;
			// The self target's spawner card, if any, overrides the played card as the source.
			if (cardEffectParams.selfTarget != null && cardEffectParams.selfTarget.GetSpawnerCard() != null)
			{
				addCardUpgradingInfo.copyModifiersFromCard = cardEffectParams.selfTarget.GetSpawnerCard();
			}
		}


		var cardManager = coreGameManagers.GetCardManager();

		// With a played card, the new card is added as a copy tied to that card; without one,
		// AddNewCard is used with the same pile and upgrade info.
		if (playedCard != null)
		{
			cardManager.AddNewCardCopy(card, playedCard, cardPile, true, addCardUpgradingInfo, animate: true);
		} else 
		{ 
			cardManager.AddNewCard(card, cardPile, false, true, addCardUpgradingInfo, animate: true); 
		}
		


		//------------------------------------------------------------------------------------------------------------------
		ShowPyreNotification(cardEffectState, coreGameManagers.GetSaveManager(), sysManagers.GetPopupNotificationManagerScreenSpace());
	}
}
