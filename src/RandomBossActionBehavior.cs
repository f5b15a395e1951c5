using System.Collections.Generic;

public class RandomBossActionBehavior : IBossActionBehavior
{
    /// <summary>
    /// A room left untargeted for at least this many turns is preferred over the others.
    /// </summary>
    private static readonly int FORCE_ROOM_CHOICE_TURN_THRESHOLD = 2;

    public void Setup(BossActionData actionData)
    {
    }

    public bool CanExecute(RoomManager roomManager)
    {
        // Valid while at least one room other than the last exists.
        return roomManager.GetNumRooms() - 1 > 0;
    }

    public int SelectRoom(RoomManager roomManager, List<int> roomVisitedCount, bool firstSelection, int currentRoomIndex)
    {
        return SelectRandomRoom(roomManager, roomVisitedCount, firstSelection);
    }

    /// <summary>
    /// Returns a random valid room depending on the parameters given.
    /// </summary>
    /// <param name="roomManager">Interface to grab room count from to decide which rooms are valid to randomly choose from</param>
    /// <param name="visitedRoomRecord">How many turns have passed since this room index has been chose</param>
    /// <param name="firstSelection">If this is the first cycling of room selection in a fresh round of combat results will be different in that only valid monster rooms will be chosen if firstSelection = true</param>
    public static int SelectRandomRoom(RoomManager roomManager, List<int> visitedRoomRecord, bool firstSelection, int currentRoomIndex = -1)
    {
        List<int> possibleRooms = GetPossibleRooms(roomManager, firstSelection, currentRoomIndex);

        // On the first selection with no monster rooms, any room is allowed instead.
        if (firstSelection && possibleRooms.Count == 0)
        {
            possibleRooms = GetPossibleRooms(roomManager, false, currentRoomIndex);
        }

        return SelectRandomRoom(possibleRooms, visitedRoomRecord, firstSelection, currentRoomIndex);
    }

    public static int SelectRandomRoom(List<int> possibleRooms, List<int> visitedRoomRecord, bool firstSelection, int currentRoomIndex)
    {
        if (firstSelection && possibleRooms.Count > 0)
        {
            /// First selection is always the leftmost occupied monster room
            ///
            return possibleRooms[possibleRooms.Count - 1];
        }
        
        if (visitedRoomRecord != null)
        {
            List<int> forceValidRooms = new List<int>();

            for (int it = 0; it < visitedRoomRecord.Count; it++)
            {
                // Only rooms that are also possible choices may be forced, so the current room is
                // never picked.
                if (visitedRoomRecord[it] >= FORCE_ROOM_CHOICE_TURN_THRESHOLD)
                {
                    if (possibleRooms.Contains(it))
                    {
                        forceValidRooms.Add(it);
                    }
                }
            }

            if (forceValidRooms.Count > 0)
            {
                return forceValidRooms[RandomManager.Range(0, forceValidRooms.Count, RngId.BossActions)];
            }
        }

        // Throws if possibleRooms is empty, such as with a single room plus the last one that is
        // the current room.
        return possibleRooms[RandomManager.Range(0, possibleRooms.Count, RngId.BossActions)];
    }

    private static List<int> GetPossibleRooms(RoomManager roomManager, bool firstSelection, int currentRoom = -1)
    {
        List<int> availableRooms = new List<int>();

        // The last room is never a choice for the boss.
        for (int r = 0; r < roomManager.GetNumRooms() - 1; r++)
        {
            bool hasMonstersInRoom = roomManager.GetRoom(r).HasCharacters(Team.Type.Monsters);

            /// By allowing any room when firstSelection is false we are allowing non-monster rooms to be selected
            ///
            if (firstSelection && !hasMonstersInRoom)
            {
                continue;
            }

            availableRooms.Add(r);
        }

        // Removes nothing when currentRoom is -1.
        availableRooms.Remove(currentRoom);

        return availableRooms;
    }
}
