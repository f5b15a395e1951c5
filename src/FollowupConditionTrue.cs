/// <summary>
/// This condition is always met, so it never blocks a follow-up event.
/// </summary>
public class FollowupConditionTrue : FollowupConditionBase
{
    public override bool IsConditionMet(ConditionParams conditionParams)
    {
        return true;
    }
}
