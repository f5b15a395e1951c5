/*
 * Absorbs one whole non-piercing hit on the attacked character: damage becomes 0 and all of it is
 * reported as blocked.
 */
using LansaLix;
using LansaLix.Logging;

[SearchWindowPath(nameof(StatusEffectCategories.Core))]
public sealed class StatusEffectDamageShieldState : StatusEffectState {
	public const string StatusId = "damage shield";

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		if (inputTriggerParams.attacked == null) {
			Log.Warning(LogGroups.Gameplay, $"{nameof(StatusEffectDamageShieldState)}.OnPreAttacked() attacked character should not be null!");
			return(false);
		}

		// Piercing or zero damage returns false and leaves the output params untouched.
		if (!DamageHelper.IsPiercingDamage(inputTriggerParams.damageSourceCard,
			inputTriggerParams.damageSourceRelic,
			coreGameManagers,
			damageType : inputTriggerParams.damageType)) {
			if (inputTriggerParams.damage > 0) {
				outputTriggerParams.damage        = 0;
				outputTriggerParams.damageBlocked = inputTriggerParams.damage;
				return(true);
			}
		}

		return(false);
	}
}
