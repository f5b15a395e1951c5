/// <summary>
/// The parameter fields of CardTraitData, in its declaration order: a member's name with the first
/// letter lower-cased is the field's name (see CardTraitFieldNamesHelper), and values run 0..n-1.
/// </summary>
public enum CardTraitFieldNames
{
    ParamTrackedValue,
    ParamCardType,
    ParamEntryDuration,
    ParamDescription,
    ParamStatusEffects,
    ParamTeamType,
    ParamInt,
    ParamFloat,
    ParamInt2,
    ParamInt3,
    ParamSubtype,
    ParamBool,
    ParamCardData,
    ParamCardUpgradeData
}
