/*
 * Contract for the on-screen hand of cards. It covers access to card UIs by index, selection,
 * focus display, selected-card effects, layout and per-card refresh. Cards are addressed both by
 * index and by ICardUI, and IndexOfCardUIs maps one to the other.
 */
using UnityEngine;
using System.Collections.Generic;

public interface IHandUI
{
	int GetCardUIsCount();
	ICardUI GetCardUI(int cardIndex);
	ICardUI GetCardUIOrDefault(int cardIndex);
	IEnumerable<ICardUI> GetCardsUIs();
	int IndexOfCardUIs(ICardUI cardUI);
	Vector3 OutOfHandBarrier { get; }
	bool IsCardHandSelected(int cardIndex);
	void DeselectCardFromHand();
	bool CanSelectCardFromHand(ICardUI selectedICardUI);
	void SelectCardFromHand(ICardUI selectedICardUI);
	void HideFocusedCardUI(bool previouslySelected = false);
	void ShowFocusedCardUI(int index, bool snapFocus = true);
	void KillFocusedSequence();
	/// <summary>
	/// previouslyHiddenIndex defaults to -1, outside any valid list index, so omitting it names no
	/// hidden card.
	/// </summary>
	void RepositionCards(int previouslyHiddenIndex = -1, bool updateText = true);
	MonoBehaviour GetMonoBehaviour();
	ICardUI GetFocusedICardUI();
	void HideFocusedCardTooltips();
	void GetUnshiftedFocusedCardPosition(out Vector3 cardPosition, out Vector3 splineOriginPosition);
	void ShowSelectedCardFX(ICardUI cardUIIface, bool hasExhaust = false);
	void HideSelectedCardFX();
	void UpdateAllCardUIs();
	void UpdateCardUI(ICardUI cardUIIface, CardState cardState, bool updateText = true, bool updateHighlight = true);
	void SetFocusedCardEdgeFx(CardUI.EdgeHighlight highlight);
}
