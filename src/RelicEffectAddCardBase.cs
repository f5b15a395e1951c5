/*
 * Base class for relic effects that add cards from a card pool. Initialize reads the pool, and
 * subclasses set getAllCardsInPool in their own Initialize. The tooltip lists are built on first
 * request and then cached. The CardState list is derived from the CardData list, so both reflect
 * the pool and flag as they stood at that first call.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public abstract class RelicEffectAddCardBase : RelicEffectBase, ICardGeneratingRelicEffect
{
    protected CardPool cardPool;
    /// <summary>
    /// Never set in this class; subclasses that read it set it after base.Initialize, otherwise it
    /// stays false.
    /// </summary>
    protected bool getAllCardsInPool;

    // For tooltip generation
    List<CardData> generatedTooltipCardDataList;
    List<CardState> generatedTooltipCardStateList;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        cardPool = relicEffectData.GetParamCardPool();
    }

    /// <summary>
    /// Returns the cached list after the first call. With the all-cards flag, every pool card is
    /// listed once. Otherwise a card is listed only when the pool holds exactly one card, and a
    /// pool of zero or several cards gives an empty list.
    /// </summary>
    public List<CardData> GetGeneratedCardDataForTooltip()
    {
        if (generatedTooltipCardDataList != null)
        {
            return generatedTooltipCardDataList;
        }

        generatedTooltipCardDataList = new List<CardData>();

        if (cardPool != null)
        {
            if (getAllCardsInPool)
            {
                for (int i = 0; i < cardPool.GetNumCards(); i++)
                {
                    CardData card = cardPool.GetCardAtIndex(i);
                    
                    // Skips repeats in the pool; for example, entries A, B, A yield [A, B].
                    if (!generatedTooltipCardDataList.Contains(card))
                    {
                        generatedTooltipCardDataList.Add(card);
                    }
                }
            }
            else
            {
                if (cardPool.GetNumCards() == 1)
                {
                    generatedTooltipCardDataList.Add(cardPool.GetCardAtIndex(0));
                }
            }
        }

        return generatedTooltipCardDataList;
    }
    
    public List<CardState> GetGeneratedCardStateForTooltip(out bool showTitle)
    {
        // Set on every call, including cached returns: true unless all pool cards are shown.
        showTitle = !getAllCardsInPool;
        
        if (generatedTooltipCardStateList != null)
        {
            return generatedTooltipCardStateList;
        }

        // Generate from the Card Data list
        List<CardData> cardDataList = GetGeneratedCardDataForTooltip();

        generatedTooltipCardStateList = new List<CardState>(cardDataList.Count);
        // One CardState per CardData, in the same order, so the two cached lists line up index by
        // index.
        foreach (CardData card in cardDataList)
        {
            generatedTooltipCardStateList.Add(new CardState(card, null, true, false));
        }
        
        return generatedTooltipCardStateList;
    }
}
