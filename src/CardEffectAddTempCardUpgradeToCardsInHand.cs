/*
 * Applies one temporary card upgrade to each card currently in hand. ApplyEffect walks the hand
 * and hands every card to the static TryApplyUpgradeToCard, which does the upgrade through
 * CardUpgradeHelper and then refreshes that card's text, hand view and visual effect. The Pyre
 * notification is shown once, and only if at least one card took the upgrade.
 * TryApplyUpgradeToCard and the static GetTooltipsStatusList are public so other effects can reuse
 * them; the random-card effect does. The tooltip methods read the same upgrade data to list status
 * ids and to build a preview upgrade.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectAddTempCardUpgradeToCardsInHand : CardEffectBase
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
		// Accumulated with |= so one success is enough for the notification; the call sits on the
		// right-hand side, so every card is still tried even after a success.
		bool applied = false;
		foreach (CardState item in cardManager.GetHand())
		{
			applied |= TryApplyUpgradeToCard(item, permanent: false, cardEffectState, cardEffectParams, coreGameManagers);
		}
		if (applied)
		{
			ShowPyreNotification(cardEffectState, coreGameManagers.GetSaveManager(), sysManagers.GetPopupNotificationManager());
		}
		yield break;
	}

	public static bool TryApplyUpgradeToCard(CardState cardInHand, bool permanent, CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		bool result = false;
		CardManager cardManager = coreGameManagers.GetCardManager();
		CardUpgradeState cardUpgradeState;
		// The helper's flag is the inverse of permanent: with permanent false, as every caller
		// shown passes, the helper receives true. When the helper reports failure, nothing is
		// refreshed and false is returned.
		if (CardUpgradeHelper.TryApplyUpgradeToCard(cardInHand, null, cardEffectState.GetParamCardUpgradeData(), !permanent, cardEffectParams.isFromHiddenTrigger, coreGameManagers, out cardUpgradeState))
		{
			// The body text is rebuilt first, and only then is the hand view refreshed, so the
			// refresh has the upgraded text to show.
			cardInHand.UpdateCardBodyText();
			cardManager.RefreshCardInHand(cardInHand);
			CardUI cardUI = cardManager.GetCardInHand(cardInHand);
			// No CardUI is found for a card without a hand view; the upgrade still counts as
			// applied, and only the effect is skipped.
			if (cardUI != null)
			{
				cardUI.ShowEnhanceFX();
			}
			result = true;
		}
		return result;
	}

	public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
	{
		GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
	}

	/// <summary>
	/// Reads the upgrade straight from the effect data with no null check, so this effect needs its
	/// upgrade parameter set.
	/// </summary>
	public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
	{
		foreach (StatusEffectStackData statusEffectUpgrade in cardEffectData.GetParamCardUpgradeData().GetStatusEffectUpgrades())
		{
			outStatusIdList.Add(statusEffectUpgrade.statusId);
		}
	}

	public override void CreateAdditionalTooltips(CardEffectState cardEffectState, TooltipContainer tooltipContainer, SaveManager saveManager)
	{
		// A throwaway upgrade state, not tied to any card (CardState.None), built only so the
		// tooltip can describe the upgrade and its traits.
		CardUpgradeState cardUpgradeState = new CardUpgradeState();
		cardUpgradeState.Setup(cardEffectState.GetParamCardUpgradeData(), skipPersistentData: false, setIsFromHiddenTrigger: false);
		tooltipContainer.AddTooltipsCardUpgrade(CardState.None, cardUpgradeState, saveManager);
		tooltipContainer.AddTooltipsUpgradedCardTraits(cardUpgradeState);
	}
}
