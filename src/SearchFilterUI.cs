/*
 * Text search widget: text typed into the input field is copied into the SearchFilter and
 * announced, and the filter is active whenever that text is non-empty. The clear button empties
 * both the filter and the field. Screen input goes to the input field first and only then to the
 * base click handling, which reaches the clear button.
 */
using LansaLix;
using UnityEngine;

public sealed class SearchFilterUI : FilterUI
{
    [SerializeField, AssertNotNull]
    private GameUISelectableButton clearButton;

    [SerializeField, AssertNotNull]
    private InputFieldContainer inputField;

    private SearchFilter searchFilter;

    private string SearchString
    {
        get => searchFilter?.SearchString ?? string.Empty;
        set
        {
            if (searchFilter != null)
            {
                searchFilter.SearchString = value;
            }
        }
    }

    public override bool IsActive => !string.IsNullOrEmpty(SearchString);

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return inputField.button;
    }

    public void SetUp(SearchFilter filter)
    {
        Filter = filter;
        searchFilter = filter;
		// Each call adds another listener to the field.
		inputField.onValueChanged.AddListener(HandleInputChanged);
    }

    protected override bool TryTriggerButton(IGameUIComponent triggeredUI)
    {
        if (triggeredUI != null && triggeredUI.IsGameUIComponent(clearButton))
        {
            SoundManager.PlaySfxSignal.Dispatch("UI_ClickVeryLight");
            Clear();
            return true;
        }
        return false;
    }

    private void HandleInputChanged(string input)
    {
        // Text equal to what is already stored sends no notification.
        if (input != SearchString)
        {
            SearchString = input;
            FilterChangedSignal.Dispatch();
		}
	}

    public override void Clear()
    {
        // The filter is emptied before the field, so a change event from the field would find
        // matching text and not notify again; base.Clear sends the one notification.
        SearchString = string.Empty;
        inputField.Clear();
        base.Clear();
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
		if (inputField.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }
        return base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
    }
}
