/*
 * Builds a row of card slots from collection counts, ordered mastered, then discovered, then
 * undiscovered, and fills a tooltip that sums up progress. SetChangeData shows a range of slots as
 * discovered and queues them. AnimateChangeCoroutine then flips each queued slot to mastered in
 * turn, so it must run after SetChangeData and before the next Set, which empties the queue.
 * ShowingFullMastery reports whether every slot is mastered.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CardMasteryMeter : MonoBehaviour
{
	[SerializeField]
	private TooltipProviderComponent tooltipProvider;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string availableCardsTooltipFormatKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string availableCardsTooltipDescriptionKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string discoveredTooltipTitleFormatKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string discoveredTooltipDescriptionKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string masteredTooltipTitleFormatKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string masteredTooltipDescriptionKey;

	/// <summary>
	/// These are the slots from the last Set, in the same order as the state list built there, and
	/// change indices address this list.
	/// </summary>
	private List<CardMasteryItem> cardItems;

	/// <summary>
	/// Slots waiting for the mastery flip; SetChangeData fills this list, and both Set and
	/// SetChangeData clear it.
	/// </summary>
	private List<CardMasteryItem> cardItemsToChange = new List<CardMasteryItem>();

	public void Set(MetagameSaveData.CardCollectionData cardCollectionData)
	{
		// For example, 2 mastered, 3 discovered and 1 undiscovered give M, M, D, D, D, U.
		List<CardMasteryItem.State> list = new List<CardMasteryItem.State>();
		for (int i = 0; i < cardCollectionData.masteredCards; i++)
		{
			list.Add(CardMasteryItem.State.Mastered);
		}
		for (int j = 0; j < cardCollectionData.discoveredCards; j++)
		{
			list.Add(CardMasteryItem.State.Discovered);
		}
		for (int k = 0; k < cardCollectionData.undiscoveredCards; k++)
		{
			list.Add(CardMasteryItem.State.Undiscovered);
		}
		cardItems = GameObjectUtil.PopulateViewList<CardMasteryItem.State, CardMasteryItem>(this, list);
		if (tooltipProvider)
		{
			tooltipProvider.ClearTooltips();
			// num counts every card seen, including mastered ones.
			int num = cardCollectionData.discoveredCards + cardCollectionData.masteredCards;
			int totalCards = cardCollectionData.totalCards;
			// The discovered line appears only for a partial collection with something seen; with
			// nothing seen, only the available line appears.
			if (num > 0 && cardCollectionData.undiscoveredCards > 0)
			{
				string discoveredTitle = string.Format(LocalizationExtensions.Localize(discoveredTooltipTitleFormatKey), LocalizationUtil.FormatNumber(num), LocalizationUtil.FormatNumber(totalCards));
				string discoveredDescription = string.Format("<i>{0}</i>", LocalizationExtensions.Localize(discoveredTooltipDescriptionKey));
				tooltipProvider.AddTooltip(new TooltipContent(discoveredTitle, discoveredDescription));
			}
			// This line also shows when nothing is undiscovered, even with zero mastered, so a
			// fully discovered set still reports mastered out of total.
			if (cardCollectionData.masteredCards > 0 || cardCollectionData.undiscoveredCards == 0)
			{
				string masteredTitle = string.Format(LocalizationExtensions.Localize(masteredTooltipTitleFormatKey), LocalizationUtil.FormatNumber(cardCollectionData.masteredCards), LocalizationUtil.FormatNumber(totalCards));
				string masteredDescription = string.Format("<i>{0}</i>", LocalizationExtensions.Localize(masteredTooltipDescriptionKey));
				tooltipProvider.AddTooltip(new TooltipContent(masteredTitle, masteredDescription));
			}
			if (num == 0)
			{
				string availableTitle = string.Format(LocalizationExtensions.Localize(availableCardsTooltipFormatKey), LocalizationUtil.FormatNumber(totalCards));
				string availableDescription = string.Format("<i>{0}</i>", LocalizationExtensions.Localize(availableCardsTooltipDescriptionKey));
				tooltipProvider.AddTooltip(new TooltipContent(availableTitle, availableDescription));
			}
		}
		cardItemsToChange.Clear();
	}

	public void SetChangeData(ChecklistChangeData change)
	{
		cardItemsToChange.Clear();
		if (change == null || cardItems == null)
		{
			return;
		}
		// Slots from oldValue up to newValue minus one are shown as Discovered and queued. For
		// example, oldValue 2 and newValue 4 queue slots 2 and 3, and indices past the list end
		// are skipped.
		for (int i = change.oldValue; i < change.newValue; i++)
		{
			if (i < cardItems.Count)
			{
				cardItems[i].Set(CardMasteryItem.State.Discovered);
				cardItemsToChange.Add(cardItems[i]);
			}
		}
	}

	public IEnumerator AnimateChangeCoroutine(BalanceData.ChecklistChangeAnimationTiming timing, System.Action<Vector3> changeAppliedCallback)
	{
		if (IEnumerableUtility.IsNullOrEmpty(cardItemsToChange))
		{
			yield break;
		}
		foreach (CardMasteryItem item in cardItemsToChange)
		{
			// Each slot's flip ends before the next one starts, and the callback fires once per
			// slot.
			yield return item.AnimateChangeCoroutine(CardMasteryItem.State.Mastered, timing, changeAppliedCallback);
		}
	}

	/// <summary>
	/// Returns false when there are no slots, so an empty meter never counts as fully mastered.
	/// </summary>
	public bool ShowingFullMastery()
	{
		if (IEnumerableUtility.IsNullOrEmpty(cardItems))
		{
			return false;
		}
		foreach (CardMasteryItem cardItem in cardItems)
		{
			if (cardItem.CurrentState != CardMasteryItem.State.Mastered)
			{
				return false;
			}
		}
		return true;
	}
}
