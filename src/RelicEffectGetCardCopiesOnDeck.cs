/*
 * Additive balance rule for extra card copies when a card is added to the deck, set from the int
 * parameter at Initialize.
 */
using UnityEngine.Serialization;

public sealed class RelicEffectGetCardCopiesOnDeck : RelicEffectBase, IBalanceEditingRelicEffect
{
    public MutableRules.Type Type => MutableRules.Type.Additive;
    public MutableRules.Condition Condition => MutableRules.Condition.AdditionalCardsWhenAddedToDeck;
    public float Value { get; private set; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = 
            new PropDescriptions {
                [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt)] = new PropDescription ("Num Card Copies When Added To Deck")
            };
        return propDescriptions;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // For example, a parameter of 1 becomes Value 1.0, which is added to
        // AdditionalCardsWhenAddedToDeck.
        Value = relicEffectData.GetParamInt();
    }
}
