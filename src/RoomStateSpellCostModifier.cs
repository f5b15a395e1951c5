/*
 * Applies the inherited cost change only to spell cards and returns zero for every other card
 * type.
 */
using Spine.Unity;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Serialization;

public class RoomStateSpellCostModifier : RoomStateCostModifierBase
{
    public override int GetModifiedCost(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager)
    {
        if (cardState.GetCardType() != CardType.Spell)
        {
            return 0;
        }
        
        return modifiedCost;
    }

    public override int GetModifiedCardPlayedCost(CardState cardState, CardStatistics cardStatistics)
    {
        if (cardState.GetCardType() != CardType.Spell || !cardState.IsConsumeRemainingEnergyCostType())
        {
            return 0;
        }
        
        // The sign is dropped here, so a modifiedCost of -2 gives 2 for a spell whose cost type
        // consumes remaining energy.
        return Mathf.Abs(modifiedCost);
    }
}
