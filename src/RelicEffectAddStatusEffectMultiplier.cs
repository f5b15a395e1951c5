/*
 * Scales status effect stacks by a percentage read from the relic data.
 * GetModifiedStatusEffectStacksFromMultiplier changes the stack count itself, while the
 * added-stack hook only reports the relic. OnStatusEffectRemoved adjusts the incoming params in
 * place, but only for stacks that come from an enchant effect or a card upgrade.
 */
using UnityEngine;

// wherever the player gains status effect stacks, multiply the stacks it adds
public sealed class RelicEffectAddStatusEffectMultiplier : RelicEffectBase, IOnStatusEffectAddedRelicEffect, IRelicEffect, IStatusEffectRelicEffect {

	/// <summary>
	/// A percentage, not a factor: 100 leaves counts unchanged and 200 doubles them.
	/// </summary>
	private int multiplier;

	public override bool CanApplyInPreviewMode => true;

	// disable notifications since this occurs regularly (e.g. out of combat it would trigger whenever opening a chest, and clicking on a character)
	public override bool CanShowNotifications => false;

	public override PropDescriptions CreateEditorInspectorDescriptions() {
		PropDescriptions propDescriptions = new PropDescriptions();
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Multiplier", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects", "");
		return propDescriptions;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData) {
		base.Initialize(relicState, relicData, relicEffectData);
		multiplier = relicEffectData.GetParamInt();
	}

	public void OnStatusEffectAddedApplyMultiplier(OnStatusEffectAddedRelicEffectParams relicEffectParams) {
		NotifyRelicTriggered(relicEffectParams.relicManager, relicEffectParams.characterState);
	}

	public void OnStatusEffectAddedApplyAdder(OnStatusEffectAddedRelicEffectParams relicEffectParams) {
		// no op
	}

	public void OnStatusEffectRemoved(OnStatusEffectAddedRelicEffectParams relicEffectParams) {
		bool isFromBlink = relicEffectParams.fromEffectType == typeof(CardEffectEnchant);
		if (relicEffectParams.fromCardUpgrade) {
			isFromBlink = true;
		}
		if (isFromBlink == false) {
			return;
		}
		// Applies the same percentage rule as below and writes the result back into the params.
		// For example, 4 stacks at 150 give (int)6 - 4 = 2, so stacksAdded becomes 6.
		int adjustedAdder = (int)(relicEffectParams.stacksAdded * ((float)multiplier / (100))) - relicEffectParams.stacksAdded;
		relicEffectParams.stacksAdded += adjustedAdder;
		NotifyRelicTriggered(relicEffectParams.relicManager, relicEffectParams.characterState);
	}

	public int GetModifiedStatusEffectStacksFromMultiplier(StatusEffectStackData statusEffectStackData, CharacterState onCharacter) {
		// Cooldown counts pass through unscaled.
		if (statusEffectStackData.statusId == "cooldown") // special hardcoded match
			return statusEffectStackData.count;
		// The float product is truncated toward zero before the original count is subtracted. For
		// count 3 at 150, (int)4.5 = 4, the adder is 1 and the result is 4. The Max turns a result
		// below zero, which a negative multiplier produces, into zero stacks.
		int adjustedAdder = (int)(statusEffectStackData.count * ((float)multiplier / (100))) - statusEffectStackData.count;
		int newStackCount = Mathf.Max(statusEffectStackData.count + adjustedAdder, 0);
		return newStackCount;
	}

	public int GetStatusEffectStacksToAdd(StatusEffectStackData statusEffectStackData, CharacterState onCharacter) {
		return 0; // handled in GetModifiedStatusEffectStacksFromMultiplier
	}

	public StatusEffectStackData[] GetStatusEffects() {
		return _srcRelicEffectData.GetParamStatusEffects();
	}

	public int GetStatusEffectStacksToAddDeferred(StatusEffectStackData statusEffectStackData, CharacterState onCharacter) {
		return 0;
	}
}
