using System.Collections.Generic;

/// <summary>
/// How a boss action picks the room it acts on.
/// </summary>
public interface IBossActionBehavior
{
    void Setup(BossActionData actionData);

    bool CanExecute(RoomManager roomManager);

    int SelectRoom(RoomManager roomManager, List<int> roomVisitedCount, bool firstSelection, int currentRoomIndex);
}
