/*
 * Returns an extra per-stack magnitude for one status effect and one team. It reads the status,
 * team and amount from the source relic effect data on each call instead of caching them at
 * initialization.
 */
using LansaLix.Logging;

public class RelicEffectModifyStatusMagnitude : RelicEffectBase, IStatusEffectRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions toReturn = new PropDescriptions();
        toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription(name: "Status Effect", description: "Only considers the first status effect. This is the status effect that gets modified.");
        toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription(name: "Source Team", description: "Only modifies the status effect for this team. If None, modifies both teams.");
        toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription(name: "Modifier Amount", description: "");
        return toReturn;
    }

	public int GetModifiedMagnitudePerStack(string statusId, Team.Type characterTeam)
    {
        // The pattern needs a non-null array with at least one entry; otherwise a warning is
        // logged and 0 is returned.
        if(_srcRelicEffectData.GetParamStatusEffects() is {Length : > 0})
        {
            // Only the first listed status is compared. A character team of Team.Type.None matches
            // any source team; any other team must have every flag of the configured source team
            // set.
            if(_srcRelicEffectData.GetParamStatusEffects()[0].statusId == statusId && (characterTeam == Team.Type.None || characterTeam.HasFlag(_srcRelicEffectData.GetParamSourceTeam())))
            {
                return _srcRelicEffectData.GetParamInt();
            }
        }
        else
        {
            Log.Warning(LogGroups.Gameplay, $"Failed at getting modified magnitude of status effect '{statusId}' due to relic '{_srcRelicData.name}'. Set up relic with param status effect.");
        }
        // 0 leaves the magnitude unchanged for a status or team that does not match.
        return 0;
    }

    public StatusEffectStackData[] GetStatusEffects()
    {
        // Returns the configured array as stored, which may be null or empty.
        return _srcRelicEffectData.GetParamStatusEffects();
    }
}
