/*
 * Declares "heal multiplier" and reports the effect's integer parameter as the multiplier.
 */
using UnityEngine;

public class StatusEffectHealMultiplierState : StatusEffectState
{
	public const string StatusId = "heal multiplier";

	public int GetHealMultiplier()
	{
        return GetParamInt();
    }

}
