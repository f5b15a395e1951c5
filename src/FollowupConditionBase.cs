/// <summary>
/// Abstract base for follow-up conditions: subclasses must implement IsConditionMet, while
/// completion and setup default to doing nothing.
/// </summary>
public abstract class FollowupConditionBase : IFollowupCondition
{
    public abstract bool IsConditionMet(ConditionParams conditionParams);
    public virtual void CompleteCondition(ConditionParams conditionParams) { }
    public virtual void Setup(FollowupConditionData data) { }
}
