/*
 * Applies the inherited cost change only to monster cards whose spawned character passes the
 * configured subtype check. Every other card gets 0, and the card-played cost is always 0.
 */
using UnityEngine;
using UnityEngine.Assertions;

public class RoomStateUnitCostModifier : RoomStateCostModifierBase
{
    private SubtypeData subtypeData = SubtypeData.None;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);

        // The subtype stays None until Initialize reads it from the room data.
        subtypeData = roomModifierData.GetParamSubtype();
    }

    public override int GetModifiedCost(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager)
    {
        if (cardState.GetCardType() == CardType.Monster && MonsterManager.DoesCharacterPassSubtypeCheck(cardState.GetSpawnCharacterData(), subtypeData, relicManager))
        {
            return modifiedCost;
        }
        return 0;
    }

    public override int GetModifiedCardPlayedCost(CardState cardState, CardStatistics cardStatistics)
    {
        return 0;
    }
}
