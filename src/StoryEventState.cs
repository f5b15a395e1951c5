/*
 * Saves one story event's placement on the map: the event's data ID plus the distance, branch and
 * index it occupies, with the seen state kept by the EventState base. After loading, LoadFromFile
 * relinks the live StoryEventData by that ID. Equality and hashing use only the ID.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
///     Save data for a single story event, saving whether it's been claimed or not.
/// </summary>
[System.Serializable]
public sealed class StoryEventState : EventState, IFromFileLoadable, IDataID
{
	/// <summary>
	/// Marks distance and index as unset. A new state starts with both at this value, so IsActive
	/// stays false until SetActiveIndex is called.
	/// </summary>
	public const int INACTIVE = -1;

    [SerializeField] private string storyEventDataId;
    [SerializeField] private int activeDistance;
    [SerializeField] private int activeBranch;
    [SerializeField] private int activeIndex;

    public string GetID() => storyEventDataId;

    public int GetBranch() => activeBranch;

    public StoryEventData StoryEventData { get; private set; }

    public bool IsActive(int distance)
    {
        return distance == activeDistance && activeIndex != INACTIVE;
    }

    public StoryEventState(StoryEventData storyEventData)
    {
        StoryEventData = storyEventData;
        storyEventDataId = StoryEventData.GetID();
        MarkUnseen();
        activeDistance = INACTIVE;
        activeIndex = INACTIVE;
    }
    
	public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
	{
		StoryEventData storyEventData = allGameData.FindStoryEventData(storyEventDataId);
        if (storyEventData == null)
        {
            return false;
        }

        StoryEventData = storyEventData;
        return true;
	}

    public void SetActiveIndex(int distance, int branch, int index)
    {
        activeDistance = distance;
        activeBranch = branch;
        activeIndex = index;
    }

    public override bool Equals(object obj)
    {
        var stateToCompare = obj as StoryEventState;
        // Two states for the same event data compare equal whatever their distance, index or seen
        // state.
        return stateToCompare != null && GetID() == stateToCompare.GetID();
    }
    
    public override int GetHashCode()
    {
        return storyEventDataId != null ? storyEventDataId.GetHashCode() : 0;
    }
}
