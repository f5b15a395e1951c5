/*
 * Cost adjustment limited to damage cards. The ordinary cost change is modifiedCost, and the
 * played-cost change is its absolute value only for damage cards that consume all remaining
 * energy. Every other case returns 0.
 */
using UnityEngine;

public class RoomStateDamageCostModifier : RoomStateCostModifierBase
{
    public override int GetModifiedCost(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager)
    {
        if (cardState.GetIsDamageCard())
        {
            return modifiedCost;
        }
        else
        {
            return 0;
        }
    }

    public override int GetModifiedCardPlayedCost(CardState cardState, CardStatistics cardStatistics)
    {
        if (cardState.IsConsumeRemainingEnergyCostType() && cardState.GetIsDamageCard())
        {
            // Abs keeps this value non-negative, e.g. a modifiedCost of -2 yields 2.
            return Mathf.Abs(modifiedCost);
        }
        else
        {
            return 0;
        }
    }
}
