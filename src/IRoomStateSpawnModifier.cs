/*
 * Declares two IEnumerator hooks that split spawn handling in two: one for this character's own
 * spawn and one for any other character's spawn.
 */
using System.Collections;
using UnityEngine;

public interface IRoomStateSpawnModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    IEnumerator OnThisCharacterSpawned(CharacterState spawnedChar, ICoreGameManagers coreGameManagers);
    IEnumerator OnOtherCharacterSpawned(CharacterState spawnedChar, ICoreGameManagers coreGameManagers);
}
