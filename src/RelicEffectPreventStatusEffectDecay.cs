/*
 * Answers whether a status effect should be removed. It answers false for the listed status ids on
 * characters of the configured team. A team of None matches every team. The team and the status
 * list are read from the source data on each call rather than cached.
 */
using System;
using UnityEngine;

public sealed class RelicEffectPreventStatusEffectDecay : RelicEffectBase, IShouldRemoveStatusEffectRelicEffect
{
    public override bool CanApplyInPreviewMode => true;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam), new PropDescription("Target Team", "") },
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects), new PropDescription("Status Effects", "") }
        };
    }

    public bool GetShouldRemove(GetShouldRemoveRelicEffectParams relicEffectParams)
    {
        Team.Type teamType = _srcRelicEffectData.GetParamSourceTeam();
        // Unlike a flags test, this compares the team for exact equality, with None as the only
        // wildcard.
        if (teamType == Team.Type.None || teamType == relicEffectParams.characterState.GetTeamType())
        {
            foreach (StatusEffectStackData statusEffectStackData in GetStatusEffects())
            {
                if (statusEffectStackData.statusId == relicEffectParams.statusId)
                {
                    //Preventing decay on this stack
                    return false;
                }
            }
        }
        // True is the default, so removal goes ahead for unlisted statuses and for characters on
        // other teams.
        return true;
    }

    public StatusEffectStackData[] GetStatusEffects() { return _srcRelicEffectData.GetParamStatusEffects(); }
}
