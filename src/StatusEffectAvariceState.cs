/*
 * Adjusts the player's gold when a positive-damage hit lands as a direct attack, a trample, or
 * from a unit-ability card, scaled by the attacker's stacks of this status. TestTrigger only
 * decides whether to fire and passes damage through unchanged. OnTriggered repeats the same
 * checks, logs warnings for a missing character or player manager, shows a notification and yields
 * the gold adjustment. Attackers in preview mode are ignored in both.
 */
using System.Collections;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[SearchWindowPath(nameof(StatusEffectCategories.Core))]
public sealed class StatusEffectAvariceState : StatusEffectState {
	public static string StatusId = "avarice";

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		if (inputTriggerParams.attacked == null) {
			return(false);
		}

		if (inputTriggerParams.attacker == null) {
			return(false);
		}

		// Previewed attacks skip the gold change entirely.
		if (inputTriggerParams.attacker.PreviewMode) {
			return(false);
		}

		// Damage passes through unchanged; this status only observes the hit.
		outputTriggerParams.damage = inputTriggerParams.damage;

		// Zero damage attacks should not trigger avarice, ex.  Servants Attack being negated by Dampening
		if (inputTriggerParams.damage > 0) {
			if (inputTriggerParams.damageType == Damage.Type.DirectAttack || inputTriggerParams.damageType == Damage.Type.Trample) {
				return(true);
			}

			if (inputTriggerParams.damageSourceCard != null && inputTriggerParams.damageSourceCard.IsUnitAbility()) {
				return(true);
			}
		}

		return(false);
	}

	protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		if (inputTriggerParams.attacked == null) {
			Log.Warning(LogGroups.Gameplay, $"{nameof(StatusEffectAvariceState)}.{nameof(OnTriggered)}() attacked character should not be null!");
			yield break;
		}

		if (inputTriggerParams.attacker == null) {
			Log.Warning(LogGroups.Gameplay, $"{nameof(StatusEffectAvariceState)}.{nameof(OnTriggered)}() attacker character should not be null!");
			yield break;
		}

		if (coreGameManagers.GetPlayerManager() == null) {
			Log.Warning(LogGroups.Gameplay, $"{nameof(StatusEffectAvariceState)}.{nameof(OnTriggered)}() playerManager should not be null!");
			yield break;
		}

		if (inputTriggerParams.attacker.PreviewMode) {
			yield break;
		}

		// Zero damage attacks should not trigger avarice, ex.  Servants Attack being negated by Dampening
		if (inputTriggerParams.damage > 0) {
			// Mirrors the qualifying conditions in TestTrigger.
			if (inputTriggerParams.damageType == Damage.Type.DirectAttack || inputTriggerParams.damageType == Damage.Type.Trample ||
				(inputTriggerParams.damageSourceCard != null && inputTriggerParams.damageSourceCard.IsUnitAbility())) {
				int stackCount      = inputTriggerParams.attacker.GetStatusEffectStacks(StatusId);
				int goldDecrease    = GetEffectMagnitude(stackCount);
				// The base magnitude for the attacker's stacks is passed through the save
				// manager's gold adjustment before use, and the notification shows its absolute
				// value so the text carries no sign.
				int modifiedAmount  = coreGameManagers.GetSaveManager().GetAdjustedGoldAmount(goldDecrease);

				inputTriggerParams.attacker.ShowNotification(GetNotificationKey().Localize(new LocalizedIntegers(Mathf.Abs(modifiedAmount))),
					PopupNotificationUI.Source.General);

				// The player manager's gold adjustment is yielded as the last step, after the
				// notification is shown.
				yield return coreGameManagers.GetPlayerManager().AdjustGold(modifiedAmount);
			}
		}
	}

	string GetNotificationKey() => "HudNotification_TreasureHeroTriggered";
}
