/*
 * Before the opening hand is drawn, moves up to ParamInt random cards matching filter 1, then up
 * to ParamInt2 cards matching filter 2, from the draw pile into hand. Each moved card can
 * optionally receive a card upgrade, and the opening draw count can optionally grow by the number
 * of cards pulled. Initialize copies the parameters into protected fields and prepares one shared
 * CardUpgradeState. AddCardsToHand does the filtering, random picking and drawing, and returns how
 * many cards it drew, which the cascade subclass uses to pass leftover count on to filter 2. The
 * test passes only when the first count is positive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine.Serialization;

public class RelicEffectDrawOnPreOpeningDraw : RelicEffectBase, IPreOpeningDrawRelicEffect
{
    // parameters
    protected int countToDrawType1 = -1;
    /// <summary>
    /// Starts at -1 until Initialize runs; a count of zero or less makes AddCardsToHand draw
    /// nothing, because Math.Min then yields a value that is not above zero.
    /// </summary>
    protected int countToDrawType2 = -1;
    protected bool expandOpeningDrawCount = false;
    protected CardUpgradeMaskData cardFilter1 = null;
    protected CardUpgradeMaskData cardFilter2 = null;
    /// <summary>
    /// A single upgrade state is shared by every card this effect upgrades; it is set up once in
    /// Initialize, and only when an upgrade is configured.
    /// </summary>
    protected readonly CardUpgradeState cardUpgradeState = new();
    protected CardUpgradeData cardUpgradeData;
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions descriptions = new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Num Card Type 1 To Draw"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Num Card Type 2 To Draw"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilter)] = new PropDescription("Card Type 1 Filter", "If no filter is specified, any card can be drawn"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilterSecondary)] = new PropDescription("Card Type 2 Filter", "If no filter is specified, any card can be drawn"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Expand Opening Draw Count", "If TRUE, opening hand card count expands to 'normal count' + 'bonus count'"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Card Upgrade", "Optional upgrade to apply to drawn cards"),
        };
        return descriptions;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        countToDrawType1 = relicEffectData.GetParamInt();
        countToDrawType2 = relicEffectData.GetParamInt2();
        expandOpeningDrawCount = relicEffectData.GetParamBool();
        cardFilter1 = relicEffectData.GetParamCardFilter();
        cardFilter2 = relicEffectData.GetParamCardFilterSecondary();
        cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
        // Without an upgrade, cardUpgradeState is never set up, and AddCardsToHand checks
        // cardUpgradeData before using it.
        if (cardUpgradeData != null)
        {
            cardUpgradeState.Setup(cardUpgradeData, false, false);
        }
    }
    
    public bool TestEffectOnPreOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Only the first count gates the effect: with ParamInt 0 and ParamInt2 3, nothing runs,
        // even if cards match filter 2.
        return countToDrawType1 > 0;
    }

    public virtual IEnumerator ApplyEffectOnPreOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        // Order matters here: filter 2's candidate list is built only after filter 1's cards have
        // been drawn.
        AddCardsToHand(cardFilter1, countToDrawType1, relicEffectParams, coreGameManagers, cardManager);
        AddCardsToHand(cardFilter2, countToDrawType2, relicEffectParams, coreGameManagers, cardManager);
        yield break;
    }

    /// <summary>
    /// Returns min(numCardsToDraw, matching cards); for example, 3 requested with 2 matches draws
    /// both and returns 2. The pooled list is disposed when the method exits.
    /// </summary>
    protected int AddCardsToHand(CardUpgradeMaskData cardFilter, int numCardsToDraw, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers, CardManager cardManager)
    {
        using UsingGenericPoolObject<List<CardState>> _ = GenericPools.GetList<CardState>(out List<CardState> validDrawCards);
        
        // assemble list of valid cards
        foreach (CardState cardState in coreGameManagers.GetCardManager().GetDrawPile())
        {
            // A null filter accepts every card in the draw pile.
            if (cardFilter == null || cardFilter.FilterCard(cardState, relicEffectParams.relicManager))
            {
                validDrawCards.Add(cardState);
            }
        }
        
        bool drewCard = false;
        // if there are any valid cards in the draw pile, randomly pick the configured number of cards to draw
        int numValidCardsToDraw = Math.Min(numCardsToDraw, validDrawCards.Count);
        // A count of zero or less skips the drawing, the draw-count change and the notification.
        if (numValidCardsToDraw > 0)
        {
            // Grows the draw count modifier by the number of cards actually pulled, not the number
            // requested, matching the inspector note that the opening hand becomes the normal
            // count plus the bonus.
            if (expandOpeningDrawCount)
            {
                cardManager.AdjustDrawCountModifier(numValidCardsToDraw);
            }
            for (int i = 0; i < numValidCardsToDraw; i++)
            {
                // Picks an index from the remaining candidates on the CardDraw stream; the
                // RemoveAt below stops the same card from being picked twice.
                int cardIndex = RandomManager.Range(0, validDrawCards.Count, RngId.CardDraw);
                CardState cardState = validDrawCards[cardIndex];

                if (cardUpgradeData != null)
                {
                    // The upgrade is added as a temporary modifier and the body text is refreshed
                    // before the card is drawn.
                    cardState.GetTemporaryCardStateModifiers().AddUpgrade(cardUpgradeState);
                    cardState.UpdateCardBodyText();
                }
                
                cardManager.DrawSpecificCard(cardState, false, HandUI.DrawSource.Deck);
                drewCard = true;
                validDrawCards.RemoveAt(cardIndex);
            }
        }
        // flash the relic icon if any cards were added to the hand (even if only 1 card matched the filter)
        if (drewCard)
        {
            // Fires once per call rather than once per card, so when both filters draw cards the
            // relic is notified twice.
            NotifyRelicTriggeredScreenCenter(coreGameManagers.GetRelicManager(), 0f);
        }

        return numValidCardsToDraw;
    }
}
