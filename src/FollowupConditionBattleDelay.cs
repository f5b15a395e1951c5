/// <summary>
/// Counts the battles completed as the save manager's current distance minus the start distance,
/// and passes when that count is at least ParamInt. A nonzero ParamAdditionalInt also caps the
/// count: with ParamInt 2 and ParamAdditionalInt 3, the condition passes for 2 through 5 battles.
/// </summary>
public sealed class FollowupConditionBattleDelay : FollowupConditionBase
{
    private int paramInt;
    private int paramAdditionalInt;
    public override bool IsConditionMet(ConditionParams conditionParams)
    {
        int startDistance = conditionParams.startDistance;
        int currentDistance = conditionParams.saveManager.GetCurrentDistance();
        int numBattlesCompleted = currentDistance - startDistance;
        bool metMin = numBattlesCompleted >= paramInt;
        bool metMax = true;
        if(paramAdditionalInt != 0)
        {
            metMax = numBattlesCompleted <= paramInt + paramAdditionalInt;
        }
        return metMin & metMax;
    }

    public override void Setup(FollowupConditionData data)
    {
        this.paramInt = data.ParamInt;
        this.paramAdditionalInt = data.ParamAdditionalInt;
    }
}
