/*
 * Acts as a map node that offers a story event from a pool of StoryEventData assets. The save
 * manager records which event sits at each map distance and index, and this node checks that
 * record to decide whether it can fire. When triggered, it opens the story event screen for the
 * saved event, then marks the event seen and saves. A location with no event, or with a claimed
 * one, counts as visited.
 */
using System;
using System.Collections.Generic;
using Malee;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[Serializable]
[CreateAssetMenu(fileName = "StoryEventPoolData",
    menuName = "Hades/" + nameof(StoryEventPoolData),
    order = 2108)]
public sealed class StoryEventPoolData : MapNodeData
{
    [Serializable]
    public sealed class StoryEventDataList : ReorderableArray<StoryEventData>
    {
    }

    [Space]
    [Header("Story Event Pool Data")]
    [SerializeField, Reorderable] private StoryEventDataList storyEvents = new StoryEventDataList();

    public int GetNumStories()
    {
        return storyEvents.Count;
    }

    public StoryEventData GetStory(int index)
    {
        return storyEvents[index];
    }

    public List<StoryEventData> SetUnclaimedStoryEvents(SaveManager saveManager)
    {
        // Works on a copy so the serialized pool stays unchanged. It walks backwards so that
        // RemoveAt does not shift entries that have not been checked yet.
        List<StoryEventData> storyEventList = new List<StoryEventData>(storyEvents);

        // Remove story events that are already claimed.  
        for (int i = storyEventList.Count - 1; i >= 0; i--)
        {
            // A new state is built only to look up a saved one for the same event.
            var stateToCheck = new StoryEventState(storyEventList[i]);
            StoryEventState storyEventState;
            if (saveManager.HasStoryEvent(stateToCheck, out storyEventState))
            {
                storyEventList.RemoveAt(i);
            }
        }

        return storyEventList;
    }

    public override bool CanBeTriggered(RewardState.Location location, SaveManager saveManager)
    {
        // Validate that the map node has a story reward at the current distance.  
        if (saveManager.HasStoryEventAtDistance(location.Distance, location.Index))
        {
            StoryEventState storyEventState = saveManager.GetStoryEventAtDistance(location.Distance, location.Index);
            return storyEventState != null && !storyEventState.Claimed;
        }

        return false;
    }

    /// <summary>
    /// The exact inverse of CanBeTriggered, so a location with no saved event also reports as
    /// visited.
    /// </summary>
    public override bool HasBeenVisited(RewardState.Location location, SaveManager saveManager)
    {
        return !CanBeTriggered(location, saveManager);
    }

    public override void TriggerNode(RewardState.Location location, SaveManager saveManager,
        ScreenManager screenManager, Action callback = null)
    {
        base.TriggerNode(location, saveManager, screenManager, callback);
        // Looks up by the save manager's current distance rather than by location.Distance, unlike
        // CanBeTriggered.
        StoryEventState selectedEventState = saveManager.GetStoryEventAtDistance(saveManager.GetCurrentDistance(), location.Index);
        // True for a missing state or an already claimed one. In both cases the callback still
        // runs.
        if (selectedEventState is not { Claimed: false })
        {
            callback?.Invoke();
            return;
        }

        Log.Info(LogGroups.Gameplay, "Triggering map story event " + location.Index);
        // Marking seen and saving run once the event screen is up; the callback passed in runs
        // when it closes.
        screenManager.ShowStoryEventScreen(selectedEventState.StoryEventData, saveManager.IsRegionRun, () =>
        {
            selectedEventState.MarkSeen(saveManager);
            saveManager.Save();
        });
        screenManager.OnBeforeScreenCompleted(ScreenName.StoryEvent, _ => callback?.Invoke());
    }
}
