/*
 * Drives a pager whose pages count from 1. SetPage stores the current and last page, enables or
 * disables the first, previous, next, last and focus-player buttons to match, and updates the
 * label. ApplyScreenInput turns button presses into a page number dispatched on pageRequestSignal,
 * or into a playerPageRequestSignal dispatch. The page itself is not changed until SetPage is
 * called again.
 */
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class PaginationControls : MonoBehaviour
{
    /// <summary>
    /// Passing this as playerPage keeps the focus-player button disabled.
    /// </summary>
    public const int NoPage = -1;

    private const int FirstPage = 1;

    [SerializeField] private GameUISelectableButton firstButton;
    [SerializeField, AssertNotNull] private GameUISelectableButton prevButton;
    [SerializeField, AssertNotNull] private GameUISelectableButton nextButton;
    [SerializeField] private GameUISelectableButton lastButton;

    [SerializeField] private GameUISelectableButton focusPlayerButton;
    [SerializeField] private TextMeshProUGUI pageLabel;

    [SerializeField] private bool hideDisabledButtons = false;

    public int CurrentPage { get; private set; } = FirstPage;
    /// <summary>
    /// Until the first SetPage call there is no upper bound, so CurrentPage &lt; LastPage holds for
    /// any smaller page.
    /// </summary>
    public int LastPage { get; private set; } = int.MaxValue;

    private readonly List<GameUISelectableButton> navButtons = new List<GameUISelectableButton>();

    /// <summary>
    /// Builds the list once on the first call, in the order first, previous, focus-player, next,
    /// last. Unassigned optional buttons are skipped. This order decides where focus falls back in
    /// RefreshButtons.
    /// </summary>
    public List<GameUISelectableButton> GetButtons()
    {
        if (navButtons.Count == 0)
        {
            if (firstButton != null)
            {
                navButtons.Add(firstButton);
            }

            navButtons.Add(prevButton);

            if (focusPlayerButton != null)
            {
                navButtons.Add(focusPlayerButton);
            }

            navButtons.Add(nextButton);

            if (lastButton != null)
            {
                navButtons.Add(lastButton);
            }
        }

        return navButtons;
    }

    public Signal<int> pageRequestSignal = new Signal<int>();
    public Signal playerPageRequestSignal = new Signal();

    private void RequestPage(int page) => pageRequestSignal.Dispatch(page);

    public void SetPage(int page, int lastPage, int playerPage = -1)
    {
        CurrentPage = page;
        LastPage = lastPage;

        RefreshButtons(playerPage);

        if (null != pageLabel)
        {
            pageLabel.gameObject.SetActive(true);
            // The last page is shown as at least 1, so a lastPage of 0 displays as 1 in the label.
            TextMeshProHelper.SetTextSafe(pageLabel, string.Format("PaginationControls_PageLabel".Localize(), CurrentPage, Mathf.Max(lastPage, 1)));
        }
    }

    private void RefreshButtons(int playerPage)
    {
        IGameUIComponent selectedUI = InputManager.Inst.GetSelectedGameUIComponent();
        GameUISelectableButton firstSelectedButton = null;

        // In navigation-based input modes, records which nav button had focus before the buttons
        // are toggled.
        if (InputManager.Inst.currentInputModeUsesNavigation && selectedUI != null)
        {
            foreach (var button in GetButtons())
            {
                if (selectedUI.IsGameUIComponent(button))
                {
                    firstSelectedButton = button;
                    break;
                }
            }
        }

        ToggleButton(firstButton, CurrentPage > FirstPage);
        ToggleButton(prevButton, CurrentPage > FirstPage);
        ToggleButton(nextButton, CurrentPage < LastPage);
        ToggleButton(lastButton, CurrentPage < LastPage);
        // Enabled only when a player page exists and differs from the current page; for example,
        // the player is on page 4 while page 2 is shown.
        ToggleButton(focusPlayerButton, playerPage != NoPage && playerPage != CurrentPage);

        CoreSignals.HideAllTooltips.Dispatch();

        // If the focused button was just disabled, focus moves to the first interactable button in
        // GetButtons order. For example, reaching the last page with next focused moves focus to
        // first, or to prev when first is unassigned.
        if (firstSelectedButton != null && firstSelectedButton.interactable == false)
        {
            foreach (var button in GetButtons())
            {
                if (button.interactable)
                {
                    InputManager.Inst.SelectGameUIComponent(button);
                    break;
                }
            }
        }
    }

    private void ToggleButton(GameUISelectableButton button, bool enable)
    {
        if (null != button)
        {
            // In hide mode, disabled buttons are switched off entirely. Otherwise they stay
            // visible in the Inactive state, with navigation set to None so directional movement
            // skips them.
            if (hideDisabledButtons)
            {
                button.gameObject.SetActive(enable);
                button.interactable = enable;
            }
            else
            {
                button.interactable = enable;
                button.SetState(enable ? GameUISelectableButton.State.Normal : GameUISelectableButton.State.Inactive);

                if (enable)
                {
                    button.navigation = new Navigation
                    {
                        mode = Navigation.Mode.Automatic
                    };
                }
                else
                {
                    button.navigation = new Navigation
                    {
                        mode = Navigation.Mode.None
                    };
                }
            }
        }
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (firstButton != null
            && firstButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            RequestPage(FirstPage);
            return true;
        }

        if (prevButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // Page numbers are not clamped here. Listeners receive CurrentPage - 1 or CurrentPage
            // + 1 as computed.
            RequestPage(CurrentPage - 1);
            return true;
        }

        if (nextButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            RequestPage(CurrentPage + 1);
            return true;
        }

        if (lastButton != null
            && lastButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            RequestPage(LastPage);
            return true;
        }

        if (focusPlayerButton != null
            && focusPlayerButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            playerPageRequestSignal.Dispatch();
            return true;
        }

        return false;
    }
}
