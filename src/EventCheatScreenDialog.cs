/*
 * Debug dialog that lists story events by knot name in a dropdown and opens the chosen event's
 * story screen. Start collects and sorts the names once. ActionStartEvent shows the dropdown with
 * a callback that looks the selected name back up in the pool and passes that event, with the save
 * manager's run type, to the screen manager. Both managers arrive through dependency injection
 * after Start registers the component as a client.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed class EventCheatScreenDialog : ScreenDialog, IClient
{
    [SerializeField]
    private StoryEventPoolData _eventData;

    [SerializeField]
    private ScreenDialogDropdown _dialogDropdown;

    private SaveManager _saveManager;

    private ScreenManager _screenManager;

    private List<string> eventNames;

    private void Start()
    {
        DepInjector.AddClient(this);
        _dialogDropdown.Hide();
        // Capacity is the pool size, but null stories are skipped, so the list may end up shorter.
        eventNames = new List<string>(_eventData.GetNumStories());
        for (int i = 0; i < _eventData.GetNumStories(); i++)
        {
            StoryEventData storyEventData = _eventData.GetStory(i);
            if (storyEventData != null)
            {
                eventNames.Add(storyEventData.KnotName);
            }
        }
        eventNames.Sort();
    }

    private void OnDestroy()
    {
        DepInjector.Remove(this);
    }

    /// <summary>
    /// Always reports the input as handled, and a close input also cancels the dropdown.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
        if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            _dialogDropdown.Cancel();
            return true;
        }
        return true;
    }

    public void ActionStartEvent()
    {
        _dialogDropdown.Setup(eventNames, delegate
        {
            StoryEventData storyEventData = FindSelectedEventData();
            if (storyEventData != null)
            {
                _screenManager.ShowStoryEventScreen(storyEventData, _saveManager.IsRegionRun);
            }
            _dialogDropdown.Hide();
        });
        _dialogDropdown.Show();
    }

    /// <summary>
    /// A linear search returns the first match, so two stories that share a knot name resolve to
    /// the earlier one. It returns null when nothing matches.
    /// </summary>
    private StoryEventData FindSelectedEventData()
    {
        string currentOption = _dialogDropdown.GetCurrentOption();
        for (int i = 0; i < _eventData.GetNumStories(); i++)
        {
            StoryEventData storyEventData = _eventData.GetStory(i);
            if (storyEventData != null && storyEventData.KnotName == currentOption)
            {
                return storyEventData;
            }
        }
        return null;
    }

    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider(newProvider, ref _saveManager);
        DepInjector.MapProvider(newProvider, ref _screenManager);
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }

    public void ProviderRemoved(IProvider removeProvider)
    {
    }
}
