/*
 * Declares a room modifier step, returned as an IEnumerator, that receives the room before combat.
 */
using System.Collections;
using UnityEngine;

public interface IRoomStatePreCombatModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    IEnumerator PreCombat(RoomState room, ICoreGameManagers coreGameManagers);
}
