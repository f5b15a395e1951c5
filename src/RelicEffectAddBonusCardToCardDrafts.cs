/*
 * Relic effect that attaches bonus cards to draft choices. For each draft card it modifies, it
 * picks a random card from its pool with the rewards RNG, builds a card state for it and records
 * the pairing. When a draft card is chosen, every bonus recorded for that card is queued to load
 * and then added to the deck pile. Whether only one random card gets a bonus is exposed through
 * ApplyToSingleRandomCard for the caller to act on.
 */
using System.Collections.Generic;
using LansaLix.Loading;

public sealed class RelicEffectAddBonusCardToCardDrafts : RelicEffectBase, IAddBonusCardToCardDrafts
{
    private CardPool cardPool;
    
    /// <summary>
    /// Links a draft card state to the bonus card data and the bonus state built for it.
    /// </summary>
    public class RelicBonusDraftCardData
    {
        public CardData bonusCardData;
        public CardState bonusCardState;
        public CardState attachedCardState;
    }

    /// <summary>
    /// Appended to in ApplyRelicDraftModification and matched by the attached card reference.
    /// </summary>
    private readonly List<RelicBonusDraftCardData> bonusDraftCards = new List<RelicBonusDraftCardData>();

    private bool applyToSingleRandomCard;
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
             { RelicEffectFieldNames.ParamCardPool.GetFieldName(), new PropDescription("Card Pool")},
             { RelicEffectFieldNames.ParamBool.GetFieldName(), new PropDescription("Apply to Single Random Card")},
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        cardPool = relicEffectData.GetParamCardPool();
        applyToSingleRandomCard = relicEffectData.GetParamBool();
    }

    public bool ApplyToSingleRandomCard => applyToSingleRandomCard;

    public void OnDraftCardChosen(CardDrawnRelicEffectParams cardDrawnRelicEffectParams, CardManager cardManager)
    {
        if (cardManager == null)
        {
            return; // This can happen when going through the map with the dev menu
        }

        foreach (var bonusDraftCard in bonusDraftCards)
        {
            // Entries with no card data are skipped; several entries for the same chosen card each
            // add a card.
            if (bonusDraftCard.attachedCardState == cardDrawnRelicEffectParams.cardState
                && bonusDraftCard.bonusCardData != null)
            {
                // The card is added in the load callback, so it reaches the deck only after its
                // assets load, not during this call.
                LoadingScreen.AddTask(new LoadAdditionalCards(new List<CardData>{bonusDraftCard.bonusCardData}, true, LoadingScreen.DisplayStyle.Spinner, () =>
                {
                    cardManager.AddNewCard(bonusDraftCard.bonusCardData, CardPile.DeckPile, true, true);
                }));  
            }
        }
    }

    public CardState GetRelicDraftBonusCardState(CardState cardState)
    {
        foreach (var bonusDraftCard in bonusDraftCards)
        {
            // Matches by reference; the first entry for the card wins, and null means the card has
            // no bonus.
            if (bonusDraftCard.attachedCardState == cardState)
            {
                return bonusDraftCard.bonusCardState;
            }
        }
        
        return null;
    }

    public CardState ApplyRelicDraftModification(CardDrawnRelicEffectParams relicEffectParams)
    {
        if (cardPool == null)
        {
            // With no pool, no bonus is created or recorded.
            return null;
        }
        
        var cardData = cardPool.GetRandomChoice(RngId.Rewards);
        
        // create a card state, and an entry to match it
        var bonusCardState = new CardState(cardData, relicEffectParams.saveManager, true, false);
        bonusDraftCards.Add(new RelicBonusDraftCardData {bonusCardData = cardData, attachedCardState = relicEffectParams.cardState, bonusCardState = bonusCardState});
            
        return bonusCardState;
    }
}
