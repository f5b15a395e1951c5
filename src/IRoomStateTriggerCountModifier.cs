/*
 * Declares a query that returns an int count change for a given character trigger.
 */
using UnityEngine;

public interface IRoomStateTriggerCountModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    int GetTriggerCountModification(CharacterTriggerData.Trigger trigger);
}
