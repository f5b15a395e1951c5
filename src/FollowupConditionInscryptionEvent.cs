/*
 * This condition is met only at exactly three distances past the start distance plus one, when the
 * branches chosen at those three distances, weighted 4, 2 and 1, add up to the saved event path.
 */
using UnityEngine;

public sealed class FollowupConditionInscryptionEvent : FollowupConditionBase
{
    public override bool IsConditionMet(ConditionParams conditionParams)
    {
        var runState = conditionParams.saveManager.GetRunState();
        int currentDistance = runState.GetCurrentDistance();
        // A stored start of 10 becomes 11 here, so only distance 14 passes both checks below.
        int startDistance = conditionParams.startDistance + 1;
        if (currentDistance < startDistance + 3)
            return false;

        if (currentDistance > startDistance + 3)
            return false;

        // Choices 1, 0 and 1 give 1*4 + 0*2 + 1 = 5.
        var path = runState.GetChosenBranchAtDistance(startDistance) * 4 + runState.GetChosenBranchAtDistance(startDistance + 1) * 2 + runState.GetChosenBranchAtDistance(startDistance + 2);
        var requiredEventPath = conditionParams.saveManager.GetInscryptionEventPath();

        if(path == requiredEventPath)
            return true;

        return false;
    }
}
