/*
 * Adds configured status effects to targets whenever corruption is added. Initialize reads the
 * team, target mode, status list and monster-turn flag. ApplyCorruptionAddedEffect gathers targets
 * in the event's room, gives each living target every listed status, and then asks the combat
 * manager to remove dead characters.
 */
using System;
using System.Collections;
using System.Collections.Generic;

// whenever corruption is added, gain specified status effects
public sealed class RelicEffectAddStatusEffectOnCorruptionAdded : RelicEffectBase, ICorruptionRelicEffect, IRelicEffect {
	private StatusEffectStackData[] statusEffects = System.Array.Empty<StatusEffectStackData>();

	/// <summary>
	/// Reused between calls and cleared before each collection, so targets from an earlier event
	/// never carry over.
	/// </summary>
	private List<CharacterState> targets = new List<CharacterState>();

	private Team.Type targetTeam;

	private TargetMode targetMode;

	private bool applyOnlyDuringMonsterTurn;

	public override PropDescriptions CreateEditorInspectorDescriptions() {
		PropDescriptions propDescriptions = new PropDescriptions();
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTargetMode)] = new PropDescription("Target Mode", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Apply Only During Monster Turn", "If true, the status effects will only be applied if corruption is added during the monster turn.");
		return propDescriptions;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData) {
		base.Initialize(relicState, relicData, relicEffectData);
		// A zero team value becomes Heroes | Monsters, so leaving the team unset targets both
		// sides.
		targetTeam = relicEffectData.GetParamSourceTeam() is not 0 ? relicEffectData.GetParamSourceTeam() : Team.Type.Heroes | Team.Type.Monsters; // treat Team None as Both
		targetMode = relicEffectData.GetTargetMode();
		statusEffects = relicEffectData.GetParamStatusEffects();
		applyOnlyDuringMonsterTurn = relicEffectData.GetParamBool();
	}

	public IEnumerator ApplyCorruptionAddedEffect(CorruptionRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		// With the flag set, corruption added in any phase other than MonsterTurn does nothing.
		if (applyOnlyDuringMonsterTurn && coreGameManagers.GetCombatManager().GetCombatPhase() != CombatManager.Phase.MonsterTurn) {
			yield break;
		}
		targets.Clear();
		TargetHelper.CollectTargets(new TargetHelper.CollectTargetsData {
			targetMode = targetMode,
			targetModeHealthFilter = CardEffectData.HealthFilter.Both,
			targetTeamType = targetTeam,
			roomIndex = relicEffectParams.roomIndex,
			inCombat = false,
		},
		coreGameManagers, ref targets);
		CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams() {
			sourceRelicState = _srcRelicState
		};
		foreach (CharacterState target in targets) {
			if (target.IsAlive) {
				foreach (StatusEffectStackData statusEffectStackData in statusEffects) {
					// A count of zero or less still adds a single stack: count 0 gives 1, and
					// count 3 gives 3.
					int numStacks = statusEffectStackData.count > 0 ? statusEffectStackData.count : 1;
					target.AddStatusEffect(statusEffectStackData.statusId, numStacks, addStatusEffectParams);
				}
			}
		}
		// Runs after all statuses are added, so any character that is no longer alive is cleared
		// once the new effects are in place.
		yield return coreGameManagers.GetCombatManager().RemoveDeadCharacters(null);
	}
}
