/*
 * Builds explicit navigation for the hand bar: a left-to-right row of energy, deck, playable
 * cards, discard, end turn and undo, plus hand-set links among the buttons to its right.
 * RefreshNavigation rebuilds that row from the current state, exposes it through
 * GetNavigatableChildren, then writes up, down and side links on the cards and right-side buttons.
 * Each link target is chosen with IsInteractable, falling back along a fixed chain so hidden or
 * disabled buttons are skipped. Links reflect the state at refresh time, so a refresh is needed
 * after buttons or cards change.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using LansaLix;

public sealed class HandNavigationGroup : NavigationGroup
{
    [SerializeField, AssertNotNull]
    private HandUI _handUI;

    [SerializeField, AssertNotNull]
    private GameUISelectableWithNavigation _energyButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton _deckButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton _discardButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton _endTurnButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton _undoTurnButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton _exhaustedButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton _eatenButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton _abilitiesCounter;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton _cancelButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton _confirmButton;

    [SerializeField, AssertNotNull]
    private GameUISelectableButton _hideButton;

    /// <summary>
    /// Row in left-to-right order; _cardSelectables holds only the card buttons, for IsInHandUi.
    /// </summary>
    private readonly List<IExplicitNavElement> _horizSelectables = new List<IExplicitNavElement>();
    private readonly List<IExplicitNavElement> _cardSelectables = new List<IExplicitNavElement>();

    public override void RefreshNavigation()
    {
        RefreshHorizSelectables();

        // The card and right-side refreshes run after this call, so their links are written last.
        SetNavigation(new Navigation { mode = Navigation.Mode.Explicit });
        RefreshCardVerticalNavigation();
        RefreshRightSideVerticalNavigation();
    }

    protected override IEnumerable<IExplicitNavElement> GetNavigatableChildren()
    {
        // Filtered again at read time, since entries can become null or unnavigable after a
        // refresh.
        return _horizSelectables.Where(e => e != null && e.CanBeNavigated());
    }

    /// <summary>
    /// An element is in the top row when its cached navigation has no up target; anything that is
    /// not an IGameUISelectableCommon never is.
    /// </summary>
    public bool IsInTopRow(IExplicitNavElement navElem)
    {
        return (navElem is IGameUISelectableCommon gameUISelectableCommon) && (gameUISelectableCommon.GetCachedNavigation().selectOnUp == null);
    }

    public bool IsInHandUi(IExplicitNavElement navElem)
    {
        return (navElem != null) && _cardSelectables.Contains(navElem);
    }

    private void RefreshHorizSelectables()
    {
        // Both lists are cleared first so entries from an earlier refresh do not remain.
        _horizSelectables.Clear();
        _cardSelectables.Clear();

        AddHorizSelectable(_energyButton);

        AddHorizSelectable(_deckButton);

        // Cards sit between deck and discard in GetCardUIList order and are judged by
        // IsCardInteractable rather than IsInteractable.
        foreach (CardUI card in _handUI.GetCardUIList())
        {
            if (card.IsCardInteractable())
            {
                if (card.SelectableUI is GameUISelectableButton button)
                {
                    _horizSelectables.Add(button);
                    _cardSelectables.Add(button);
                }
            }
        }

        AddHorizSelectable(_discardButton);

        AddHorizSelectable(_endTurnButton);

        AddHorizSelectable(_undoTurnButton);
    }

    private void AddHorizSelectable(Selectable selectable)
    {
        if (IsInteractable(selectable))
        {
            if (selectable is IExplicitNavElement gameUISelectable)
            {
                _horizSelectables.Add(gameUISelectable);
            }
        }
    }

    /// <summary>
    /// A button counts only when it is active and enabled, interactable, and its navigation mode is
    /// not None; this test decides every fallback target below.
    /// </summary>
    private static bool IsInteractable(Selectable selectable)
    {
        return selectable.isActiveAndEnabled && selectable.IsInteractable() && selectable.navigation.mode != Navigation.Mode.None;
    }

    private void RefreshCardVerticalNavigation()
    {
        foreach (CardUI card in _handUI.GetCardUIList())
        {
            if (card.IsCardInteractable())
            {
                if (card.SelectableUI is GameUISelectableButton button)
                {
                    _horizSelectables.Add(button);
                    _cardSelectables.Add(button);

                    // Navigation is a struct, so it is copied, changed and assigned back; a field
                    // of button.navigation cannot be set in place.
                    Navigation nav = button.navigation;
                    // Up from any card goes to the first interactable of cancel, confirm and hide,
                    // and is cleared when none is.
                    nav.selectOnUp = IsInteractable(_cancelButton) ? _cancelButton : (IsInteractable(_confirmButton) ? _confirmButton : (IsInteractable(_hideButton) ? _hideButton : (Selectable)null));

                    button.navigation = nav;
                }
            }
        }
    }

    private void RefreshRightSideVerticalNavigation()
    {
        // Exhausted goes down to eaten, or to undo when eaten is out, and left to end turn, then
        // to the abilities counter.
        Navigation nav = _exhaustedButton.navigation;
        nav.mode = Navigation.Mode.Explicit;
        nav.selectOnDown = IsInteractable(_eatenButton) ? _eatenButton : _undoTurnButton;
        nav.selectOnLeft = IsInteractable(_endTurnButton) ? _endTurnButton : (IsInteractable(_abilitiesCounter) ? _abilitiesCounter : (Selectable)null);
        nav.selectOnUp = null;
        _exhaustedButton.navigation = nav;

        nav = _eatenButton.navigation;
        nav.mode = Navigation.Mode.Explicit;
        // Eaten sits between exhausted above and undo below; both down and left go to undo.
        nav.selectOnUp = IsInteractable(_exhaustedButton) ? _exhaustedButton : (Selectable)null;
        nav.selectOnDown = _undoTurnButton;
        nav.selectOnLeft = _undoTurnButton;
        nav.selectOnRight = _exhaustedButton;
        _eatenButton.navigation = nav;

        nav = _undoTurnButton.navigation;
        nav.mode = Navigation.Mode.Explicit;
        // Example: with eaten hidden and exhausted interactable, up and right from undo both reach
        // exhausted.
        nav.selectOnUp = IsInteractable(_eatenButton) ? _eatenButton : (IsInteractable(_exhaustedButton) ? _exhaustedButton : (IsInteractable(_endTurnButton) ? _endTurnButton : (Selectable)null));
        nav.selectOnRight = IsInteractable(_eatenButton) ? _eatenButton : (IsInteractable(_exhaustedButton) ? _exhaustedButton : (Selectable)null);
        _undoTurnButton.navigation = nav;

        nav = _abilitiesCounter.navigation;
        nav.mode = Navigation.Mode.Explicit;
        // The abilities counter has nothing above it, end turn or discard below, discard to its
        // left and exhausted or eaten to its right.
        nav.selectOnDown = IsInteractable(_endTurnButton) ? _endTurnButton : (IsInteractable(_discardButton) ? _discardButton : (Selectable)null);
        nav.selectOnRight = IsInteractable(_exhaustedButton) ? _exhaustedButton : (IsInteractable(_eatenButton) ? _eatenButton : (Selectable)null);
        nav.selectOnLeft = IsInteractable(_discardButton) ? _discardButton : (Selectable)null;
        nav.selectOnUp = null;
        _abilitiesCounter.navigation = nav;

        nav = _endTurnButton.navigation;
        nav.mode = Navigation.Mode.Explicit;
        nav.selectOnUp = IsInteractable(_abilitiesCounter) ? _abilitiesCounter : (Selectable)null;
        nav.selectOnDown = IsInteractable(_undoTurnButton) ? _undoTurnButton : (IsInteractable(_discardButton) ? _discardButton : (Selectable)null);
        // A right target that end turn already has is kept; only an empty one falls back to
        // exhausted, eaten, then undo.
        if (nav.selectOnRight == null)
        {
            nav.selectOnRight = IsInteractable(_exhaustedButton) ? _exhaustedButton : (IsInteractable(_eatenButton) ? _eatenButton : (IsInteractable(_undoTurnButton) ? _undoTurnButton : (Selectable)null));
        }
        _endTurnButton.navigation = nav;

        nav = _discardButton.navigation;
        nav.mode = Navigation.Mode.Explicit;
        nav.selectOnUp = IsInteractable(_abilitiesCounter) ? _abilitiesCounter : (Selectable)null;
        // In explicit mode a null target stops movement in that direction, so down from discard
        // stays put.
        nav.selectOnDown = null;
        _discardButton.navigation = nav;
    }
}
