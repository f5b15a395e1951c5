/*
 * Picks one hand card at random with the battle RNG and gives it a temporary freeze trait.
 * FilterCards first removes cards that are already frozen, as well as Blight and Junk cards.
 * TestEffect and ApplyEffect run the same filter, so the effect counts as playable only when at
 * least one eligible card remains.
 */
using System;
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Cards")]
public sealed class CardEffectFreezeRandomCard : CardEffectBase, ICardEffectStatuslessTooltip
{
	public override bool CanPlayAfterBossDead
	{
		get
		{
			return false;
		}
	}

	public override bool CanApplyInPreviewMode
	{
		get
		{
			return false;
		}
	}

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return PropDescriptions.DisplayNone;
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		// The filter removes entries from this list in place, and the test passes only if an
		// eligible card survives.
		List<CardState> list = coreGameManagers.GetCardManager().GetHand(true);
		CardEffectFreezeRandomCard.FilterCards(list);
		return list.Count > 0;
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		CardManager cardManager = coreGameManagers.GetCardManager();
		List<CardState> list = cardManager.GetHand(true);
		CardEffectFreezeRandomCard.FilterCards(list);
		// The index is drawn over the filtered list with the battle RNG.
		int index = RandomManager.Range(0, list.Count, RngId.Battle);
		CardState cardState = list[index];
		CardTraitData cardTraitData = new CardTraitData();
		cardTraitData.Setup("CardTraitFreeze");
		// Unlike the freeze-all effect, this goes through the card manager's own
		// AddTemporaryTraitToCard helper.
		cardManager.AddTemporaryTraitToCard(cardState, cardTraitData, true, false, true);
		yield break;
	}

	public string GetTooltipBaseKey(CardEffectState cardEffectState)
	{
		return "CardEffectFreezeCard";
	}

	/// <summary>
	/// Edits the given list in place and returns early for a null or empty list.
	/// </summary>
	public static void FilterCards(List<CardState> listOfCards)
	{
		if (listOfCards == null || listOfCards.Count == 0)
		{
			return;
		}
		// The loop walks backward so that RemoveAt does not shift entries that have not been
		// checked yet.
		for (int i = listOfCards.Count - 1; i >= 0; i--)
		{
			bool flag = false;
			flag = listOfCards[i].HasTrait(typeof(CardTraitFreeze));
			CardType cardType = listOfCards[i].GetCardType();
			// Blight and Junk cards are dropped even when not frozen; for example, an unfrozen
			// Junk card is removed.
			if (cardType == CardType.Blight || cardType == CardType.Junk)
			{
				flag = true;
			}
			if (flag)
			{
				listOfCards.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// The effect has no strength value, so this is fixed at 0.
	/// </summary>
	public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
	{
		return 0;
	}
}
