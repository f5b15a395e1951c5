/*
 * Changes the player's energy when the current moon phase is one of the phases selected in a
 * bitmask from the relic data. The apply path asks the player manager whether the current phase
 * matches the mask and, if so, adds or removes the amount and notifies the relic manager.
 * GetEnergyModification answers the same question for a given phase without touching energy.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectModifyEnergyOnMoonPhase : RelicEffectBase, IMoonPhaseRelicEffect, IRelicEffectModifyEnergyOnMoonPhase
{
    int energyChange = 0;
    /// <summary>
    /// Bitmask tested against the int value of a MoonPhase; the inspector edits it with the
    /// MoonPhase type.
    /// </summary>
    int moonPhaseMask = 0;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();

        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Energy", "");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Active Moon Phases", "Phases when energy is modified.", typeof(PlayerManager.MoonPhase));

        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        energyChange = relicEffectData.GetParamInt();
        moonPhaseMask = relicEffectData.GetParamInt2();
    }

    public int GetEnergyModification(PlayerManager.MoonPhase moonPhase)
    {
        // Example: a mask of 5 matches a phase whose int value is 4 (5 & 4 = 4) but not one whose
        // value is 2 (5 & 2 = 0), which returns 0.
        if ((moonPhaseMask & ((int)moonPhase)) != 0)
        {
            return energyChange;
        }
        return 0;
    }

    public bool TestEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (coreGameManagers.GetPlayerManager().CurrentMoonPhaseMatches(moonPhaseMask, PlayerManager.MoonPhaseModifierMode.Ignore, -1, coreGameManagers))
        {
            if (energyChange > 0)
            {
                coreGameManagers.GetPlayerManager().AddEnergy(energyChange, false);
            }
            else
            {
                coreGameManagers.GetPlayerManager().RemoveEnergy(Mathf.Abs(energyChange));
            }
            NotifyRelicTriggered(coreGameManagers.GetRelicManager());
        }
        yield break;
    }
}
