/*
 * Shows a bonus card entry as a plus sign before the card's title, and keeps both that card and
 * its parent card for later lookup.
 */
using UnityEngine;

public sealed class BonusCardSummaryItem : MonoBehaviour
{
	[SerializeField]
	[LansaLix.AssertNotNull]
	private TMPro.TextMeshProUGUI nameLabel;

	public CardState CardState { get; private set; }

	public CardState ParentCardState { get; private set; }

	public void Set(CardState setCardState, CardState parentCardState)
	{
		CardState = setCardState;
		ParentCardState = parentCardState;
		TextMeshProHelper.SetTextSafe(nameLabel, "+" + setCardState.GetTitle());
	}
}
