/*
 * Drives a dropdown control for one OptionsFilter. SetUp fills the dropdown with the filter's
 * option labels and resets it to option 0. When the player picks an option, the index is written
 * straight into the filter's OptionIndex and FilterChangedSignal fires. Clear returns to option 0.
 * The selection lives in the filter, not in this component, so the dropdown and the filter stay in
 * step only through SetOption and HandleOptionChosen.
 */
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class DropdownFilterUI : FilterUI
{
    [SerializeField] [AssertNotNull] private GameUISelectableDropdown dropdown;
    [SerializeField] [AssertNotNull] private Image activeBase;
    [SerializeField] private Color defaultColor;
    [SerializeField] private Color activeColor;
    [SerializeField] private TextMeshProUGUI label;
    [SerializeField] private TextMeshProUGUI labelActive;
    [SerializeField] private Material fontDefault;
    [SerializeField] private Material fontActive;
    [SerializeField] private Image arrowDefault;
    [SerializeField] private Image arrowActive;
    
    private OptionsFilter optionsFilter;

    /// <summary>
    /// IsActive compares the selection against this, so whichever option a filter lists first is
    /// shown as the inactive state.
    /// </summary>
    private int NoOptionIndex => 0;

    private int SelectedOption
    {
        get => optionsFilter?.OptionIndex ?? NoOptionIndex;
        set
        {
            if (optionsFilter != null)
                optionsFilter.OptionIndex = value;
        }
    }

    public override bool IsActive
    {
        get => SelectedOption != NoOptionIndex;
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return dropdown;
    }
    
    public void SetUp(Filter filter)
    {
        Filter = filter;

        optionsFilter = filter as OptionsFilter;
        // A filter that is not an OptionsFilter is still stored in Filter, but the method stops
        // before adding the listener or any options, so the dropdown stays empty and IsActive
        // stays false.
        if (optionsFilter == null) {
            Log.Error(LogGroups.Compendium, "DropdownFilterUI must be set up with an OptionsFilter.");
            return;
        }
        
        label.color = defaultColor;
        labelActive.color = activeColor;
        
        dropdown.optionChosenSignal.AddListener(HandleOptionChosen);
        dropdown.SetOptions(optionsFilter.GetOptions().Select(o => o.label).ToList());
        
        SetOption(NoOptionIndex);
    }
    
    private void OnDestroy()
    {
        dropdown.optionChosenSignal.RemoveListener(HandleOptionChosen);
    }

    private void HandleOptionChosen(int index, string value)
    {
        if (optionsFilter != null) {
            optionsFilter.OptionIndex = index;
        }
        RefreshColor();
        FilterChangedSignal.Dispatch();
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // The dropdown gets the first chance at input; only input it does not consume reaches the
        // base FilterUI handling.
        if (dropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            return true;
        
        return base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
    }

    public override void Clear()
    {
        SetOption(NoOptionIndex);
        
        base.Clear();
    }

    private void SetOption(int option)
    {
        // The index must be written before RefreshColor, because RefreshColor reads IsActive,
        // which reads the filter's stored index.
        SelectedOption = option;
        dropdown.SetIndex(option);
        RefreshColor();
    }

    private void RefreshColor()
    {
        activeBase.enabled = IsActive;
        dropdown.SetLabelActive(IsActive);
        arrowDefault.enabled = !IsActive;
        arrowActive.enabled = IsActive;
    }
}
