/*
 * Relic effect that grants energy when a card is purged during combat, optionally limited to one
 * card type; purges outside combat do nothing.
 */
using System.Collections;
using System.Collections.Generic;

[RelicEffectAttribute(typeof(RelicEffectEnergyOnCardPurged))]
public sealed class RelicEffectEnergyOnCardPurged : RelicEffectBase, IOnPurgeRelicEffect
{
    int energyGain;
    CardType filterCardType;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Energy Amount")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType), new PropDescription("Purged Card Type Filter")}
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        energyGain = relicEffectData.GetParamInt();
        filterCardType = relicEffectData.GetParamCardType();
    }

    public IEnumerator OnCardPurgedInCombat(CardPurgedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A filter of CardType.Invalid accepts every purged card; otherwise the purged card's type
        // must equal the filter.
        if (filterCardType == CardType.Invalid ||
            relicEffectParams.purgedCardState.GetCardType() == filterCardType)
        {
            coreGameManagers.GetPlayerManager().AddEnergy(energyGain);
            // Instead of notifying directly, the effect reports its activation by setting
            // outRelicTriggered on the shared parameters.
            relicEffectParams.outRelicTriggered = true;
        }
        yield break;
    }

    /// <summary>
    /// Left empty, so purges outside combat leave energy unchanged.
    /// </summary>
    public IEnumerator OnCardPurgedNotInCombat(CardPurgedRelicEffectParams relicEffectParams, RelicManager relicManager)
    {
        // no op
        yield break;
    }
}
