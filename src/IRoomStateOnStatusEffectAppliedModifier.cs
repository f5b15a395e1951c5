/*
 * Declares a synchronous room modifier hook given the affected character, the status id and the
 * add-effect parameters when a status effect is applied.
 */
using UnityEngine;

public interface IRoomStateOnStatusEffectAppliedModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    void OnStatusEffectAppliedModification(CharacterState affectedCharacter, string statusId, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers);
}
