/// <summary>
/// Condition set up from data, then checked and completed with condition parameters.
/// </summary>
public interface IFollowupCondition
{
	void Setup(FollowupConditionData data);

	bool IsConditionMet(ConditionParams conditionParams);

	void CompleteCondition(ConditionParams conditionParams);
}
