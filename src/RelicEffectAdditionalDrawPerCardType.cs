/*
 * Raises starting hand size by one for every configured number of cards of a given type in the
 * deck. Value is recomputed from the deck count each time the deck changes and keeps its last
 * result between changes.
 */
using LansaLix;
using UnityEngine;

public sealed class RelicEffectAdditionalDrawPerCardType : RelicEffectBase, IBalanceEditingRelicEffect, IRelicEffect, IDeckChangedRelicEffect
{
    private int numCardsPerAdditionalDraw;
    private CardType cardType;

    public MutableRules.Type Type => MutableRules.Type.Additive;

    public MutableRules.Condition Condition
    {
        get { return MutableRules.Condition.ChangeStartingHandSize; }
    }

    public float Value { get; private set; }
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        string cardTypeFieldName = RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType);
        PropDescription cardTypeDesc = new PropDescription("Card Type");
        propDescriptions[cardTypeFieldName] = cardTypeDesc;

        string cardsPerDrawFieldName = RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt);
        PropDescription cardsPerDrawDesc = new PropDescription("Number of Cards of Type Per +1 Draw",
            "If this is 3, then if you have 8 cards of the type in your deck, you will have +2 draw.");
        propDescriptions[cardsPerDrawFieldName] = cardsPerDrawDesc;
        
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        cardType = relicEffectData.GetParamCardType();
        numCardsPerAdditionalDraw = relicEffectData.GetParamInt();
    }
    
    public void ApplyDeckChanged(RelicEffectParams relicEffectParams)
    {
        int numCards = relicEffectParams.saveManager.GetCardCount(cardType);
        // Integer division runs before the result becomes a float, so remainders are dropped: 7
        // cards at 2 per draw gives 3, not 3.5.
        Value = numCards / numCardsPerAdditionalDraw;
    }
}
