/*
 * Relic effect that grants energy and draws cards once three cards of different types have been
 * played in a turn. The start-of-turn hook clears the list of played types, the card-played test
 * records each new qualifying type, and the apply step pays out when the list reaches three.
 */
using System.Collections;
using System.Collections.Generic;

[RelicEffectAttribute(typeof(RelicEffectEnergyAndCardDrawOnCardPlaySequence))]
public sealed class RelicEffectEnergyAndCardDrawOnCardPlaySequence : RelicEffectBase, ITurnPhaseStartOfTurnRelicEffect, ICardPlayedRelicEffect
{
    /// <summary>
    /// Card types counted this turn; the list never grows past three because the test stops adding
    /// at that size.
    /// </summary>
    private List<CardType> typePlayedList = new List<CardType>();
    private int energy;
    private int cardCount;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Energy Amount")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2), new PropDescription("Card Draw Count")}
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        energy = relicEffectData.GetParamInt();
        cardCount = relicEffectData.GetParamInt2();
    }

    public bool TestEffectStartOfTurn(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectStartOfTurn(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        typePlayedList.Clear();
        yield break;
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardState cardState = relicEffectParams.cardState;

        // After the third distinct type, no further card passes until the next turn clears the
        // list.
        if (typePlayedList.Count == 3)
        {
            return false;
        }

        // Ability cards neither count toward the three types nor trigger the relic.
        if (cardState.IsAnyAbility())
        {
            return false;
        }

        if (typePlayedList.Count > 0 && typePlayedList.Contains(cardState.GetCardType()))
        {
            return false;
        }

        // The test records the type itself, so it must run exactly once per played card, before
        // the apply step reads the count.
        typePlayedList.Add(cardState.GetCardType());
        return true;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (typePlayedList.Count == 3)
        {
            coreGameManagers.GetPlayerManager().AddEnergy(energy);
            coreGameManagers.GetCardManager().DrawCards(cardCount, null, CardType.Invalid, -1);
        }

        // The relic is announced on every card that passes, though energy and draws only come on
        // the third.
        NotifyRelicTriggered(coreGameManagers.GetRelicManager());
        
        yield break;
    }
    
}
