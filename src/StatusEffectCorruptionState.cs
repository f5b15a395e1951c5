/*
 * Damages its character on each trigger by the per-stack amount times stacks, with no room
 * multiplier. TestTrigger caches the living character and its stack count in fields, and
 * OnTriggered then uses those fields. The two therefore run as a pair for the same trigger.
 */
using System.Collections;
using UnityEngine;
using LansaLix;

[SearchWindowPath(nameof(StatusEffectCategories.Core))]
public sealed class StatusEffectCorruptionState : StatusEffectState, IDamageStatusEffect {
	public const string StatusId = "corruption";

	/// <summary>
	/// Set by TestTrigger to the living associated character, or to null when it is missing or
	/// dead.
	/// </summary>
	CharacterState associatedCharacter;
	int            stacks;

	/// <summary>
	/// Ordering value 2, compared against other statuses' trigger orders.
	/// </summary>
	public override int GetTriggerOrder() {
		return(2);
	}

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		if (inputTriggerParams.associatedCharacter != null && inputTriggerParams.associatedCharacter.IsAlive) {
			associatedCharacter = inputTriggerParams.associatedCharacter;
		} else {
			associatedCharacter = null;
		}

		stacks = associatedCharacter?.GetStatusEffectStacks(GetStatusId()) ?? 0;

		return(stacks > 0 && associatedCharacter != null);
	}

	protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		CoreSignals.DamageAppliedPlaySound.Dispatch(Damage.Type.Corruption);
		yield return(coreGameManagers.GetCombatManager().ApplyDamageToTarget(
			GetDamageAmount(stacks),
			associatedCharacter,
			new CombatManager.ApplyDamageToTargetParameters() {
				damageType         = Damage.Type.Corruption,
				affectedVfx        = GetSourceStatusEffectData()?.GetOnAffectedVFX(),
				relicState         = inputTriggerParams.suppressingRelic
			}));
	}

	public override int GetEffectMagnitude(int stacks = 1) => GetDamageAmount(stacks);

	/// <summary>
	/// Parameter 1, relic modifier 1 and 3 stacks give 6.
	/// </summary>
	int GetDamageAmount(int stacks) => (GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType())) * stacks;
}
