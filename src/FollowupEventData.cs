/*
 * Describes a follow-up story event: the event to show, whether it may appear after a victory, and
 * the conditions that gate it. FollowupEventState copies these values when it is constructed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class FollowupEventData
{
    [SerializeField]
    StoryEventData followupEvent;

    [SerializeField]
    bool canShowAfterVictory;

    [SerializeField]
    List<FollowupConditionData> conditions;

    public FollowupEventData()
    {
    }
    public FollowupEventData(StoryEventData setFollowupEvent, bool setCanShowAfterVictory, ICollection<FollowupConditionData> setConditions)
    {
        followupEvent           = setFollowupEvent;
        canShowAfterVictory     = setCanShowAfterVictory;
        // This copies the given collection, so later changes to the caller's collection do not
        // reach it.
        conditions              = new List<FollowupConditionData>(setConditions);
    }
    public StoryEventData StoryEventData => followupEvent;
    public bool CanShowAfterVictory => canShowAfterVictory;
    public List<FollowupConditionData> Conditions => conditions;
}
