/*
 * Reads an int from the effect data and exposes it as an extra moon phase mask for moon phase
 * overrides.
 */
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Serialization;

public sealed class RelicEffectMoonPhaseAlwaysActive : RelicEffectBase, IMoonPhaseOverrideRelicEffect
{
    /// <summary>
    /// This stays 0 until Initialize runs.
    /// </summary>
    private int addMoonPhaseMask = 0;
    
    public int AdditionalPhaseMask => addMoonPhaseMask;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = 
            new PropDescriptions 
            {
                [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Moon Phase Active", "",typeof(PlayerManager.MoonPhase))
            };
        return propDescriptions;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // The inspector shows this int as a PlayerManager.MoonPhase value, and it is stored
        // unchanged as the mask.
        addMoonPhaseMask = relicEffectData.GetParamInt();
    }
}
