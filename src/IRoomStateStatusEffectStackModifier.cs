/*
 * Declares a query for how many extra stacks to add for a status id on the affected character,
 * returned as an int.
 */
using UnityEngine;

public interface IRoomStateStatusEffectStackModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    int GetAdditionalStatusEffectStacks(CharacterState affectedCharacter, string statusId, ICoreGameManagers coreGameManagers);
}
