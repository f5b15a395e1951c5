/*
 * Declares a lookup that returns an int modifier for one status effect id.
 */
using UnityEngine;

public interface IRoomStateStatusEffectModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    int GetStatusEffectModifier(string statusEffectId);
}
