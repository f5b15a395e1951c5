/*
 * Gives configured status effects to the characters last damaged in the room of a played card.
 * TestEffectOnCardPlayed and ApplyEffectOnCardPlayed both build the same target list through
 * CollectDamageTargets. That method fills a shared targeting struct and resets it afterwards. The
 * test passes only when the list has at least one character. Target lists come from a pool and
 * return to it when the using scope ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;

// gains the specified status effect on damage
public sealed class RelicEffectAddStatusEffectOnDamage : RelicEffectBase, IStatusEffectRelicEffect, ICardPlayedRelicEffect, IRelicEffect {
	private StatusEffectStackData[] statusEffects = System.Array.Empty<StatusEffectStackData>();

	/// <summary>
	/// Built once, given the source relic in Initialize, and then reused for every status added.
	/// </summary>
	private CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams();

	private Team.Type sourceTeam;

	/// <summary>
	/// Shared between calls. CollectDamageTargets resets it before and after use, so no settings
	/// carry from one collection into the next.
	/// </summary>
	private TargetHelper.CollectTargetsData targetsData;

	private bool allowNegative;

	public override bool CanApplyInPreviewMode => true;

	public override PropDescriptions CreateEditorInspectorDescriptions() {
		PropDescriptions propDescriptions = new PropDescriptions();
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects To Apply", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Allow Negative", "");
		return propDescriptions;
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData) {
		base.Initialize(relicState, srcRelicData, relicEffectData);
		sourceTeam = relicEffectData.GetParamSourceTeam();
		statusEffects = relicEffectData.GetParamStatusEffects();
		addStatusEffectParams.sourceRelicState = SourceRelicState;
		allowNegative = relicEffectData.GetParamBool();
	}

	public StatusEffectStackData[] GetStatusEffects() {
		return statusEffects;
	}

	public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		using UsingGenericPoolObject<List<CharacterState>> usingGenericPoolObject = GenericPools.GetList<CharacterState>(out var result);
		CollectDamageTargets(relicEffectParams, ref result, coreGameManagers);
		if (result.Count == 0)
			return false;
		return true;
	}

	public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		using UsingGenericPoolObject<List<CharacterState>> usingGenericPoolObject = GenericPools.GetList<CharacterState>(out var result);
		CollectDamageTargets(relicEffectParams, ref result, coreGameManagers);
		foreach (CharacterState item in result) {
			foreach (StatusEffectStackData statusEffectStackData in statusEffects) {
				// Without allowNegative, a count of zero or less becomes one stack. With it, the
				// count is used as is: -2 stays -2 and 0 stays 0.
				int numStacks = (statusEffectStackData.count > 0 || allowNegative) ? statusEffectStackData.count : 1;
				item.AddStatusEffect(statusEffectStackData.statusId, numStacks, addStatusEffectParams, null, true, false, true, false, false);
			}
		}
		yield break;
	}

	private void CollectDamageTargets(CardPlayedRelicEffectParams relicEffectParams, ref List<CharacterState> damageTargets, ICoreGameManagers coreGameManagers) {
		targetsData.Reset(TargetMode.LastDamagedCharacters);
		targetsData.targetTeamType = sourceTeam;
		targetsData.roomIndex = relicEffectParams.roomIndex;
		targetsData.inCombat = false;
		// In preview mode the collection is flagged as a test.
		targetsData.isTesting = coreGameManagers.GetSaveManager().PreviewMode;
		TargetHelper.CollectTargets(targetsData, coreGameManagers, ref damageTargets);
		// Reset again after collecting, so the stored struct goes back to its plain
		// LastDamagedCharacters state.
		targetsData.Reset(TargetMode.LastDamagedCharacters);
	}
}
