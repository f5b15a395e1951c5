/*
 * Keeps running totals of status-effect amount changes, keyed by the full identity of one status
 * application: status id, source trigger, card effect index and status effect index. Both Add
 * overloads sum into an existing entry or create one, so repeated adds for the same key accumulate
 * instead of replacing. The two getters read the totals back in different ways: one does an exact
 * key lookup that includes the status id, and the other scans for the trigger and index fields
 * regardless of status id. A key that was never added reads as 0 in both.
 */
using System.Collections.Generic;

public class CharacterStatusEffectAdjustments
{
    /// <summary>
    /// Dictionary key; default struct equality compares all four fields, so two applications
    /// differing only in StatusId are separate entries.
    /// </summary>
    public struct StatusEffectApplicationIdentifier
    {
        public string StatusId;
        public CharacterTriggerData SourceTrigger;
        public int CardEffectIndex;
        public int StatusEffectIndex;
    }

    /// <summary>
    /// Summed adjustment per application; entries are only ever added or increased by Add, never
    /// removed here.
    /// </summary>
    private Dictionary<StatusEffectApplicationIdentifier, int> adjustments = new Dictionary<StatusEffectApplicationIdentifier, int>();

    /// <summary>
    /// Linear scan that ignores StatusId; if several statuses share the same trigger and indices,
    /// the value returned is whichever matching entry the enumeration reaches first.
    /// </summary>
    public int GetAdjustmentForEffect(CharacterTriggerData sourceTriggerData, int cardEffectIndex, int statusEffectIndex)
    {
        foreach(var kvp in adjustments)
        {
            var status = kvp.Key;
            var adjustment = kvp.Value;

            if(status.SourceTrigger == sourceTriggerData &&
               status.CardEffectIndex == cardEffectIndex &&
               status.StatusEffectIndex == statusEffectIndex)
            {
                return adjustment;
            }
        }

        return 0;
    }

    /// <summary>
    /// Exact lookup, so the defaults (null trigger, indices -1) only match entries that were added
    /// with those same values; e.g. after Add("s", null, -1, -1, 2) and Add("s", null, -1, -1, 3),
    /// GetAdjustmentForStatus("s") returns 5.
    /// </summary>
    public int GetAdjustmentForStatus(string statusId, CharacterTriggerData sourceTriggerData = null, int cardEffectIndex = -1, int statusEffectIndex = -1)
    {
        var statusEffectApplicationId = new StatusEffectApplicationIdentifier
        {
            StatusId = statusId,
            SourceTrigger = sourceTriggerData,
            CardEffectIndex = cardEffectIndex,
            StatusEffectIndex = statusEffectIndex
        };

        if(adjustments.TryGetValue(statusEffectApplicationId, out int value))
        {
            return value;
        }

        return 0;
    }

    public void Add(string statusId, CharacterTriggerData sourceTriggerData, int cardEffectIndex, int statusEffectIndex, int amount)
    {
        var statusEffectApplicationId = new StatusEffectApplicationIdentifier
        {
            StatusId = statusId,
            SourceTrigger = sourceTriggerData,
            CardEffectIndex = cardEffectIndex,
            StatusEffectIndex = statusEffectIndex
        };

        // Accumulates rather than overwrites, so calling Add twice with amounts 2 and -1 leaves a
        // total of 1.
        if (adjustments.ContainsKey(statusEffectApplicationId))
        {
            adjustments[statusEffectApplicationId] += amount;
        }
        else
        {
            adjustments.Add(statusEffectApplicationId, amount);
        }
    }

    /// <summary>
    /// Merges another set key by key with the same sum-or-insert rule; the other instance is only
    /// read, and null is ignored.
    /// </summary>
    public void Add(CharacterStatusEffectAdjustments other)
    {
        if (other != null)
        {
            foreach(var kvp in other.adjustments)
            {
                if (adjustments.ContainsKey(kvp.Key))
                {
                    adjustments[kvp.Key] += kvp.Value;
                }
                else
                {
                    adjustments.Add(kvp.Key, kvp.Value);
                }
            }
        }
    }

}
