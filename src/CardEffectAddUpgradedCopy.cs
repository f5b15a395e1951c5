/*
 * Adds one copy of the played card to a chosen pile, optionally with an upgrade and with modifiers
 * copied from a source card. ApplyEffect checks that the played card exists and can be copied,
 * builds the upgrade info from the effect parameters, and passes it to the card manager's
 * AddNewCardCopy.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections.Generic;

[SearchWindowPath("Card Upgrade")]
public class CardEffectAddUpgradedCopy : CardEffectBase, ICardEffectAddsCards
{
	public override bool CanApplyInPreviewMode { get { return false; } }

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions() {
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Target Card Pile", "", typeof(CardPile)) },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Permanent", "") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData), new PropDescription("Optional Upgrade", "") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.CopyModifiersFromSource), new PropDescription("Copy Modifiers From Source", "") }
		};
	}

	public override System.Collections.IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		if (cardEffectParams.playedCard == null)
		{
			Log.Error(LogGroups.Engine, "[CardEffectAddUpgradedCopy] Expected cardEffectParams.playedCard to be valid");
			yield break;
		}

		// A card that can't be copied ends the effect silently, without a log entry.
		if (!cardEffectParams.playedCard.CanBeCopied())
		{
			yield break;
		}

		var sourceCard = cardEffectParams.playedCard;
		var allCardsData = coreGameManagers.GetAllGameData();
		var cardData = allCardsData.FindCardData(sourceCard.GetCardDataID());
		var targetPile = (CardPile)cardEffectState.GetParamInt();
		var upgradingInfo = new CardManager.AddCardUpgradingInfo();
		upgradingInfo.upgradingCardSource = sourceCard;
		var cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
		if (cardUpgradeData != null)
		{
			upgradingInfo.upgradeDatas.Add(cardUpgradeData);
			var isPermanent = cardEffectState.GetParamBool();
			// Permanent matters only when an upgrade is set: true makes the upgrade lasting and
			// false makes it temporary. With no upgrade the flag is unused.
			upgradingInfo.tempCardUpgrade = !isPermanent;
		}
		if (cardEffectState.GetCopyModifiersFromSource())
		{
			upgradingInfo.ignoreTempUpgrades = cardEffectState.GetIgnoreTempModifiersFromSource();
			upgradingInfo.copyModifiersFromCard = sourceCard;
			// When the self target is a unit spawned from a card, modifiers come from that spawner
			// card instead of the played card, while upgradingCardSource stays the played card.
			if (cardEffectParams.selfTarget != null && cardEffectParams.selfTarget.GetSpawnerCard() != null)
			{
				upgradingInfo.copyModifiersFromCard = cardEffectParams.selfTarget.GetSpawnerCard();
			}
		}
		// The copy itself is always passed as non-permanent; the Permanent parameter reaches only
		// the upgrade above.
		coreGameManagers.GetCardManager().AddNewCardCopy(cardData, sourceCard, targetPile, false, upgradingInfo);
		yield break;
	}
}
