/// <summary>
/// Swaps one configured merchant reward for another: when asked about a reward that is the same
/// object as rewardToReplace, it hands back the configured replacement. Both rewards come from the
/// relic data and are cast to GrantableRewardData at initialization. No other reward is affected.
/// </summary>
public class RelicEffectModifyMerchantReplaceGoods : RelicEffectBase,
    IMerchantReplacementRelicEffect
{
    private GrantableRewardData rewardToReplace;
    private GrantableRewardData replacement;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // Both rewards are cast with as, so a configured reward that is not grantable becomes
        // null.
        rewardToReplace = relicEffectData.GetParamReward() as GrantableRewardData;
        replacement = relicEffectData.GetParamReward2() as GrantableRewardData;
    }

    public bool TryGetReplacement(GrantableRewardData rewardData, out GrantableRewardData result)
    {
        result = null;
        // Compares the reward data objects by reference.
        if (rewardData == rewardToReplace)
        {
            result = replacement; 
        }

        // A null replacement returns false, so a missing replacement never counts as a swap.
        return result != null;
    }

    public override PropDescriptions CreateEditorInspectorDescriptions() 
    { 
        PropDescriptions toReturn = new PropDescriptions(); 
        toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamReward)] = new PropDescription(name: "What To Replace", description: ""); 
        toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamReward2)] = new PropDescription(name: "Replacement", description: ""); 
        return toReturn;
    }
}
