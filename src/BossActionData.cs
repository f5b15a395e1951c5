/*
 * Serialized description of one boss action, edited in the inspector: the name of the behavior
 * class that BossActionState creates, an optional tooltip key, the effects to apply, and a team
 * filter stored as a flag set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class BossActionData
{
    [SerializeField]
    private string _actionBehaviorName;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string _tooltipOverrideKey;

    [SerializeField]
    private List<CardEffectData> _actionEffects;

    [SerializeField]
    [EnumFlag]
    private Team.Type _paramTeamType;

    public string GetActionBehaviorName()
    {
        return _actionBehaviorName;
    }

    public string GetTooltipOverrideKey()
    {
        return _tooltipOverrideKey;
    }

    public List<CardEffectData> GetActionEffectData()
    {
        return _actionEffects;
    }

    public Team.Type GetParamTeamType()
    {
        return _paramTeamType;
    }
}
