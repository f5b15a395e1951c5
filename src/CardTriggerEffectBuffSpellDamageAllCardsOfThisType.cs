/*
 * Trigger effect that adds the parameter's damage to every card returned by the card manager whose
 * data ID matches the played card's, so all copies of that card grow together. Preview mode does
 * nothing.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public sealed class CardTriggerEffectBuffSpellDamageAllCardsOfThisType : ICardTriggerEffect
{
	public IEnumerator ApplyTriggerEffect(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
	{
        int additionalAmount = triggerEffectState.GetParamInt();
        Log.Assert(additionalAmount > 0, LogGroups.Gameplay, "Param int should be greater than 0");
        string cardDataID = triggerParams.playedCard.GetCardDataID();
        CardManager cardManager = coreGameManagers.GetCardManager();
        using (GenericPools.GetList(out List<CardState> allCards))
        {
            // Cards are matched on data ID alone, so each matching card the manager returns is
            // buffed once.
            foreach (CardState card in cardManager.GetAllCards(allCards))
            {
                if (card.GetCardDataID() == cardDataID)
                {
                    ApplyToCard(card, additionalAmount, cardManager);
                }
            }
        }
        
        yield break;
	}
    
    /// <summary>
    /// Same per-card steps as the single-card damage buff: raise the modifier, rebuild the body
    /// text, then refresh the card in hand.
    /// </summary>
    private static void ApplyToCard(CardState cardState, int additionalAmount, CardManager cardManager)
    {
        cardState.GetCardStateModifiers().IncrementAdditionalDamage(additionalAmount);
        cardState.UpdateCardBodyText();
        cardManager.RefreshCardInHand(cardState);
    }
    
    public IEnumerator ApplyTriggerEffectPreviewMode(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }
}
