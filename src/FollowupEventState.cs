/*
 * Records one follow-up story event as saveable state, built from FollowupEventData at the current
 * run distance. The story event is stored by ID and turned back into its asset by LoadFromFile,
 * which then reloads each condition. CanShow checks the conditions against the save, and MarkSeen
 * has each condition record its completion after the base handling.
 */
using LansaLix;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class FollowupEventState : EventState, IFromFileLoadable
{
    [SerializeField]
    string storyEventDataId;

    [SerializeField]
    bool canShowAfterVictory;

    [SerializeField]
    List<FollowupConditionState> conditions;

    public bool CanShowAfterVictory => canShowAfterVictory;

    public StoryEventData StoryEventData { get; private set; }

    public FollowupEventState(FollowupEventData followupData, int currentDistance)
    {
        StoryEventData = followupData.StoryEventData;
        storyEventDataId = StoryEventData.GetID();
        canShowAfterVictory = followupData.CanShowAfterVictory;

        SetupConditions(followupData.Conditions, currentDistance);
    }

    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        // Loading stops at the first missing story event or failed condition, and any later
        // conditions stay unresolved.
        var storyEventData = allGameData.FindStoryEventData(storyEventDataId);
        if (storyEventData == null)
            return false;
        StoryEventData = storyEventData;

        foreach (var condition in conditions)
        {
            if (!condition.LoadFromFile(allGameData, saveManager))
                return false;
        }

        return true;
    }

    public bool CanShow(SaveManager saveManager)
    {
        bool canShow = true;
        if (conditions != null)
        {
            // One parameter object serves every condition, and each condition state resets
            // startDistance on it before its check.
            ConditionParams conditionParams = new ConditionParams();
            conditionParams.saveManager = saveManager;

            foreach (var condition in conditions)
            {
                // Once canShow is false, && skips the remaining checks, so those conditions are
                // never instantiated.
                canShow = canShow && condition.IsConditionMet(conditionParams);
            }
        }

        return canShow;
    }

    public override void MarkSeen(SaveManager saveManager)
    {
        base.MarkSeen(saveManager);
        if (conditions != null)
        {
            ConditionParams conditionParams = new ConditionParams();
            conditionParams.saveManager = saveManager;

            foreach (var condition in conditions)
            {
                condition.CompleteCondition(conditionParams);
            }
        }
    }

    void SetupConditions(List<FollowupConditionData> conditionData, int currentDistance)
    {
        // The list is always created, so it is empty rather than null when no data is given, and
        // every condition gets the same currentDistance.
        conditions = new List<FollowupConditionState>();
        if (conditionData != null)
        {
            foreach (FollowupConditionData data in conditionData)
            {
                conditions.Add(new FollowupConditionState(data, currentDistance));
            }
        }
    }
}

public class ConditionParams
{
    public SaveManager saveManager;
    public int startDistance;
}
