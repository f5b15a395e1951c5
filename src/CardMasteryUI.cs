/*
 * Shows a capped row of mastery cards. Set groups the cards by rarity, fills the fixed CardUI
 * slots from the rarest tier down, picks at random within each tier, hides unused slots and
 * reports how many cards did not fit. The two JoinTween methods add pop-in and squash-out
 * animations to a caller's DOTween sequence, so Set should run first to decide which slots are
 * active.
 */
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CardMasteryUI : MonoBehaviour
{
	[SerializeField]
	private LayoutGroupReplacementElement cardLayoutGroup;

	[SerializeField]
	private List<CardUI> cardUIs;

	[SerializeField]
	private TMP_Text moreCardsLabel;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string moreCardsFormatKey;

	[SerializeField]
	private TMP_Text headerLabel;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string masteryKey;

	/// <summary>
	/// Reused across calls and cleared in Set; drawing cards empties its lists, so afterwards it
	/// holds only leftovers.
	/// </summary>
	private Dictionary<CollectableRarity, List<CardData>> cardsByRarity = new Dictionary<CollectableRarity, List<CardData>>();

	/// <summary>
	/// Display priority, rarest first; a rarity missing from this list is never placed in a slot.
	/// </summary>
	private readonly List<CollectableRarity> RARITY_ORDER = new List<CollectableRarity>
	{
		CollectableRarity.Champion,
		CollectableRarity.Rare,
		CollectableRarity.Uncommon,
		CollectableRarity.Common,
		CollectableRarity.Starter
	};

	public void Clear()
	{
		this.gameObject.SetActive(false);
	}

	public void Set(List<CardData> cards, SaveManager saveManager)
	{
		if (cards.IsNullOrEmpty())
		{
			this.gameObject.SetActive(false);
			return;
		}
		string key = masteryKey;
		headerLabel.text = key.Localize(null);
		this.gameObject.SetActive(true);
		cardLayoutGroup.EnableLayoutGroup();
		cardsByRarity.Clear();
		foreach (CardData card in cards)
		{
			cardsByRarity.Add(card.GetRarity(), card);
		}
		int num = 0;
		foreach (CollectableRarity item in RARITY_ORDER)
		{
			if (!cardsByRarity.TryGetValue(item, out var value) || value.IsNullOrEmpty())
			{
				continue;
			}
			// Draws without replacement until the tier or the slots run out; e.g. 2 Champion and 4
			// Rare cards with 5 slots give Champions in slots 0-1 and three of the Rares in 2-4.
			while (value.IsNullOrEmpty() == false && cardUIs.HasIndex(num))
			{
				CardData cardData = value.RandomElement(RngId.NonDeterministic);
				value.Remove(cardData);
				cardUIs[num].ApplyStateToUI(new CardUI.StateParams
				{
					uiState = CardUI.CardUIState.Screen,
					cardState = new CardState(cardData, null, true),
					masteryType = saveManager.GetMastery(cardData),
					saveManager = saveManager
				});
				cardUIs[num].gameObject.SetActive(true);
				num++;
			}
			if (!cardUIs.HasIndex(num))
			{
				break;
			}
		}
		// Slots after the last filled one are hidden so cards from an earlier Set do not linger.
		for (; num < ((ICollection<CardUI>)(object)cardUIs).Count; num++)
		{
			cardUIs[num].gameObject.SetActive(false);
		}
		// Example: 8 cards and 5 slots shows the label with 3.
		moreCardsLabel.gameObject.SetActive(cards.Count > ((ICollection<CardUI>)(object)cardUIs).Count);
		if (moreCardsLabel.gameObject.activeSelf)
		{
			TextMeshProHelper.SetTextSafe(moreCardsLabel, moreCardsFormatKey.Localize(new LocalizedInteger(cards.Count - ((ICollection<CardUI>)(object)cardUIs).Count)), true);
		}
	}

	public void JoinTweenInToSequence(Sequence sequence, float duration)
	{
		float time = 0f;
		for (int i = 0; i < ((ICollection<CardUI>)(object)cardUIs).Count; i++)
		{
			CardUI cardUI = cardUIs[i];
			if (cardUI.gameObject.activeSelf)
			{
				cardUI.transform.SetSiblingIndex(i);
				cardUI.transform.SetScale(0f, 0f);
				Tween tween = cardUI.transform.DOScale(1f, duration).SetEase(Ease.OutBack);
				tween.OnUpdate(delegate
				{
					cardUI.ForceCurvedTextRedraw();
				});
				sequence.Insert(time, (Tween)(object)tween);
				// Visible cards start half a duration apart; with duration 0.4 they begin at 0,
				// 0.2 and 0.4, and the label fade starts at 0.6.
				time += duration / 2f;
			}
		}
		moreCardsLabel.color = moreCardsLabel.color.SetAlpha(0f);
		sequence.Insert(time, (Tween)(object)moreCardsLabel.DOFade(1f, duration).SetEase(Ease.InCubic));
	}

	public void JoinTweenOutToSequence(Sequence sequence, float duration)
	{
		foreach (CardUI cardUI in cardUIs)
		{
			// Every slot, hidden ones too, collapses to zero width while its height stays at 1.
			sequence.Join((Tween)(object)cardUI.transform.DOScale(new Vector3(0f, 1f), duration).SetEase(Ease.InCubic));
		}
	}
}
