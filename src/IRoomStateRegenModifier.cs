/*
 * Declares a modifier that returns a regen amount as an int and takes no arguments.
 */
using UnityEngine;

public interface IRoomStateRegenModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    int GetModifiedRegen();
}
