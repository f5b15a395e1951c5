/*
 * Widget for a filter whose state is a single selected option index, shown as a row of buttons
 * built from the filter's options. SetUp accepts only an OptionsFilter, resets the selection and
 * populates the buttons; a clicked button maps to an index by its position in the list and toggles
 * that option. The allowNoSelection flag decides what "nothing selected" means: index -1 when
 * allowed, otherwise index 0, which then counts as inactive and cannot be toggled off.
 */
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.EventSystems;

public sealed class OptionsFilterUI : FilterUI
{
    [SerializeField]
    private bool allowNoSelection = true;

    private OptionsFilter optionsFilter;

    private List<FilterOptionButton> optionButtons = new List<FilterOptionButton>();

    /// <summary>
    /// Example: with allowNoSelection false, option 0 is the baseline, so selecting it makes
    /// IsActive false.
    /// </summary>
    private int NoOptionIndex => allowNoSelection ? -1 : 0;

    private int SelectedOption
    {
        // Without a filter the widget reads as unselected and writes are dropped.
        get => optionsFilter?.OptionIndex ?? NoOptionIndex;
        set
        {
            if (optionsFilter != null)
            {
                optionsFilter.OptionIndex = value;
            }
        }
    }

    public override bool IsActive => SelectedOption != NoOptionIndex;

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return (optionButtons.Count > 0) ? optionButtons[0].Button : null;
    }

    public void SetUp(Filter filter)
    {
        Filter = filter;
        optionsFilter = filter as OptionsFilter;
        if (optionsFilter == null)
        {
            Log.Error(LogGroups.Compendium, "OptionsFilterUI must be set up with an OptionsFilter");
            // Filter was already assigned above, but no buttons are built and the selection is not
            // reset.
            return;
        }

        SelectedOption = NoOptionIndex;

        var options = optionsFilter.GetOptions();
        optionButtons = GameObjectUtil.PopulateViewList<OptionsFilter.OptionDisplay, FilterOptionButton>(this, options, true);
    }

    protected override bool TryTriggerButton(IGameUIComponent triggeredUI)
    {
        if (base.TryTriggerButton(triggeredUI))
        {
            return true;
        }

        if (triggeredUI != null && triggeredUI.component != null
                && triggeredUI.component.TryGetComponent(out FilterOptionButton selectedButton))
        {
            // A DLC-locked button leaves the click unconsumed, so the toolbar goes on to offer it
            // to other widgets.
            if (selectedButton.isLockedWithoutDlc)
            {
                return false;
            }

            int optionIndex = optionButtons.IndexOf(selectedButton);
            if (optionIndex > -1)
            {
                ToggleSelectedOption(optionIndex);
                return true;
            }
        }

        return false;
    }

    public override void Clear()
    {
        SelectedOption = NoOptionIndex;
        RefreshSelected();
        base.Clear();
    }

    private void ToggleSelectedOption(int optionIndex)
    {
        // Clicking the selected option clears it only when no selection is allowed; otherwise it
        // stays selected and plays the "on" sound.
        if (optionIndex == SelectedOption && allowNoSelection)
        {
            SelectedOption = NoOptionIndex;
            SoundManager.PlaySfxSignal.Dispatch("UI_LogbookFilterOff");
        }
        else
        {
            SelectedOption = optionIndex;
            SoundManager.PlaySfxSignal.Dispatch("UI_LogbookFilterOn");
        }
        RefreshSelected();
        FilterChangedSignal.Dispatch();
    }

    public void RefreshSelected()
    {
        for (int i = 0; i < optionButtons.Count; ++i)
        {
            // When no selection is disallowed, the selected button is also told to disable itself
            // while selected.
            optionButtons[i].SetSelected(i == SelectedOption, !allowNoSelection);
        }
    }
}
