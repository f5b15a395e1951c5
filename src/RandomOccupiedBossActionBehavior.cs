/*
 * Boss room choice that prefers rooms holding characters of the team set in the action data,
 * leaving out the last room index and the boss's current room. When none qualify, it falls back to
 * RandomBossActionBehavior's general pick.
 */
using System.Collections.Generic;

public class RandomOccupiedBossActionBehavior : IBossActionBehavior
{
    private Team.Type _teamType;

    public void Setup(BossActionData actionData)
    {
        _teamType = actionData.GetParamTeamType();
    }

    public bool CanExecute(RoomManager roomManager)
    {
        // Can execute only when there are at least two rooms.
        return roomManager.GetNumRooms() - 1 > 0;
    }

    public int SelectRoom(RoomManager roomManager, List<int> visitedRoomRecord, bool firstSelection, int currentRoomIndex)
    {
        List<int> availableRooms = GetAvailableRooms(roomManager);

        availableRooms.Remove(currentRoomIndex);

        // Both paths go through SelectRandomRoom, so its first-selection and long-unvisited-room
        // rules still apply.
        if (availableRooms.Count == 0)
        {
            return RandomBossActionBehavior.SelectRandomRoom(roomManager, visitedRoomRecord, firstSelection, currentRoomIndex);
        }

        return RandomBossActionBehavior.SelectRandomRoom(availableRooms, visitedRoomRecord, firstSelection, currentRoomIndex);
    }

    private List<int> GetAvailableRooms(RoomManager roomManager)
    {
        List<int> availableRooms = new List<int>();

        for (int r = 0; r < roomManager.GetNumRooms() - 1; r++)
        {
            if (roomManager.GetRoom(r).HasCharacters(_teamType))
            {
                availableRooms.Add(r);
            }
        }

        return availableRooms;
    }
}
