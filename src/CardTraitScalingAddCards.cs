/*
 * After the card is played, draws cards equal to the integer parameter times a stat value from
 * card statistics. It can then block further deck draws for the rest of the turn. The same
 * calculation, flagged as a preview, feeds the current-effect text on the card.
 */
using System.Collections;
using UnityEngine;

public sealed class CardTraitScalingAddCards : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new("Num Cards Multiplier") },
			{
				CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool),
				new("Disable Further Deck Pile Draws This Turn", "No more card draws from subsequent effects allowed this turn")
			},
		}.Add(CreateStatValueDataInspectorDescriptions());
	}

	public override IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
	{
		if (!discardCardParams.wasPlayed)
		{
			// Discards that were not plays draw nothing.
			yield break;
		}
		CardManager cardManager = coreGameManagers.GetCardManager();
		int additionalCards = GetAdditionalCards(coreGameManagers.GetCardStatistics(), forPreviewText: false);
		cardManager.DrawCards(additionalCards, discardCardParams.discardCard);
		if (GetParamBool())
		{
			// Disabling comes after this trait's own draw, so those cards are still drawn.
			cardManager.SetDrawingDeckCardsDisabledThisTurn(disabled: true);
		}
	}

	private int GetAdditionalCards(CardStatistics cardStatistics, bool forPreviewText)
	{
		CardStatistics.StatValueData statValueData = StatValueData;
		// The preview flag is set before the stat is read, so card statistics can tell display
		// from play.
		statValueData.forPreviewText = forPreviewText;
		int statValue = cardStatistics.GetStatValue(statValueData);
		// For example, a multiplier of 2 and a stat value of 3 draws 6 cards.
		return GetParamInt() * statValue;
	}

	public override bool HasMultiWordDesc()
	{
		return true;
	}

	public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
	{
		// Text appears only when statistics exist and report that this stat should be shown now.
		// Otherwise the text is empty.
		if (cardStatistics && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
		{
			return string.Format("CardTraitScalingAddCards_CurrentScaling_CardText".Localize(), GetAdditionalCards(cardStatistics, forPreviewText: true));
		}
		return string.Empty;
	}
}
