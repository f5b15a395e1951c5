/*
 * This condition is met when the save holds more than zero copies of the relic set by Setup,
 * looked up by its asset key.
 */
using UnityEngine;

public class FollowupConditionRelicPresent : FollowupConditionBase
{
    RelicData paramRelicData;

    public override bool IsConditionMet(ConditionParams conditionParams)
    {
        return conditionParams.saveManager.GetRelicCount(paramRelicData.GetAssetKey()) > 0;
    }

    public override void Setup(FollowupConditionData data)
    {
        paramRelicData = data.ParamRelicData;
    }
}
