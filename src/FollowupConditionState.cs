/*
 * Pairs one condition's data with the run distance at which it was created. Each check makes a
 * fresh condition object from the stored type name, passes it the data through Setup, sets the
 * start distance and asks it for a result. CompleteCondition makes another fresh instance without
 * calling Setup.
 */
using LansaLix;
using System;
using UnityEngine;

[Serializable]
public class FollowupConditionState : IFromFileLoadable
{
    [SerializeField]
    FollowupConditionData data;

    [SerializeField]
    int startDistance = 0;

    public FollowupConditionState(FollowupConditionData data, int currentDistance)
    {
        this.data = data;
        this.data.Initialize();

        startDistance = currentDistance;
    }

    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        return data.LoadFromFile(allGameData, saveManager);
    }

    public bool IsConditionMet(ConditionParams conditionParams)
    {
        var type = TypeNameCache.GetType(data.ConditionName);
        IFollowupCondition conditionDetails = (IFollowupCondition)Activator.CreateInstance(type);
        conditionDetails.Setup(data);
        // This writes to the caller's object, so every condition that shares one ConditionParams
        // gets its own start distance just before its check.
        conditionParams.startDistance = startDistance;
        return conditionDetails.IsConditionMet(conditionParams);
    }

    public void CompleteCondition(ConditionParams conditionParams)
    {
        var type = TypeNameCache.GetType(data.ConditionName);
        IFollowupCondition conditionDetails = (IFollowupCondition)Activator.CreateInstance(type);

        conditionDetails.CompleteCondition(conditionParams);
    }
}
