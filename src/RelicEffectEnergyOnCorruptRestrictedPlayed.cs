/*
 * Relic effect that raises or lowers energy whenever a played card carries the
 * CardTraitCorruptRestricted trait. The sign of the configured amount picks between AddEnergy and
 * RemoveEnergy, and the activated description shows only the magnitude.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RelicEffectAttribute(typeof(RelicEffectEnergyOnCorruptRestrictedPlayed))]
public sealed class RelicEffectEnergyOnCorruptRestrictedPlayed : RelicEffectBase, ICardPlayedRelicEffect
{
    int energyChange;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Energy Amount")},
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        energyChange = relicEffectData.GetParamInt();
    }

    public override string GetActivatedDescription()
    {
        string localizationKey = _srcRelicData.GetRelicActivatedKey();
        // If the relic's activated key has no translation, an empty description is returned.
        if (!LocalizationExtensions.HasTranslation(localizationKey))
        {
            return string.Empty;
        }
            
        // The localized text is formatted with the absolute amount, so an energyChange of -2 is
        // shown as 2.
        return string.Format(LocalizationExtensions.Localize(localizationKey), Mathf.Abs(energyChange));
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Null parameters or a missing card state count as no match.
        if (relicEffectParams == null || relicEffectParams.cardState == null)
        {
            return false;
        }

        // One trait of that type anywhere in the card's trait list is enough.
        foreach (CardTraitState cardTraitState in relicEffectParams.cardState.GetTraitStates())
        {
            if (cardTraitState is CardTraitCorruptRestricted)
            {
                return true;
            }
        }

        return false;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        NotifyRelicTriggered(coreGameManagers.GetRelicManager());

        // Zero changes nothing. A positive amount is added, and a negative one is removed by its
        // magnitude; for example, -3 calls RemoveEnergy(3).
        if (energyChange != 0)
        {
            if (energyChange > 0)
            {
                coreGameManagers.GetPlayerManager().AddEnergy(energyChange);
            }
            else
            {
                coreGameManagers.GetPlayerManager().RemoveEnergy(Mathf.Abs(energyChange));
            }
        }
        yield break;
    }
}
