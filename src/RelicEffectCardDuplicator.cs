/*
 * Adds a permanent copy of an existing card to the deck. CopyExistingCardPermanently looks up the
 * card data by ID and adds a new deck card that keeps the original's state modifiers and purified
 * flag. It marks the copy as an event-cached duplicate when the original is event-cached, lets the
 * caller apply upgrades through the callback, then refreshes the card text and shows the
 * added-card animation.
 */
using System;

public sealed class RelicEffectCardDuplicator : RelicEffectBase
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions propDescriptions = new PropDescriptions();
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Number of Copies");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Remove Original");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilter)] = new PropDescription("Card Upgrade Mask");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Card Upgrade");
		return propDescriptions;
	}

	public static void CopyExistingCardPermanently(SaveManager saveManager, AllGameData allGameData, CardState cardToCopy, Action<CardState> applyUpgradesCallback)
	{
		CardData cardData = allGameData.FindCardData(cardToCopy.GetCardDataID());
		CardState cardState = saveManager.AddCardToDeck(cardData, cardToCopy.GetCardStateModifiers(), true, 0, false, false, false, cardToCopy.IsPurified);
		
		if (cardToCopy.IsEventCachedCard)
		{
			cardState.SetIsEventCachedCardDuplicate(true);
		}

		cardState.UpdateDamageText();
		applyUpgradesCallback(cardState);
		// Body text is refreshed after the callback, so it includes any upgrades the callback
		// applied.
		cardState.UpdateCardBodyText(null);
		saveManager.ShowCardAddedAnimation(cardState);
	}
}
