/*
 * Declares a modifier that supplies a health amount and maps the previous damage dealt to a new
 * value.
 */
using UnityEngine;

public interface IRoomStatePyreStatsModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
    int GetHealthAmount();
    int ApplyModifiedDamageDealt(int previousDamage);
}
