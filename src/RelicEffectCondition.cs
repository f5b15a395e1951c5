/*
 * Serializable condition that decides whether a relic effect may fire. It measures either a card
 * statistic or its own trigger count within a duration. Callers check IsTrue, call
 * RecordEffectTrigger when the effect fires, and call HandleDurationEnd when a duration ends so
 * the matching state resets. Runtime fields store whether the condition has fired, the stat value
 * at the last trigger and the number of triggers in this duration. Copy carries over both the
 * Inspector settings and this runtime state.
 */
using System;
using LansaLix;
using UnityEngine;
using UnityEngine.Serialization;

// The primary use case for this is to define when a relic can trigger an effect.
// The relic's effect script, validates that this condition exists and is true,
// before executing the relic effects associated with it.
[Serializable]
public sealed class RelicEffectCondition
{
    /// <summary>
    /// Flags let comparators combine. The default Equal | GreaterThan means "at least paramInt".
    /// </summary>
    [Flags]
    public enum Comparator : byte
    {
        LessThan = 1 << 0,
        Equal = 1 << 1,
        GreaterThan = 1 << 2,
    }
    
    // -- Placeholders --
    [SerializeField] private CardStatistics.TrackedValueType paramTrackedValue;
    [SerializeField] private CardStatistics.CardTypeTarget paramCardType;
    [SerializeField, Tooltip("Determines if we should use the total trigger count as the tracked value instead of using a value from CardStatistics. Use this to limit triggers to X per turn or per battle.")] private bool paramTrackTriggerCount;
    [SerializeField] private CardStatistics.EntryDuration paramEntryDuration;
    [SerializeField, EnumFlag] private Comparator paramComparator = Comparator.Equal | Comparator.GreaterThan;
    [SerializeField] private int paramInt;
    [SerializeField, FormerlySerializedAs("paramSubtypeKey")] private string paramSubtype;
    [SerializeField, Tooltip("Allow multiple triggers per duration that is defined as Entry Duration. This can be used to limit a relic from trigger more than X times per turn or per battle")] private bool allowMultipleTriggersPerDuration = true;
    
    /// <summary>
    /// These fields have no SerializeField, so Unity does not save them. Reset and
    /// HandleDurationEnd clear them, and Copy keeps them.
    /// </summary>
    private bool triggered;
    private int valueAtLastTrigger;
    private int durationTriggerCount;

    /// <summary>
    /// Looked up by the subtype string every time it is read.
    /// </summary>
    private SubtypeData paramSubtypeData => SubtypeManager.GetSubtypeData(paramSubtype);

    public RelicEffectCondition Copy() => new RelicEffectCondition()
    {
        // Inspector data
        paramTrackedValue = paramTrackedValue,
        paramCardType = paramCardType,
        paramTrackTriggerCount = paramTrackTriggerCount,
        paramEntryDuration = paramEntryDuration,
        paramComparator = paramComparator,
        paramInt = paramInt,
        allowMultipleTriggersPerDuration = allowMultipleTriggersPerDuration,
        paramSubtype = paramSubtype,
        // Runtime data
        triggered = triggered,
        valueAtLastTrigger = valueAtLastTrigger,
        durationTriggerCount = durationTriggerCount
    };
    
    public void Reset()
    {
        triggered = false;
        valueAtLastTrigger = 0;
        durationTriggerCount = 0;
    }

    private int GetScalingStatValue(CardStatistics cardStatistics)
    {
        // In trigger-count mode the card statistic settings are ignored, and the count for the
        // current duration is used instead.
        if (paramTrackTriggerCount)
        {
            return durationTriggerCount;
        }
        
        CardStatistics.StatValueData statValueData = new CardStatistics.StatValueData();
        statValueData.cardState = null;
        statValueData.trackedValue = paramTrackedValue;
        statValueData.entryDuration = paramEntryDuration;
        statValueData.cardTypeTarget = paramCardType;
        statValueData.paramSubtype = paramSubtypeData;
        return cardStatistics.GetStatValue(statValueData);
    }

    public bool IsTrue(CardStatistics cardStats)
    {
        // When multiple triggers are not allowed, the condition fires once and then stays false
        // until Reset or a matching HandleDurationEnd clears triggered.
        if (!allowMultipleTriggersPerDuration && triggered)
        {
            return false;
        }
        
        int timesAddedToStat = GetScalingStatValue(cardStats);
        if (!paramTrackTriggerCount)
        {
            // Stat mode measures growth since the last trigger. For example, stat 7, last trigger
            // at 4 and paramInt 3 gives 3; with the default comparator 3 ≥ 3 is true.
            timesAddedToStat -= valueAtLastTrigger;
        }

        // For example, with paramInt 2 the condition is true while the count is 0 or 1, so the
        // effect fires at most twice per duration.
        if (paramTrackTriggerCount)
        {
            // Cannot use 'Compare' in this case because we don't want a value equal to the param to return true.
            return timesAddedToStat < paramInt;
        }
        
        return Compare(timesAddedToStat, paramInt);
    }

    public void RecordEffectTrigger(CardStatistics cardStats)
    {
        triggered = true;
        // Stores the current absolute value, so the next IsTrue measures from this point. In
        // trigger-count mode this is the count before the increment below.
        valueAtLastTrigger = GetScalingStatValue(cardStats);
        durationTriggerCount++;
    }

    public void HandleDurationEnd(CardStatistics.EntryDuration duration)
    {
        // Only an ending duration that matches paramEntryDuration resets state; all other
        // durations are ignored.
        if (duration == paramEntryDuration)
        {
            triggered = false;
            valueAtLastTrigger = 0;
            durationTriggerCount = 0;
        }
    }

    public string GetCountDisplayString(CardStatistics cardStats)
    {
        // A threshold of 0 or below shows no counter, which also prevents a modulo by zero below.
        if (paramInt <= 0)
        {
            return string.Empty;
        }
        
        int dataNum = GetScalingStatValue(cardStats);
        if (allowMultipleTriggersPerDuration)
        {
            // Repeating conditions show progress toward the next trigger; for example, stat 7 with
            // paramInt 3 shows 1/3. Otherwise the value is capped, so 7 shows 3/3. This uses the
            // absolute value, not the change since the last trigger that IsTrue uses.
            dataNum = dataNum % paramInt;
        }
        else
        {
            dataNum = Mathf.Min(dataNum, paramInt);
        }
        return string.Format("TextFormat_Divide".Localize(), dataNum, paramInt);
    }

    public override string ToString()
    {
        return $"RelicEffectCondition[cardType:{paramCardType}, stat:{paramTrackedValue}, duration:{paramEntryDuration}]";
    }

    private bool Compare(int statValue, int paramValue)
    {
        // Each set flag adds its own test with OR, so with no flags set the result is always
        // false.
        bool result = false;
        if (paramComparator.HasFlag(Comparator.Equal))
        {
            result |= statValue == paramValue;
        }
        if (paramComparator.HasFlag(Comparator.GreaterThan)) 
        {
            result |= statValue > paramValue;
        }
        if (paramComparator.HasFlag(Comparator.LessThan))
        {
            result |= statValue < paramValue;
        }
        return result;
    }
}
