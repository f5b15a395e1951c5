/*
 * Cost adjustment limited to equipment cards. It returns modifiedCost as the cost change, and the
 * absolute value of modifiedCost as the played-cost change only for equipment that consumes all
 * remaining energy. Every other case returns 0.
 */
using UnityEngine;

public class RoomStateEquipmentCostModifier : RoomStateCostModifierBase
{
    public override int GetModifiedCost(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager)
    {
        if (cardState.GetCardType() != CardType.Equipment)
        {
            return 0;
        }

        return modifiedCost;
    }

    public override int GetModifiedCardPlayedCost(CardState cardState, CardStatistics cardStatistics)
    {
        if (cardState.GetCardType() != CardType.Equipment)
        {
            return 0;
        }

        if (!cardState.IsConsumeRemainingEnergyCostType())
        {
            return 0;
        }

        return Mathf.Abs(modifiedCost);
    }
}
