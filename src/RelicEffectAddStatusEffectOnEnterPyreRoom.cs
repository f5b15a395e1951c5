/*
 * Adds one randomly chosen status effect to a character when it triggers PostAscension inside the
 * pyre room. TestCharacterTriggerEffect filters the character and checks the per-battle cap.
 * ApplyCharacterTriggerEffect picks a status from the list, adds it and counts the activation.
 * numActivations is reset in Initialize, and at the start of each battle only when a cap is set.
 */
using System.Collections;
using System.Collections.Generic;

// adds specified status effect when taking first step into the Pyre room
public sealed class RelicEffectAddStatusEffectOnEnterPyreRoom : RelicEffectBase, ICharacterActionRelicEffect, IRelicEffect, IStatusEffectRelicEffect, ITurnPhaseStartOfBattleRelicEffect {
	private StatusEffectStackData[] statusEffects = System.Array.Empty<StatusEffectStackData>();

	private bool ignoreBosses;

	/// <summary>
	/// Zero or less means no cap, and both the test and the apply then skip the count check.
	/// </summary>
	private int maxActivationsPerBattle;

	private int numActivations;

	public override bool CanShowNotifications => false;

	public override PropDescriptions CreateEditorInspectorDescriptions() {
		PropDescriptions propDescriptions = new PropDescriptions();
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Ignore Bosses?", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Max Activations Per Battle", "");
		return propDescriptions;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData) {
		base.Initialize(relicState, relicData, relicEffectData);
		statusEffects = relicEffectData.GetParamStatusEffects();
		ignoreBosses = relicEffectData.GetParamBool();
		maxActivationsPerBattle = relicEffectData.GetParamInt();
		numActivations = 0;
	}

	public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		// With a cap of 2, for example, the third character that qualifies in a battle is
		// rejected.
		if (maxActivationsPerBattle > 0 && numActivations >= maxActivationsPerBattle) {
			return false;
		}
		// A character without a spawn point never qualifies.
		if (relicEffectParams.characterState.GetSpawnPoint() == null) {
			return false;
		}
		CharacterState characterState = relicEffectParams.characterState;
		if (relicEffectParams.trigger == CharacterTriggerData.Trigger.PostAscension &&
			!characterState.IsDestroyed &&
			characterState.GetCurrentRoom().GetIsPyreRoom() &&
			!characterState.HasStatusEffect("untouchable")
		) {
			if (!ignoreBosses) {
				return true;
			}
			// With ignoreBosses set, minibosses and outer train bosses are excluded. Any other
			// character that passes the checks above qualifies.
			return !characterState.IsMiniboss() && !characterState.IsOuterTrainBoss();
		}
		return false;
	}

	public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		// The cap is checked again inside apply, so apply on its own also stops at the cap.
		if (maxActivationsPerBattle > 0 && numActivations >= maxActivationsPerBattle) {
			yield break;
		}
		// Draws the index from the battle random stream.
		int index = RandomManager.Range(0, statusEffects.Length, RngId.Battle);
		// A count of zero or less adds one stack.
		int numStacks = ((statusEffects[index].count > 0) ? statusEffects[index].count : 1);
		CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams {
			sourceRelicState = _srcRelicState
		};
		CharacterState characterState = relicEffectParams.characterState;
		if (characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(characterState, null)) {
			characterState.AddStatusEffect(statusEffects[index].statusId, numStacks, addStatusEffectParams);
			// Counted only when the status is actually added, so a character that fails the
			// subtype check does not use up an activation.
			numActivations++;
		}
		yield break;
	}

	public StatusEffectStackData[] GetStatusEffects() {
		return statusEffects;
	}
	
	public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		// Returns true only when a cap exists, since without one the counter is never read.
		return maxActivationsPerBattle > 0;
	}

	public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		numActivations = 0;
		yield break;
	}
}
