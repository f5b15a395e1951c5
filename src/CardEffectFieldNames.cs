/// <summary>
/// The parameter fields of CardEffectData, in its declaration order: a member's name with the first
/// letter lower-cased is the field's name (see CardEffectFieldNamesHelper), and values run 0..n-1.
/// </summary>
public enum CardEffectFieldNames
{
    FilterBasedOnMainSubClass,
    CopyModifiersFromSource,
    UseIntRange,
    ParamInt,
    AdditionalParamInt,
    AdditionalParamInt1,
    ParamStr,
    ParamBool,
    ParamBool2,
    ParamBool3,
    ParamFloat,
    ParamSubtype,
    ParamMinInt,
    ParamMaxInt,
    DisallowStatusEffectStackModifiers,
    UseStatusEffectStackMultiplier,
    UseHealthMissingStackMultiplier,
    UseMagicPowerMultiplier,
    ParamCharacterData,
    ParamAdditionalCharacterData,
    ParamCharacterDataPool,
    ParamCardPool,
    ParamCardFilter,
    ParamCardFilterSecondary,
    ParamTrigger,
    ParamStatusEffects,
    ParamCardUpgradeData,
    ParamCardData,
    ParamRelicData,
    ParamRewardData,
    ParamMultiplier
}
