/*
 * Defers a temporary upgrade until the player picks a card on the Deck screen. ApplyEffect only
 * registers a callback for when that screen activates, and that callback attaches a chosen-card
 * delegate to the screen. When a card is chosen, the delegate builds a fresh upgrade state and
 * checks the upgrade's own filters. If every filter passes, it plays the upgrade animation, adds
 * the upgrade to the card's temporary modifiers and refreshes the card. With no upgrade data,
 * nothing is registered.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectAddTempCardUpgradeToDeckScreenChosenCard : CardEffectBase, ICardEffectUiDialog, ICardEffect
{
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
		if (cardEffectState.GetParamCardUpgradeData() != null)
		{
			// The coroutine ends right away; the real work runs later inside this callback, and
			// only when the activated screen is a DeckScreen.
			sysManagers.GetScreenManager().OnScreenActivated(ScreenName.Deck, delegate(IScreen screen)
			{
				if (screen is DeckScreen deckScreen)
				{
					AddCardChosenDelegate(deckScreen, cardEffectState.GetParamCardUpgradeData(), coreGameManagers.GetCardManager(), coreGameManagers.GetRelicManager());
				}
			});
		}
		yield break;
	}

	/// <summary>
	/// Both checks must pass for the delegate to be registered; with a null screen or null upgrade,
	/// the choice on the deck screen applies nothing.
	/// </summary>
	private void AddCardChosenDelegate(DeckScreen deckScreen, CardUpgradeData cardUpgradeData, CardManager cardManager, RelicManager relicManager)
	{
		if (deckScreen != null && cardUpgradeData != null)
		{
			deckScreen.AddDeckScreenCardStateChosenDelegate(dds);
		}
		// The local function captures cardUpgradeData, cardManager and relicManager, so it uses
		// the values passed when the callback ran.
		void dds(CardState chosenCardState)
		{
			// A new state is made for every choice, so separate picks never share one upgrade
			// instance.
			CardUpgradeState cardUpgradeState = new CardUpgradeState();
			cardUpgradeState.Setup(cardUpgradeData);
			List<CardUpgradeMaskData> filters = cardUpgradeState.GetFilters();
			if (filters != null)
			{
				// Every filter must accept the card; the first rejection returns before any
				// animation or modifier change. A null filter list lets any card through.
				foreach (CardUpgradeMaskData item in filters)
				{
					if (!item.FilterCard(chosenCardState, relicManager))
					{
						return;
					}
				}
			}
			// The animation is dispatched before the modifier is added, going from CardPile.None
			// to the top of the deck pile.
			CardAnimator.CardUpgradeAnimationInfo param = new CardAnimator.CardUpgradeAnimationInfo(chosenCardState, cardUpgradeState, CardPile.None, CardPile.DeckPileTop);
			CardAnimator.DoAddRecentCardUpgrade.Dispatch(param);
			chosenCardState.GetTemporaryCardStateModifiers().AddUpgrade(cardUpgradeState);
			chosenCardState.UpdateCardBodyText();
			// With no card manager, the hand refresh is skipped, but the upgrade is still added.
			cardManager?.RefreshCardInHand(chosenCardState, cleanupTweens: true);
		}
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
