/*
 * Raises any positive hit to at least the target's current HP. TestTrigger rewrites the damage as
 * HP plus the original damage minus one, and OnTriggered shows a notification.
 */
using System.Collections;
using UnityEngine;

[SearchWindowPath("Core")]
public sealed class StatusEffectFragileState : StatusEffectState
{
	public const string StatusId = "fragile";

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		if (inputTriggerParams.damage <= 0)
		{
			return false;
		}
		CharacterState attacked = inputTriggerParams.attacked;
		if (attacked == null)
		{
			return false;
		}
		// Example: 5 HP and 3 incoming damage gives 5 + 2 = 7; 1 incoming damage gives exactly 5.
		outputTriggerParams.damage = attacked.GetHP() + (inputTriggerParams.damage - 1);
		return true;
	}

	protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		CharacterState attacked = inputTriggerParams.attacked;
		if (attacked == null)
		{
			yield break;
		}
		attacked.ShowNotification("StatusEffect_Fragile_NotificationText".Localize());
	}
}
