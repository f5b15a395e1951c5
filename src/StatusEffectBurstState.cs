/*
 * Adds extra triggers to an output count based on burst stacks, then spends one stack each time it
 * fires.
 */
using UnityEngine;
using System.Collections;

[SearchWindowPath(nameof(StatusEffectCategories.Core))]
public sealed class StatusEffectBurstState : StatusEffectState {
	public const string StatusId = "burst";

	public override bool TestTrigger(InputTriggerParams input, OutputTriggerParams output, ICoreGameManagers core) {
		if (input.associatedCharacter != null) {
			int stacks = input.associatedCharacter.GetStatusEffectStacks(GetStatusId());

			// -1 marks an unset count, which becomes one trigger before any bonus is added.
			if (output.count == -1) {
				output.count = 1;
			}

			if (stacks > 0) {
				// Magnitude is parameter + stacks - 1, and the bonus is one less than that.
				// Parameter 1 with 2 stacks gives magnitude 2 and a count of 1 + 1 = 2.
				int bonusTriggers = Mathf.Max(0, GetEffectMagnitude(stacks) - 1);
				output.count += bonusTriggers;
			}

			return(true);
		}

		return(false);
	}

	public override int GetEffectMagnitude(int stacks = 1) {
		return(GetParamInt() + stacks - 1);
	}

	protected override IEnumerator OnTriggered(InputTriggerParams input, OutputTriggerParams output, ICoreGameManagers core) {
		CharacterState associatedCharacter = GetAssociatedCharacter();
		if (associatedCharacter != null) {
			// One stack is removed per firing, with a notification.
			associatedCharacter.RemoveStatusEffect(StatusId, 1, new CharacterState.RemoveStatusEffectParams() { showNotification = true }, true);
		}

		yield break;
	}
}
