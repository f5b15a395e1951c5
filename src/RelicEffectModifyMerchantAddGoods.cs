/*
 * Offers one extra reward at the merchants listed in the relic data. The configured reward is
 * wrapped in a merchant entry, which can be limited to once per visit.
 */
using System;
using System.Collections.Generic;

public class RelicEffectModifyMerchantAddGoods : RelicEffectBase,
    IMerchantAddGoodsRelicEffect
{
    private GrantableRewardData rewardToAdd;
    private List<MerchantData> validMerchants = new List<MerchantData>();
    private bool oncePerVisit;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // The as-cast yields null when the configured reward is not grantable, and that null is
        // still offered to matching merchants.
        rewardToAdd = relicEffectData.GetParamReward() as GrantableRewardData;
        // Replaces the empty list set at field initialization with the list from the data.
        validMerchants = relicEffectData.GetMerchantDataList();
        oncePerVisit = relicEffectData.GetParamBool();
    }

    public bool TryGetAdditionalRewardForMerchant(MerchantData merchantData, out MerchantRewardData result)
    {
        // result stays null whenever false is returned.
        result = null;

        // Matching uses List.Contains, so it follows MerchantData's equality.
        if (validMerchants.Contains(merchantData))
        {
            result = new MerchantRewardData(
                rewardData: rewardToAdd, 
                requiredMutator: null, 
                oncePerVisit: oncePerVisit);

            return true;
        }

        return false;
    }

    public override PropDescriptions CreateEditorInspectorDescriptions() 
    { 
        PropDescriptions toReturn = new PropDescriptions(); 
        toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamReward)] = new PropDescription(name: "Reward To Add", description: ""); 
        toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMerchantList)] = new PropDescription(name: "Valid Merchants", description: ""); 
        toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription(name: "Once Per Visit", description: ""); 
        return toReturn;
    }
}
