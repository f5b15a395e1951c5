/*
 * Declares an IEnumerator hook for a possible unit-order change in a room, with the same
 * preview-mode flag as the spawn point hook.
 */
using System.Collections;
using UnityEngine;

public interface IRoomStateUnitOrderPossiblyChangedModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    bool CanApplyInPreviewMode { get; }

    IEnumerator OnUnitOrderPossiblyChanged(RoomState room, ICoreGameManagers coreGameManagers);
}
