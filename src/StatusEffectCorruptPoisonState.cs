/*
 * Deals damage each time it triggers, scaled by stacks and by the corruption of the character's
 * current room. TestTrigger requires a living character with stacks and skips turn zero.
 * OnTriggered checks turn zero again, plays the corrupt-poison sound signal and applies the damage
 * through the combat manager. GetEffectMagnitude reports the same figure for display.
 */
using System.Collections;
using LansaLix;
using UnityEngine;

[SearchWindowPath(nameof(StatusEffectCategories.Clan))]
public sealed class StatusEffectCorruptPoisonState : StatusEffectState, IDamageStatusEffect {
	public const string StatusId = "corrupt_poison";

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		CombatManager combatManager = coreGameManagers.GetCombatManager();

		// We avoid the first turn because damage-causing statuses should not trigger on the first turn.
		// this guards against the character being added after turn has been reset
		if (combatManager != null && combatManager.GetTurnCount() == 0) {
			return(false);
		}

		// A null or dead character, or zero stacks, never triggers.
		return(inputTriggerParams.associatedCharacter != null && inputTriggerParams.associatedCharacter.IsAlive && inputTriggerParams.associatedCharacter.GetStatusEffectStacks(GetStatusId()) > 0);
	}

	protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		if (combatManager != null && combatManager.GetTurnCount() == 0) {
			yield break;
		}

		CoreSignals.DamageAppliedPlaySound.Dispatch(Damage.Type.CorruptPoison);
		int stacks = inputTriggerParams.associatedCharacter.GetStatusEffectStacks(GetStatusId());
		RoomState roomState = inputTriggerParams.associatedCharacter.GetCurrentRoom();
		// Parameter 2, relic modifier 0 and 3 stacks in a room with corruption 4 give 2 * 3 * 4 =
		// 24; corruption 0 gives 0.
		int damage = GetDamageAmount(stacks, roomState);
		// The suppressing relic from the input is passed as the relic state, and VFX come from the
		// source data when it exists.
		yield return(coreGameManagers.GetCombatManager().ApplyDamageToTarget(damage, inputTriggerParams.associatedCharacter, new CombatManager.ApplyDamageToTargetParameters() {
			damageType  = Damage.Type.CorruptPoison,
			affectedVfx = GetSourceStatusEffectData()?.GetOnAffectedVFX(),
			relicState  = inputTriggerParams.suppressingRelic
		}));
	}

	public override int GetEffectMagnitude(int stacks = 1) {
		// Without a character, spawn point or room there is no corruption to read, so the
		// magnitude is 0.
		if (GetAssociatedCharacter() != null && GetAssociatedCharacter().GetSpawnPoint() != null && GetAssociatedCharacter().GetCurrentRoom() != null) {
			RoomState roomState = GetAssociatedCharacter().GetCurrentRoom();
			return(GetDamageAmount(stacks, roomState));
		}
		return(0);
	}

	int GetDamageAmount(int stacks, RoomState roomState) {
		// Room corruption multiplies the whole per-stack amount times stacks.
		int mult = roomState.GetCurrentCorruption();
		return((GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType())) * stacks * mult);
	}
}
