/*
 * Card-filter toolbar that owns six filter widgets, gives each a new filter model in
 * InitializeForCards and relays any widget's change signal through its own filterChangedSignal.
 * FilterCard checks each active widget's filter in list order and rejects a card as soon as one
 * fails; an undiscovered card is also rejected by any active filter that does not apply to
 * undiscovered cards. GetFilterString joins the active filters' text, Reset clears every widget,
 * and SetClass pushes a class into the class filter. As a navigation layer it forwards screen
 * input to the widgets until one consumes it. Before InitializeForCards the widget list is empty,
 * so every card passes.
 */
using System.Collections.Generic;
using System.Text;
using LansaLix;
using UnityEngine;

public sealed class FilterToolbar : MonoBehaviour, INavigationLayer
{
	[SerializeField, AssertNotNull]
	private OptionsFilterUI classFilterUI;

	[SerializeField, AssertNotNull]
	private DropdownFilterUI typeFilterUI;

	[SerializeField, AssertNotNull]
	private OptionsFilterUI rarityFilterUI;

	[SerializeField, AssertNotNull]
	private OptionsFilterUI costFilterUI;

	[SerializeField, AssertNotNull]
	private DropdownFilterUI masteryFilterUI;

	[SerializeField, AssertNotNull]
	private SearchFilterUI searchFilterUI;

	private ClassFilter classFilter;

	/// <summary>
	/// Starts empty so the loops below do nothing before InitializeForCards runs.
	/// </summary>
	private List<FilterUI> filterUIs = new List<FilterUI>();
	
	// Required by INavigationLayer
	public IGameUIComponent PreviouslySelectedUI { get; set; }

	public Signal filterChangedSignal = new Signal();

	private void OnDestroy()
    {
		if (filterUIs != null)
        {
			foreach (var filterUI in filterUIs)
            {
				filterUI.FilterChangedSignal.RemoveListener(HandleFilterChanged);
			}
		}
    }

	public void InitializeForCards(AllGameData allGameData, SaveManager saveManager)
	{
        // The class filter is kept in a field so SetClass can change it later; the other filters
        // are reached only through their widgets.
        classFilterUI.SetUp(classFilter = new ClassFilter(allGameData, saveManager));
        typeFilterUI.SetUp(new TypeFilter());
        rarityFilterUI.SetUp(new RarityFilter());
        costFilterUI.SetUp(new CostFilter());
        masteryFilterUI.SetUp(new MasteryFilter());
        searchFilterUI.SetUp(new SearchFilter());

        // This order sets the order of the filter string, which widget gets input first, and the
        // default selectable when navigation is not in use (mastery first).
        filterUIs = new List<FilterUI>
        {
			masteryFilterUI,
            typeFilterUI,
            classFilterUI,
            rarityFilterUI,
            costFilterUI,
            searchFilterUI
        };

        foreach (var filterUI in filterUIs)
        {
            filterUI.FilterChangedSignal.AddListener(HandleFilterChanged);
		}
    }

    public bool FilterCard(CardState card, SaveManager saveManager)
    {
        // Discovery is looked up once per card, before the loop, not once per filter.
        bool isUndiscovered = !saveManager.GetMetagameSave().HasDiscoveredCard(card.GetCardDataID());

        foreach (var filterUI in filterUIs)
        {
            if (filterUI.IsActive && filterUI.Filter != null)
            {
                // Example: with only the type filter active and an undiscovered card, the card is
                // hidden if that filter does not apply to undiscovered cards, without its match
                // test being run.
                if (isUndiscovered && !filterUI.Filter.AppliesToUndiscoveredCards)
                {
                    return false;
                }

                if (!filterUI.Filter.FilterCardState(card, saveManager))
                {
                    return false;
                }
            }
        }
        return true;
    }

	public void Reset()
	{
		foreach(var filterUI in filterUIs)
        {
			filterUI.Clear();
        }
	}

	public string GetFilterString()
	{
		// The builder is taken from a pool and handed back when the using block ends, so the
		// string is produced inside the block.
		using (GenericPools.GetStringBuilder(out StringBuilder builder))
		{
			foreach (var filterUI in filterUIs)
			{
				if (filterUI.IsActive)
				{
					// Entries are separated by a comma and a space, so two active filters give "A,
					// B".
					if (builder.Length > 0)
					{
						builder.Append(", ");
					}
					builder.Append(filterUI.Filter?.ToString());
				}
			}

			return builder.ToString();
		}
	}

    public void SetClass(ClassData classData)
	{
		// Before InitializeForCards the class filter is null, and only the widget refresh and the
		// change notification happen.
		classFilter?.SetClass(classData);
		classFilterUI.RefreshSelected();
		HandleFilterChanged();
	}

	private void HandleFilterChanged()
	{
		filterChangedSignal.Dispatch();
	}

	// INavigationLayer interface
	public void SetLayerNavigatable(bool navigatable)
	{
		InputManager.ToggleSelectableNavigation(transform, navigatable);
	}

    public IGameUIComponent GetDefaultGameUISelectable()
	{
		InputManager inst = InputManager.Inst;
        // With navigation input the class widget supplies the default; otherwise the first listed
        // widget does, which is the mastery widget after initialization.
        if (inst != null && inst.currentInputModeUsesNavigation)
        {
            return (classFilterUI != null) ? classFilterUI.GetDefaultGameUISelectable() : null;
        }
		else
		{
            return filterUIs.Count > 0 ? filterUIs[0].GetDefaultGameUISelectable() : null;
        }
    }

	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		foreach (var filterUI in filterUIs)
		{
			// The first widget that consumes the input ends the search.
			if (filterUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
			{
				return true;
			}
		}
		return false;
	}
}
