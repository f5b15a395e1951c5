/*
 * Declares an IEnumerator hook that receives the undo mode and the room once an undo has
 * completed.
 */
using System.Collections;
using UnityEngine;

public interface IRoomStateUndoCompletedModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    IEnumerator OnUndoCompleted(UndoMode undoMode, RoomState room, ICoreGameManagers coreGameManagers);
}
