/*
 * Adds or removes a fixed amount of energy at the start of battle, using a signed amount from the
 * relic effect data. GetEnergyModification reports that amount only when the source relic data has
 * DisallowInDeploymentPhase set, and reports 0 otherwise.
 */
using System.Collections;
using LansaLix.Logging;
using UnityEngine;

public sealed class RelicEffectModifyEnergyStartOfCombat : RelicEffectBase, ITurnPhaseStartOfBattleRelicEffect, IModifyEnergyStartOfCombatRelicEffect
{
    int energyChange = 0;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();

        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Energy Amount", "");

        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);

        energyChange = relicEffectData.GetParamInt();
        // A zero amount is logged as an error but still stored; the start-of-battle test then
        // returns false and nothing is applied.
        if (energyChange == 0)
        {
            Log.Error(LogGroups.Gameplay, "Energy change from relic effect should be a non-zero value.");
        }
    }

    public int GetEnergyModification(RelicEffectParams relicEffectParams)
    {
        if (!_srcRelicData.DisallowInDeploymentPhase) { return 0; }
        else
        {
            return energyChange;
        }
    }

    public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return (energyChange != 0);
    }

    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (energyChange != 0)
        {
            if (energyChange > 0)
            {
                coreGameManagers.GetPlayerManager().AddEnergy(energyChange, true);
            }
            else
            {
                // Negative amounts go through RemoveEnergy as their magnitude, so an amount of -3
                // removes 3 energy from the player.
                coreGameManagers.GetPlayerManager().RemoveEnergy(Mathf.Abs(energyChange));
            }
        }
        yield break;
    }
}
