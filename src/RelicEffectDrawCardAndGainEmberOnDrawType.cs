/// <summary>
/// When a drawn card passes the trigger filter (ParamCardFilter), pulls into hand further cards
/// that pass the draw filter (ParamCardFilterSecondary). It scans the draw pile from its last index
/// downward, then the discard pile, and stops once ParamInt2 cards have been drawn. It then grants
/// ParamInt energy and returns true, even if no card matched. If either filter is null, or the
/// drawn card fails the trigger filter, it does nothing and returns false. A local helper draws and
/// counts each matching card, and the calling loop removes that card from the pile list it got from
/// CardManager.
/// </summary>
public sealed class RelicEffectDrawCardAndGainEmberOnDrawType : RelicEffectBase, ICardDrawnRelicEffect
{
    private CardUpgradeMaskData cardTriggerFilter;
    private CardUpgradeMaskData cardDrawFilter;
    private int emberAmount = 1;
    private int numCardsToDraw = 1;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions descriptions = new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilter)] = new PropDescription("Card Trigger Type Filter"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilterSecondary)] = new PropDescription("Card Draw Type Filter"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Ember Amount"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Num Cards to Draw"),
        };
        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        cardTriggerFilter = relicEffectData.GetParamCardFilter();
        cardDrawFilter = relicEffectData.GetParamCardFilterSecondary();
        emberAmount = relicEffectData.GetParamInt();
        numCardsToDraw = relicEffectData.GetParamInt2();
    }

    public bool ApplyEffectOnCardDrawn(CardDrawnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        PlayerManager playerManager = coreGameManagers.GetPlayerManager();
        int numCardsDrawn = 0;

        if (cardTriggerFilter != null && cardDrawFilter != null && cardTriggerFilter.FilterCard(relicEffectParams.cardState, relicEffectParams.relicManager))
        {
            var drawPile = cardManager.GetDrawPile(true);
            var discardPile = cardManager.GetDiscardPile(true);

            // Draw any cards that match the specified type, up to the configured count. Start with the draw pile.
            for (int i = drawPile.Count - 1; i >= 0; i--)
            {
                CardState card = drawPile[i];
                if (TryToDrawCardWhileFilteringType(card))
                {
                    drawPile.Remove(card);
                    if (numCardsDrawn >= numCardsToDraw)
                    {
                        break;
                    }
                }
            }

            // If we haven't reached our count yet, check the discard pile as well.
            if (numCardsDrawn < numCardsToDraw)
            {
                for (int i = discardPile.Count - 1; i >= 0; i--)
                {
                    CardState card = discardPile[i];
                    if (TryToDrawCardWhileFilteringType(card))
                    {
                        discardPile.Remove(card);
                        if (numCardsDrawn >= numCardsToDraw)
                        {
                            break;
                        }
                    }
                }
            }

            playerManager.AddEnergy(emberAmount, false);

            return true;
        }
        
        return false;
        
        bool TryToDrawCardWhileFilteringType(CardState card)
        {
            if (cardDrawFilter.FilterCard(card, relicEffectParams.relicManager))
            {
                cardManager.DrawSpecificCard(card, false, HandUI.DrawSource.Deck, null, 1, 1);
                numCardsDrawn++;
                return true;
            }

            return false;
        }
    }
}
