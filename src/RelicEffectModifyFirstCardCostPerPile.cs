/*
 * Lowers the cost of cards in hand by one point for every configured number of cards in a chosen
 * pile, until the first matching card is played that turn. A waiting flag ties the hooks together.
 * Start of turn sets it and tags the hand, and cards added to hand while it is set are tagged too.
 * Playing a matching card clears it and strips the tag from every card in hand, and end of turn
 * sets it again. A single upgrade state instance, with a fixed data id, is the tag used for
 * adding, checking and removing.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectModifyFirstCardCostPerPile : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, IOnCardAddedToHandRelicEffect, ICardPlayedRelicEffect, ITurnPhaseEndOfTurnRelicEffect
{
    /// <summary>
    /// CardType.Invalid means no type filter, so any card type passes IsCardOfInterest.
    /// </summary>
    CardType cardType = CardType.Invalid;

    CardPile pileType;
    int statCountPerCostMod;

    CardUpgradeState costModUpgradeState = new CardUpgradeState();

    /// <summary>
    /// True while the discount is still offered this turn; false from the first matching card
    /// played until end of turn or the next start of turn.
    /// </summary>
    bool isWaitingToPlayUpgrade = true;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();

        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMinInt)] = new PropDescription("Target Card Pile", "Pile to Count cards from", typeof(CardPile));
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMaxInt)] = new PropDescription("Pile Count Threshold", "Ex: 10 = cost mod for every 10 cards");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription("Card Type", "");

        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        pileType = (CardPile)relicEffectData.GetParamMinInt();
        statCountPerCostMod = relicEffectData.GetParamMaxInt();
        cardType = relicEffectData.GetParamCardType();

        //Setup cost mod to be removed as soon as a card is played.
        costModUpgradeState.Setup();
        costModUpgradeState.SetIsUnique(true);
        costModUpgradeState.SetExcludeFromClones(true);
        costModUpgradeState.SetCardUpgradeDataId("RelicEffectModifyFirstCardCostPerPile");
        costModUpgradeState.SetRemoveOnDiscard(true);

        isWaitingToPlayUpgrade = true;
    }

    public override bool CreateAdditionalDynamicTooltips(List<TooltipContent> content, StatusEffectManager statusEffectManager, SaveManager saveManager)
    {
        // Adds a tooltip describing the selected pile, so the count the discount is based on can
        // be looked up.
        content.Add(new TooltipContent(CardPileHelper.GetLocalizedTooltipTitle(), CardPileHelper.GetLocalizedTooltipText(pileType), TooltipDesigner.TooltipDesignType.Persistent));
        return true;
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        isWaitingToPlayUpgrade = true;

        var cardManager = coreGameManagers.GetCardManager();
        foreach (CardState cardState in cardManager.GetHand(false))
        {
            if (IsCardOfInterest(cardState))
            {
                ApplyCardCostModifier(cardState, coreGameManagers);
            }
        }

        yield break;
    }

    public bool OnCardAdded(CardAddedToHandRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Once a matching card has been played this turn, newly added cards keep their full cost.
        if (!isWaitingToPlayUpgrade) { return false; }

        CardState cardState = relicEffectParams.cardState;

        if (!IsCardOfInterest(cardState)) { return false; }


        return ApplyCardCostModifier(cardState, coreGameManagers);
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (!isWaitingToPlayUpgrade) { return false; }

        CardState cardState = relicEffectParams.cardState;

        if (!IsCardOfInterest(cardState)) { return false; }

        return true;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Clearing the flag first means OnCardAdded stops tagging cards for the rest of the turn.
        isWaitingToPlayUpgrade = false;

        //Remove all cost modifiers now that a card has been played
        var cardManager = coreGameManagers.GetCardManager();
        // RemoveCardCostModifier leaves cards without the tag unchanged, so the whole hand can be
        // walked.
        foreach (CardState cardState in cardManager.GetHand(false))
        {
            RemoveCardCostModifier(cardState);
        }

        yield break;
    }

    public bool TestEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Re-arms the discount so it is ready before the next start-of-turn pass.
        isWaitingToPlayUpgrade = true;
        yield break;
    }


    private bool IsCardOfInterest(CardState cardState)
    {
        if (cardState == null)
        {
            return false;
        }

        if (cardType != CardType.Invalid && cardState.GetCardType() != cardType)
        {
            return false;
        }

        // Spell cards that are abilities are always excluded, even when the card type filter
        // matches.
        if (cardState.GetCardType() == CardType.Spell && cardState.IsAnyAbility())
        {
            return false;
        }

        return true;
    }

    private bool ApplyCardCostModifier(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        // A card already carrying the tag is left alone and false is returned, so repeated calls
        // from start of turn and OnCardAdded do not stack the reduction.
        if (!(cardState.GetTemporaryCardStateModifiers().HasUpgrade(costModUpgradeState)))
        {
            CardManager cardManager = coreGameManagers.GetCardManager();
            SaveManager saveManager = coreGameManagers.GetSaveManager();

            int visibleCardCount = CardPileHelper.GetVisibleCardCount(pileType, cardManager, saveManager);

            // Integer division: 23 visible cards with a threshold of 10 gives a reduction of 2,
            // and a threshold of 0 or less gives 0.
            int costMod = statCountPerCostMod > 0 ? visibleCardCount / statCountPerCostMod : 0;

            costModUpgradeState.SetCostReduction(costMod);
            // The same reduction is set for X costs as well as fixed costs.
            costModUpgradeState.SetXCostReduction(costMod);

            cardState.GetTemporaryCardStateModifiers().AddUpgrade(costModUpgradeState);
            // Body text is refreshed so the shown cost matches the new modifier.
            cardState.UpdateCardBodyText();

            return true;
        }

        return false;
    }

    private void RemoveCardCostModifier(CardState cardState)
    {
        if (cardState.GetTemporaryCardStateModifiers().HasUpgrade(costModUpgradeState))
        {
            cardState.GetTemporaryCardStateModifiers().RemoveUpgrade(costModUpgradeState);
            cardState.UpdateCardBodyText();
        }
    }
}
