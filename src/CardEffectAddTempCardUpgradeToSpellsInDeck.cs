/*
 * Temporarily upgrades every Spell card among all cards the card manager reports, not only those
 * in hand. The cards are collected into a pooled list. Each spell goes through
 * CardUpgradeHelper.TryApplyUpgradeToCard with the temporary flag set. Each spell it upgrades gets
 * its text rebuilt, a hand refresh, and the enhance effect when a hand view exists. The Pyre
 * notification is shown once if any spell was upgraded.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectAddTempCardUpgradeToSpellsInDeck : CardEffectBase
{
	public override bool CanPlayAfterBossDead => false;

	public override bool CanApplyInPreviewMode => false;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData),
				new PropDescription("Card Upgrade")
			}
		};
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		CardManager cardManager = coreGameManagers.GetCardManager();
		bool flag = false;
		List<CardState> pooledList;
		using (LansaLix.GenericPools.GetList<CardState>(out pooledList))
		{
			// GetAllCards fills the pooled list that is passed in, and the loop iterates over what
			// it returns.
			foreach (CardState allCard in cardManager.GetAllCards(pooledList))
			{
				// The type check runs first, so non-spells never reach the helper. The literal
				// true is the temporary flag, the same value the in-hand effect passes for
				// permanent false.
				if (allCard.GetCardType() != CardType.Spell || !CardUpgradeHelper.TryApplyUpgradeToCard(allCard, null, cardEffectState.GetParamCardUpgradeData(), true, cardEffectParams.isFromHiddenTrigger, coreGameManagers, out var upgradeState))
				{
					continue;
				}
				allCard.UpdateCardBodyText();
				// Called for every upgraded spell, wherever it is; for cards not in hand,
				// GetCardInHand returns no view and the effect is skipped.
				cardManager.RefreshCardInHand(allCard);
				CardUI cardInHand = cardManager.GetCardInHand(allCard);
				if (cardInHand != null)
				{
					cardInHand.ShowEnhanceFX();
				}
				flag = true;
			}
			if (flag)
			{
				ShowPyreNotification(cardEffectState, coreGameManagers.GetSaveManager(), sysManagers.GetPopupNotificationManager());
			}
		}
		yield break;
	}

	public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
	{
		GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
	}

	public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
	{
		foreach (StatusEffectStackData statusEffectUpgrade in cardEffectData.GetParamCardUpgradeData().GetStatusEffectUpgrades())
		{
			outStatusIdList.Add(statusEffectUpgrade.statusId);
		}
	}
}
