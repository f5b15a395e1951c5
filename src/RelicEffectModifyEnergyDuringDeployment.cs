/*
 * Reads a signed energy amount from the relic effect data and, during the deployment turn phase,
 * adds it to or removes it from the player's energy through the player manager. GetModifiedEnergy
 * exposes the same raw amount to callers that need the number without applying it.
 */
using System.Collections;
using LansaLix.Logging;
using UnityEngine;

public sealed class RelicEffectModifyEnergyDuringDeployment : RelicEffectBase, ITurnPhaseDeploymentAdjustEnergyRelicEffect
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
        // A zero amount is only logged, not rejected; the test method then returns false, so the
        // effect never applies.
        if (energyChange == 0)
        {
            Log.Error(LogGroups.Gameplay, "Energy change from relic effect should be a non-zero value.");
        }
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return (energyChange != 0);
    }

    public int GetModifiedEnergy()
    {
        return energyChange;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (energyChange != 0)
        {
            if (energyChange > 0)
            {
                coreGameManagers.GetPlayerManager().AddEnergy(energyChange, true);
            }
            else
            {
                // RemoveEnergy takes a magnitude, so an amount of -2 becomes a removal of 2.
                coreGameManagers.GetPlayerManager().RemoveEnergy(Mathf.Abs(energyChange));
            }
        }
        yield break;
    }
}
