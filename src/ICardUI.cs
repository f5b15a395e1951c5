using LansaLix;
using UnityEngine;

/// <summary>
/// A card shown in a hand: a card of the hand, or a unit ability card.
/// </summary>
public interface ICardUI
{
    Transform transform { get; }

    bool IsAnimating { get; }

    IGameUIComponent SelectableUI { get; }

    CardState GetCardState();

    Transform GetTransform();

    void SetUIState(CardUI.CardUIState uiState);

    void EnableInteractivity(bool isInteractive = true);

    bool IsCardInteractable();

    void SetCardVisibleAndInteractable(bool isEnabled = true, HandUI handUI = null);

    bool ShouldUseTargetingSpline();

    Vector3 GetTargetingSplineOriginPosition();
}
