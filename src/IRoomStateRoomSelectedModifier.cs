/*
 * Unlike most room modifier interfaces here, this one extends nothing and only receives a
 * selected-or-not flag on each change.
 */
using UnityEngine;

public interface IRoomStateRoomSelectedModifier
{
    void RoomSelectionChanged(bool roomSelected, ICoreGameManagers coreGameManagers);
}
