/// <summary>
/// This condition is met when the integer Ink variable named by ParamString equals ParamInt, and
/// Setup must copy both values before any check.
/// </summary>
public class FollowupConditionInkVariable : FollowupConditionBase
{
    string paramString;
    int paramInt;

    public override bool IsConditionMet(ConditionParams conditionParams)
    {
        int currentValue = conditionParams.saveManager.StoryManager.InkWriter.GetVariable<int>(paramString);
        return currentValue == paramInt;
    }

    public override void Setup(FollowupConditionData data)
    {
        paramString = data.ParamString;
        paramInt = data.ParamInt;
    }
}
