/*
 * Declares a room modifier step, returned as an IEnumerator, that receives the room after combat.
 */
using System.Collections;
using UnityEngine;

public interface IRoomStatePostCombatModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    IEnumerator PostCombat(RoomState room, ICoreGameManagers coreGameManagers);
}
