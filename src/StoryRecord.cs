/*
 * Counts how often each story has been shown, both within the current run and across all runs, in
 * a serializable list of entries keyed by StoryId. ShowEvent creates an entry the first time a
 * story is seen and increments both counters. ResetRun zeroes only the per-run counts.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

[System.Serializable]
public class StoryRecord
{
    [SerializeField] private List<EventRecordData> _storySeenCount = new List<EventRecordData>();

    public void ShowEvent(StoryEventData storyData)
    {
        // Keyed by StoryId, not by the asset's data ID, so event assets that share a story ID
        // share one count.
        EventRecordData storyRecord = _storySeenCount.Find(s => s.StoryID == storyData.StoryId);
        if (storyRecord == null)
        {
            storyRecord = new EventRecordData(storyData);
            _storySeenCount.Add(storyRecord);
        }
        
        storyRecord.StoryShown();
    }

    public int GetTotalTimesSeen(StoryEventData eventData)
    {
        EventRecordData data = _storySeenCount.Find(s => s.StoryID == eventData.StoryId);
        // A story that has never been shown has no entry and reads as 0.
        if (data == null)
        {
            return 0;
        }
        
        return data.TotalTimesSeen;
    }

    public void ResetRun()
    {
        foreach(EventRecordData storyData in _storySeenCount)
        {
            storyData.ResetRun();
        }
    }
}

[System.Serializable]
public class EventRecordData
{
    [SerializeField] private string _id;
    [SerializeField] private int _timesSeenPerRun;
    [SerializeField] private int _timesSeenTotal;

    public string StoryID => _id;
    public int TimesSeenPerRun => _timesSeenPerRun;
    public int TotalTimesSeen => _timesSeenTotal;
    
    public EventRecordData(StoryEventData storyData)
    {
        _id = storyData.StoryId;
        _timesSeenPerRun = 0;
        _timesSeenTotal = 0;
    }

    public void StoryShown()
    {
        _timesSeenPerRun++;
        _timesSeenTotal++;
    }

    public void ResetRun()
    {
        _timesSeenPerRun = 0;
    }
}
