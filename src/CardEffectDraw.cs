/*
 * Draws a number of cards: a fixed count, optionally rolled from a range and rerolled once per
 * extra fire, or, with -1, enough to refill the hand to the starting hand size.
 * CanDrawToMaxStartingHandCards works out the count from the hand, maximum and starting sizes.
 * TestEffect uses it to decide whether the effect can apply. ApplyEffect uses it only for the -1
 * case.
 */
using System;
using System.Collections;
using UnityEngine;

[SearchWindowPath("Cards")]
public sealed class CardEffectDraw : CardEffectBase, ICardEffectDrawsCards
{
    private const int DRAW_TO_MAX_STARTING_HAND = -1;

    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => false;
    public override bool IsTriggerStackable => true;

    private enum DrawMode : byte
    {
        StartingHand,
        MaxHand
    }
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions props = new PropDescriptions();
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Num Cards", "If -1, draw to max starting hand");

        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange)] = new PropDescription("Use Range For Num Cards");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt)] = new PropDescription("Min Num Cards");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt)] = new PropDescription("Max Num Cards");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier)] = new PropDescription("Range Multiplier");
        return props;
    }

    /// <summary>
    /// The hand count is taken as one fewer than the cards in hand. For example, with 5 in hand
    /// (counted as 4), max 10 and starting 6, maxHandSizeCards = 6 and startingHandCards = min(2,
    /// 6) = 2.
    /// </summary>
    private bool CanDrawToMaxStartingHandCards(ICoreGameManagers coreGameManagers, DrawMode drawMode, out int numCardsToDraw)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();

        var numCardsInHand = cardManager.GetNumCardsInHand() - 1;
        int maxHandSize = cardManager.GetMaxHandSize();
        // Don't think these differ between heroes anymore, but let's keep for future proof.
        int startingHandSize = cardManager.GetStartingHandSize();

        int maxHandSizeCards = Mathf.Max(maxHandSize - numCardsInHand, 0);

        int startingHandCards = Mathf.Min(Mathf.Max(startingHandSize - numCardsInHand, 0), maxHandSizeCards);

        numCardsToDraw = drawMode == DrawMode.StartingHand ? startingHandCards : maxHandSizeCards;

        return numCardsToDraw > 0;
    }
    
    /// <summary>
    /// Only the -1 sentinel selects StartingHand; every other count selects MaxHand.
    /// </summary>
    private CardEffectDraw.DrawMode GetDrawMode(int cards)
    {
        return cards == DRAW_TO_MAX_STARTING_HAND? CardEffectDraw.DrawMode.StartingHand : CardEffectDraw.DrawMode.MaxHand;
    }
    
    /// <summary>
    /// For an ordinary count this checks only that the hand has room below its maximum, not that
    /// the requested number fits.
    /// </summary>
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        var drawMode = GetDrawMode(cardEffectState.GetIntInRange());
        int cards;
        return CanDrawToMaxStartingHandCards(coreGameManagers, drawMode, out cards);
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        int cards = cardEffectState.GetIntInRange();

        if (cards == DRAW_TO_MAX_STARTING_HAND)
        {
            var drawMode = GetDrawMode(cards);
            // The bool result is ignored here, so a full hand yields a count of 0.
            CanDrawToMaxStartingHandCards(coreGameManagers, drawMode, out cards);
        }
        else
        {
            // Starting at 1 adds one fresh roll per extra fire. With fireCount 3 and range 1–2,
            // the total is three separate rolls summed, 3 to 6; a fireCount of 0 or 1 keeps the
            // single roll.
            for (int i = 1; i < cardEffectParams.fireCount; ++i)
            {
                cards += cardEffectState.GetIntInRange();
            }
        }
        
        coreGameManagers.GetCardManager().DrawCards(cards, cardEffectParams.playedCard);

        yield break;
    }
}
