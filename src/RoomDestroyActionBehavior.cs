/*
 * Room choice for the room-destroy action. It always targets the lowest-index enabled room among
 * all but the last room, ignoring visit history, first selection and the boss's current room.
 */
using System.Collections.Generic;
using LansaLix.Logging;

public class RoomDestroyActionBehavior : IBossActionBehavior
{
    public void Setup(BossActionData actionData)
    {
    }

    public bool CanExecute(RoomManager roomManager)
    {
        return GetFirstValidRoom(roomManager) != null;
    }

    public int SelectRoom(RoomManager roomManager, List<int> visitedRoomRecord, bool firstSelection, int currentRoomIndex)
    {
        RoomState destroyRoom = GetFirstValidRoom(roomManager);

        if (destroyRoom == null)
        {
            Log.Error(LogGroups.Gameplay, "Trying to destroy a NULL room.");

            // Room 0 is returned here only after the error is logged. CanExecute reports false in
            // this same case.
            return 0;
        }

        return destroyRoom.GetRoomIndex();
    }

    private RoomState GetFirstValidRoom(RoomManager roomManager)
    {
        for (int r = 0; r < roomManager.GetNumRooms() - 1; r++)
        {
            if (roomManager.GetRoom(r).IsRoomEnabled())
            {
                return roomManager.GetRoom(r);
            }
        }

        return null;
    }
}
