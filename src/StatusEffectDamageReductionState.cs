/*
 * Halves non-piercing damage on the attacked character, rounding up and never going below 1.
 */
using LansaLix;
using UnityEngine;

[SearchWindowPath(nameof(StatusEffectCategories.Core))]
public sealed class StatusEffectDamageReductionState : StatusEffectState {
	public const string StatusId = "titanite";

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		if (inputTriggerParams.attacked == null) {
			LansaLix.Logging.Log.Warning(LansaLix.Logging.LogGroups.Gameplay, $"{nameof(StatusEffectDamageReductionState)}.OnPreAttacked() attacked character should not be null!");
			return(false);
		}

		if (!DamageHelper.IsPiercingDamage(inputTriggerParams.damageSourceCard,
			inputTriggerParams.damageSourceRelic,
			coreGameManagers,
			damageType : inputTriggerParams.damageType)) {
			if (inputTriggerParams.damage > 0) {
				// 7 becomes ceil(3.5) = 4, and 1 stays 1.
				int damageToDealCeiled = Mathf.CeilToInt(0.5f * inputTriggerParams.damage);
				outputTriggerParams.damage = System.Math.Max(damageToDealCeiled, 1);

				// Returns true for any positive non-piercing hit, even when the value is
				// unchanged; damageBlocked is not set.
				return(true);
			}
		}

		return(false);
	}
}
