/*
 * Tracks active balance-editing effects, each registered once, and indexes them by the Condition
 * they alter. GetRule applies every effect for a condition to a start value in registration order,
 * then clamps the result to a range. The float and int overloads differ only in that the int one
 * rounds each effect value first.
 */
using System.Collections.Generic;
using UnityEngine;
using LansaLix.Logging;

public sealed class MutableRules {

    #region Rule Accessor
    private readonly Dictionary<Condition, List<IBalanceEditingRelicEffect>> ruleMap = new Dictionary<Condition, List<IBalanceEditingRelicEffect>>();
    /// <summary>
    /// Flat registry used for the duplicate check. ruleMap holds the same effects grouped by
    /// condition, so both must be updated together.
    /// </summary>
    private List<IBalanceEditingRelicEffect> mutators = new List<IBalanceEditingRelicEffect>();

    public enum Condition {
        AdditionalCharactersPerFloor,
        GoldRewardMultiplier,
        /// <summary>
        /// The explicit value 3 skips 2, and the later members continue from it, so
        /// ChangeStartingHandSize is 4 and NumCardsToApplyRandomDraftEnhancerTo is 7.
        /// </summary>
        AdditionalCardsWhenAddedToDeck = 3,
        ChangeStartingHandSize,
        TreasureUnitMultiplier,
        CorruptionAddedOnTraitCorrupt,
        NumCardsToApplyRandomDraftEnhancerTo,
    }

    public enum Type {
        Additive,
        Immediate,
        Multiplicative
    }

    public void AddMutation(IBalanceEditingRelicEffect mutation) {
        // Adding the same instance twice is ignored, which stops it from counting twice in
        // GetRule.
        if (mutators.Contains(mutation)) {
            return;
        }

        Log.Debug(LogGroups.Gameplay, "Adding mutation: " + mutation.Condition.ToString());
        
        mutators.Add(mutation);
        if (ruleMap.TryGetValue(mutation.Condition, out var value)) {
            value.Add(mutation);
        } else {
            ruleMap[mutation.Condition] = new List<IBalanceEditingRelicEffect>() { mutation };
        }
        
    }
    
    public void RemoveMutation(IBalanceEditingRelicEffect mutation) {
        if (!mutators.Contains(mutation)) {
            return;
        }
        
        Log.Debug(LogGroups.Gameplay, "Removing mutation: " + mutation.Condition.ToString());

        // An emptied list stays in the map, and GetRule treats it as having no rules.
        if (ruleMap.TryGetValue(mutation.Condition, out var value)) {
            value.Remove(mutation);
        }
        mutators.Remove(mutation);
    }
    #endregion

    #region rule getter
    /// <summary>
    /// Order matters. For example, start 10 with Additive 5 then Multiplicative 2 gives 30, while
    /// Multiplicative 2 then Additive 5 gives 25. An Immediate effect discards everything applied
    /// before it. The default min of 0 clamps negative results to 0.
    /// </summary>
    public float GetRule(Condition key, float start = 0, float min = 0, float max = float.MaxValue) {
        float value = start;
        if (ruleMap.TryGetValue(key, out var rules) && rules.Count > 0) {
            foreach (var r in rules) {
                switch (r.Type) {
                    case Type.Additive:
                        value += r.Value;
                        break;
                    case Type.Immediate:
                        value = r.Value;
                        break;
                    case Type.Multiplicative:
                        value *= r.Value;
                        break;
                }
            }
        }

        return Mathf.Clamp(value, min, max);
    }
    
    public int GetRule(Condition key, int start = 0, int min = 0, int max = int.MaxValue) {
        int value = start;
        if (ruleMap.TryGetValue(key, out var rules) && rules.Count > 0) {
            foreach (var r in rules) {
                switch (r.Type) {
                    case Type.Additive:
                        value += Mathf.RoundToInt(r.Value);
                        break;
                    case Type.Immediate:
                        value = Mathf.RoundToInt(r.Value);
                        break;
                    case Type.Multiplicative:
                        // Rounding happens per effect, so a Multiplicative 0.4 rounds to 0 and
                        // zeroes the value, where the float overload would scale it by 0.4.
                        value *= Mathf.RoundToInt(r.Value);
                        break;
                }
            }
        }

        return Mathf.Clamp(value, min, max);
    }
    #endregion
}
