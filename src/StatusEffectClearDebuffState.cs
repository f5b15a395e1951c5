/*
 * Removes every status on the associated character that both displays as negative and implements
 * IDamageStatusEffect, as the corruption and corrupt poison states do. TestTrigger reports whether
 * any such status exists. OnTriggered removes each one entirely and shows notifications. Both read
 * the statuses into a pooled list that is returned when the using scope ends.
 */
using System.Collections;
using LansaLix;

[SearchWindowPath(nameof(StatusEffectCategories.Other))]
public sealed class StatusEffectClearDebuffState : StatusEffectState {
	public const string StatusId = "cleardebuff";

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		// The pooled list is disposed when the method exits, including on the early return.
		using var usingStatusEffectStackList = GenericPools.GetList<CharacterState.StatusEffectStack>(out var statusEffectStacks);
		inputTriggerParams.associatedCharacter.GetStatusEffects(ref statusEffectStacks);
		foreach (var stack in statusEffectStacks) {
			bool isNegative = stack.State.GetDisplayCategory() == StatusEffectData.DisplayCategory.Negative;
			bool isDamageType = stack.State is IDamageStatusEffect;
			if (isNegative && isDamageType) {
				return true;
			}
		}
		return false;
	}

	protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		using var usingStatusEffectStackList = GenericPools.GetList<CharacterState.StatusEffectStack>(out var statusEffectStacks);
		inputTriggerParams.associatedCharacter.GetStatusEffects(ref statusEffectStacks);
		// Walks from the end and removes each match's full count, so no stacks of it remain.
		for (var i = statusEffectStacks.Count - 1; i >= 0; i--) {
			var stack = statusEffectStacks[i];
			bool isNegative = stack.State.GetDisplayCategory() == StatusEffectData.DisplayCategory.Negative;
			bool isDamageType = stack.State is IDamageStatusEffect;
			if (isNegative && isDamageType) {
				// done this way instead because each character instance has their own individual state
				inputTriggerParams.associatedCharacter.RemoveStatusEffect(stack.State.GetStatusId(), stack.Count, new CharacterState.RemoveStatusEffectParams() { showNotification = true }, true);
			}
		}
		yield break;
	}
}
