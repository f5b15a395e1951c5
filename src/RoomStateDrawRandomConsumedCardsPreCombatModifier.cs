/*
 * Before combat, returns up to the integer parameter's number of random spell cards from the
 * exhausted pile to the hand. The count is read once in Initialize. PreCombat does nothing in
 * preview mode or in a disabled room. Otherwise it gathers exhausted spells into a pooled list and
 * picks them one by one with the battle RNG, drawing each only if restoring it succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;

/// <summary>
/// PreCombat room modifier that pulls random cards that are
/// currently in the Exhausted Pile
/// </summary>
public sealed class RoomStateDrawRandomConsumedCardsPreCombatModifier : RoomStateModifierBase, IRoomStatePreCombatModifier
{
    private int numCardsToDraw;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);

        numCardsToDraw = GetParamInt();
    }

    public IEnumerator PreCombat(RoomState room, ICoreGameManagers coreGameManagers)
    {
        if (coreGameManagers.GetSaveManager().PreviewMode || !room.IsRoomEnabled())
        {
            yield break;
        }

        var cardManager = coreGameManagers.GetCardManager();

        using (GenericPools.GetList<CardState>(out List<CardState> exhaustedCards))
        {
            foreach (var card in cardManager.GetExhaustedPile())
            {
                // Only spells become candidates; exhausted cards of other types stay where they
                // are.
                if (card.GetCardType() == CardType.Spell)
                {
                    exhaustedCards.Add(card);
                }
            }

            if (exhaustedCards.Count > 0)
            {
                // A zero or negative parameter draws nothing.
                if(numCardsToDraw > 0)
                {
                    // n caps the picks at the number of candidates, e.g. a parameter of 3 with 2
                    // exhausted spells makes only 2 picks.
                    for (int i = 0, n = Math.Min(numCardsToDraw, exhaustedCards.Count); i < n; i++)
                    {
                        var selectedCard = exhaustedCards.RandomElement(RngId.Battle);
                        // Removing the pick from the candidates keeps the same card from being
                        // chosen twice.
                        exhaustedCards.Remove(selectedCard);

                        // A card that cannot be restored is not drawn, but it still counts as one
                        // of the picks.
                        if(cardManager.RestoreExhaustedOrEatenCard(selectedCard, true))
                        {
                            cardManager.DrawSpecificCard(selectedCard, false, HandUI.DrawSource.Consume);
                        }
                    }
                }
            }
        }
    }
}
