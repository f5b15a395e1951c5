using UnityEngine;

/// <summary>
/// Room state ember cost modifier that modifies ember cost
/// </summary>
public class RoomStateEmberForCostModifier : RoomStateModifierBase, IRoomStateEmberForCostStatModifier
{
    /// <summary>
    /// Returns the scaled cost, not a delta: a param of 1.5 on cost 3 gives RoundToInt(4.5), which
    /// Unity rounds to the even 4.
    /// </summary>
    public int GetModifiedStat(int cost, CardState cardState, ICoreGameManagers coreGameManagers)
    {
        //get parameter value and round to nearest int
        return Mathf.RoundToInt(GetRoomModifierData().GetParamFloat() * cost);
    }
}
