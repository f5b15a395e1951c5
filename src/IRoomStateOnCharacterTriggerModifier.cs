/*
 * Declares a room modifier hook that runs as an IEnumerator when a character trigger fires, given
 * the trigger, the affected character and that firing's data.
 */
using System.Collections;
using UnityEngine;

public interface IRoomStateOnCharacterTriggerModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    IEnumerator ApplyCharacterTriggerModification(CharacterTriggerData.Trigger trigger, CharacterState affectedCharacter, CharacterState.FireTriggersData fireTriggersData, ICoreGameManagers coreGameManagers);
}
