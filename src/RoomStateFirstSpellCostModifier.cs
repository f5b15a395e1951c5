/*
 * Cost adjustment for the first spell of a turn. It returns modifiedCost for a spell when no
 * spells have been played this turn yet, and 0 otherwise.
 */
using UnityEngine;

public class RoomStateFirstSpellCostModifier : RoomStateCostModifierBase
{
    public override int GetModifiedCost(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager)
    {
        // The count covers spells already played, so 0 means the card being priced would be the
        // first spell this turn.
        int numSpellsPlayedThisTurn = cardStatistics.GetNumCardsPlayedThisTurnOfType(CardType.Spell);

        if (cardState.GetCardType() == CardType.Spell && numSpellsPlayedThisTurn == 0)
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
        // The played-cost change applies only to cards that consume all remaining energy. For them
        // it uses Abs, so a modifiedCost of -1 gives 1.
        if (cardState.IsConsumeRemainingEnergyCostType())
        {
            int numSpellsPlayedThisTurn = cardStatistics.GetNumCardsPlayedThisTurnOfType(CardType.Spell);

            if (cardState.GetCardType() == CardType.Spell && numSpellsPlayedThisTurn == 0)
            {
                return Mathf.Abs(modifiedCost);
            }
        }

        return 0;
    }
}
