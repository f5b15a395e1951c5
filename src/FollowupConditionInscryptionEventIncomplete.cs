/*
 * This condition holds until the save marks the Inscryption event as successfully completed, and
 * CompleteCondition records that completion, so every later check fails.
 */
using UnityEngine;

public sealed class FollowupConditionInscryptionEventIncomplete : FollowupConditionBase
{
    public override bool IsConditionMet(ConditionParams conditionParams)
    {
        // True if the path has not been completed yet
        if(conditionParams.saveManager.GetInscryptionEventSuccessfullyCompleted())
            return false;

        return true;
    }

    public override void CompleteCondition(ConditionParams conditionParams)
    {
        conditionParams.saveManager.CompleteInscryptionEvent();
    }
}
