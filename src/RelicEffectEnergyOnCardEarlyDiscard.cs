/*
 * Relic effect that grants a fixed amount of energy whenever a discard reports that it was
 * triggered by a card.
 */
using System.Collections;
using System.Collections.Generic;

[RelicEffectAttribute(typeof(RelicEffectEnergyOnCardEarlyDiscard))]
public sealed class RelicEffectEnergyOnCardEarlyDiscard : RelicEffectBase, IOnDiscardRelicEffect
{
    int energy;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Energy")}
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        energy = relicEffectData.GetParamInt();
    }

    public bool TestEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Only the triggeredByCard flag of the discard parameters is checked; the card's type and
        // pile play no part.
        return relicEffectParams.discardCardParams.triggeredByCard;
    }

    public IEnumerator ApplyEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The relic is announced through the relic manager carried in the parameters, and energy
        // is added afterwards.
        NotifyRelicTriggered(relicEffectParams.relicManager);
        coreGameManagers.GetPlayerManager().AddEnergy(energy);
        yield break;
    }
}
