using UnityEngine;

/// <summary>
/// Room state forge points cost modifier that modifies forge points cost
/// </summary>
public class RoomStateForgePointsForCostModifier : RoomStateModifierBase, IRoomStateForgePointsForCostStatModifier
{
    /// <summary>
    /// Returns the scaled cost: a param of 0.5 on cost 5 gives RoundToInt(2.5), which rounds to 2.
    /// </summary>
    public int GetModifiedStat(int cost, CardState cardState, ICoreGameManagers coreGameManagers)
    {
        //get parameter value and round to nearest int
        return Mathf.RoundToInt(GetRoomModifierData().GetParamFloat() * cost);
    }
}
