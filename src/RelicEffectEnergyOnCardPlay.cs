/*
 * Relic effect that adds a configured amount of energy each time a card of the configured type is
 * played.
 */
using System.Collections;
using System.Collections.Generic;

[RelicEffectAttribute(typeof(RelicEffectEnergyOnCardPlay))]
public sealed class RelicEffectEnergyOnCardPlay : RelicEffectBase, ICardPlayedRelicEffect
{
    int energy;
    CardType cardType;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Energy Amount")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType), new PropDescription("Played Card Type Filter")}
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        energy = relicEffectData.GetParamInt();
        cardType = relicEffectData.GetParamCardType();
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The match is exact. CardType.Invalid is not treated as a wildcard here, so with that
        // filter only cards whose type is Invalid pass.
        return relicEffectParams.cardState.GetCardType() == cardType;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The relic is announced before the energy is added, using the relic manager from the core
        // managers.
        NotifyRelicTriggered(coreGameManagers.GetRelicManager());
        coreGameManagers.GetPlayerManager().AddEnergy(energy);
        yield break;
    }
}
