using UnityEngine;

/// <summary>
/// Changes the cost of room-attachment cards only; every other card type gets 0.
/// </summary>
public class RoomStateRoomCostModifier : RoomStateCostModifierBase
{
    public override int GetModifiedCost(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager)
    {
        if (cardState.GetCardType() != CardType.TrainRoomAttachment)
        {
            return 0;
        }

        return modifiedCost;
    }

    public override int GetModifiedCardPlayedCost(CardState cardState, CardStatistics cardStatistics)
    {
        if (cardState.GetCardType() != CardType.TrainRoomAttachment ||
            !cardState.IsConsumeRemainingEnergyCostType())
        {
            return 0;
        }

        // Return the absolute value because we need the player to have that many (or more) energy to play this card.
        return Mathf.Abs(modifiedCost);
    }
}
