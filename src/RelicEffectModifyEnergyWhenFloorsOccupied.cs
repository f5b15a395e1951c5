/*
 * Changes energy at the start of the player's turn, before the draw, when every non-pyre room
 * holds at least one monster. MeetsOccupancyRequirements walks the rooms and also sums their
 * monster capacity counts. The apply step always applies the base bonus and adds a second bonus
 * when that sum reaches a threshold. AreConditionsTrue reuses the same room check for the relic's
 * conditions.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectModifyEnergyWhenFloorsOccupied : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, IModifyEnergyPerTurnRelicEffect
{
    int minOccupancyBonus;
    int capacityThreshold;
    int capacityThresholdBonus;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();

        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMinInt)] = new PropDescription("Bonus All Floors Occupied", "");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMaxInt)] = new PropDescription("Capacity Threshold", "");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Bonus at Capacity Threshold", "");

        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        minOccupancyBonus = relicEffectData.GetParamMinInt();
        capacityThreshold = relicEffectData.GetParamMaxInt();
        capacityThresholdBonus = relicEffectData.GetParamInt();
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A zero base bonus disables the effect entirely, including the threshold bonus.
        return minOccupancyBonus != 0 && MeetsOccupancyRequirements(coreGameManagers.GetRoomManager(), out _);
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (!MeetsOccupancyRequirements(coreGameManagers.GetRoomManager(), out var totalOccupancy))
        {
            yield break;
        }

        if (minOccupancyBonus > 0)
        {
            coreGameManagers.GetPlayerManager().AddEnergy(minOccupancyBonus, true);
        }
        else
        {
            coreGameManagers.GetPlayerManager().RemoveEnergy(Mathf.Abs(minOccupancyBonus));
        }

        // Example with a threshold of 5 and two non-pyre rooms whose capacity counts are 2 and 3:
        // the total is 5, so both bonuses are applied; with counts 2 and 2, only the base bonus
        // is.
        if (totalOccupancy >= capacityThreshold)
        {
            if (capacityThresholdBonus > 0)
            {
                coreGameManagers.GetPlayerManager().AddEnergy(capacityThresholdBonus, true);
            }
            else
            {
                coreGameManagers.GetPlayerManager().RemoveEnergy(Mathf.Abs(capacityThresholdBonus));
            }
        }

        NotifyRelicTriggered(relicEffectParams.relicManager);
    }

    /// <summary>
    /// Reports only the base bonus; the threshold bonus is not included.
    /// </summary>
    public int GetEnergyModification(RelicEffectParams relicEffectParams)
    {
        return minOccupancyBonus;
    }

    public override bool AreConditionsTrue(CardStatistics cardStatistics)
    {
        if (!base.AreConditionsTrue(cardStatistics)) { return false; }

        AllGameManagers allGameManagers = AllGameManagers.Instance.OrNull();
        // With no game managers or no room manager available, the condition is treated as met
        // rather than failing.
        if (allGameManagers == null) { return true; }

        RoomManager roomManager = allGameManagers.GetRoomManager();
        if (roomManager == null) { return true; }

        return MeetsOccupancyRequirements(roomManager, out _);
    }

    private bool MeetsOccupancyRequirements(RoomManager roomManager, out int totalOccupancy)
    {
        totalOccupancy = 0;
        for (int i = 0; i < roomManager.GetNumRooms(); i++)
        {
            RoomState currentRoom = roomManager.GetRoom(i);
            if (!currentRoom.GetIsPyreRoom())
            {
                // One empty non-pyre room ends the walk at once with false, leaving totalOccupancy
                // as a partial sum that callers only read on success.
                if (currentRoom.GetNumCharacters(Team.Type.Monsters, true) == 0)
                {
                    return false;
                }

                totalOccupancy += currentRoom.GetCurrentCapacityCount(Team.Type.Monsters);
            }
        }

        return true;
    }
}
