/*
 * After the card is played, draws a number of cards set by the integer parameter. When an upgrade
 * asset is configured, it also attaches a temporary copy of that upgrade to the next drawn card.
 * All of the work runs in the discard hook, and only for a discard that follows a play.
 */
using System.Collections;
using UnityEngine;

public sealed class CardTraitDrawOnPlay : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = new PropDescriptions
		{
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new("Num Drawn") },
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamCardUpgradeData), new("Card Upgrade") },
		};
		return editorInspectorDescriptions;
	}

	public override IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
	{
		if (!discardCardParams.wasPlayed || discardCardParams.discardCard == null)
		{
			yield break;
		}
		CardManager cardManager = coreGameManagers.GetCardManager();
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		CardUpgradeState tempCardUpgrade = null;
		CardUpgradeData cardUpgradeData = GetCardTraitData().GetCardUpgradeDataParam();
		// With no upgrade configured, only the draw happens.
		if (cardUpgradeData != null)
		{
			tempCardUpgrade = new CardUpgradeState();
			tempCardUpgrade.Setup(cardUpgradeData);
			// This is registered before DrawCards so the upgrade is already waiting when the next
			// card is drawn.
			cardManager.AddTempCardUpgradeToNextDrawnCard(tempCardUpgrade);
		}
		int paramInt = GetParamInt();
		// The discarded card is passed as the source of the draw.
		cardManager.DrawCards(paramInt, discardCardParams.discardCard);
	}
}
