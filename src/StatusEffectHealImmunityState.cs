/*
 * Declares "heal immunity" and reports a fixed heal multiplier of 0.
 */
using UnityEngine;

[SearchWindowPath("Core")]
public class StatusEffectHealImmunityState : StatusEffectState
{
	public const string StatusId = "heal immunity";

	public int GetHealMultiplier()
	{
        return 0;
    }

}
