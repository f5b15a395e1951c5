/// <summary>
/// Passes when the save manager's count for the card from ParamCardData, looked up by its asset
/// key, is at least ParamInt.
/// </summary>
public class FollowupConditionCardCount : FollowupConditionBase
{
    private int paramInt;
    private CardData paramCardData;
    public override bool IsConditionMet(ConditionParams conditionParams)
    {
        return conditionParams.saveManager.GetCardCount(paramCardData.GetAssetKey()) >= paramInt;
    }

    public override void Setup(FollowupConditionData data)
    {
        this.paramInt = data.ParamInt;
        this.paramCardData = data.ParamCardData;
    }
}
