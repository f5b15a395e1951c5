/*
 * Temporarily upgrades one random card in hand, chosen from those that pass an optional card
 * filter. ApplyEffect copies the hand into a pooled list and removes cards the filter rejects. It
 * picks one survivor with the battle RNG and upgrades it through
 * CardEffectAddTempCardUpgradeToCardsInHand.TryApplyUpgradeToCard. The Pyre notification is shown
 * only when that upgrade succeeds. Tooltips come from the same upgrade data as the
 * all-cards-in-hand effect.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectAddTempCardUpgradeToRandomCardInHand : CardEffectBase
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
			},
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardFilter),
				new PropDescription("Card Filter")
			}
		};
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		CardManager cardManager = coreGameManagers.GetCardManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		bool flag = false;
		List<CardState> hand = cardManager.GetHand();
		if (hand != null)
		{
			List<CardState> pooledList;
			// Filtering works on this pooled copy of the hand, so RemoveAt never changes the
			// actual hand; the using block scopes the list's lifetime.
			using (LansaLix.GenericPools.GetList<CardState>(out pooledList, hand))
			{
				CardUpgradeMaskData paramCardFilter = cardEffectState.GetParamCardFilter();
				if (paramCardFilter != null)
				{
					// Walks backward so RemoveAt does not shift cards still to be checked.
					// Removing index 2 of 4 leaves indices 0 and 1 where they were.
					for (int num = pooledList.Count - 1; num >= 0; num--)
					{
						if (!paramCardFilter.FilterCard(pooledList[num], relicManager))
						{
							pooledList.RemoveAt(num);
						}
					}
				}
				// When the hand is empty or every card is filtered out, nothing is upgraded and no
				// notification appears.
				if (pooledList.Count > 0)
				{
					// Draws from the Battle RNG stream.
					CardState randomElement = IEnumerableUtility.RandomElement(pooledList, RngId.Battle);
					flag = CardEffectAddTempCardUpgradeToCardsInHand.TryApplyUpgradeToCard(randomElement, permanent: false, cardEffectState, cardEffectParams, coreGameManagers);
				}
			}
		}
		if (flag)
		{
			ShowPyreNotification(cardEffectState, coreGameManagers.GetSaveManager(), sysManagers.GetPopupNotificationManager());
		}
		yield break;
	}

	public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
	{
		// Delegates to the all-cards-in-hand effect, since both read the same upgrade parameter.
		CardEffectAddTempCardUpgradeToCardsInHand.GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
	}

	public override void CreateAdditionalTooltips(CardEffectState cardEffectState, TooltipContainer tooltipContainer, SaveManager saveManager)
	{
		CardUpgradeState cardUpgradeState = new CardUpgradeState();
		cardUpgradeState.Setup(cardEffectState.GetParamCardUpgradeData(), skipPersistentData: false, setIsFromHiddenTrigger: false);
		tooltipContainer.AddTooltipsCardUpgrade(CardState.None, cardUpgradeState, saveManager);
		tooltipContainer.AddTooltipsUpgradedCardTraits(cardUpgradeState);
	}
}
