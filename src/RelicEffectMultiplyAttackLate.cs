/*
 * Supplies a late-stage attack multiplier for characters on a configured team. Initialize reads
 * the multiplier, the team and the champion flag from the relic effect data. GetMultiplier returns
 * the configured value when the character's team is among the team flags. It returns the neutral
 * factor 1 instead when champions are excluded and the character is one.
 */
using System;
using UnityEngine;
using LansaLix;

public class RelicEffectMultiplyAttackLate : RelicEffectBase, IMultiplyAttackLateRelicEffect
{
    /// <summary>
    /// Starts at 1 so that, before Initialize runs, the multiplier leaves attack unchanged.
    /// </summary>
    private float multiplier = 1;
    private Team.Type team;
    private bool ignoreChampion;
    public override bool CanApplyInPreviewMode => true;


    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam), new PropDescription("Source Team", "") },
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamFloat), new PropDescription("Multiplier", "") },
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool), new PropDescription("Ignore Champion", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        multiplier = relicEffectData.GetParamFloat();
        team = relicEffectData.GetParamSourceTeam();
        ignoreChampion = relicEffectData.GetParamBool();
    }

    //IMultiplyAttackLateRelicEffect
    public float GetMultiplier(Team.Type characterTeam, bool isCharacterChampion)
    {
        // HasFlag treats the configured team as a set of flags, so one relic can cover more than
        // one team.
        if (team.HasFlag(characterTeam))
        {
            // A champion is skipped only when both ignoreChampion and isCharacterChampion are
            // true; non-champions always get the multiplier.
            if (!ignoreChampion || !isCharacterChampion)
            {
                return multiplier;
            }
        }
        return 1f;
    }
}
