/*
 * Adds one randomly chosen status effect to a character that ascends or is spawn-enchanted in a
 * configured room. TestCharacterTriggerEffect finds the character's room through its spawn point.
 * It then combines the trigger, team, untouchable, room and first-wave checks.
 * ApplyCharacterTriggerEffect picks a status from the list and adds it, with no limit on how often
 * this happens.
 */
using System.Collections;
using System.Collections.Generic;

// adds specified status effect when entering the specified room index
public sealed class RelicEffectAddStatusEffectOnEnterRoomIndex : RelicEffectBase, ICharacterActionRelicEffect, IRelicEffect, IStatusEffectRelicEffect {
	private StatusEffectStackData[] statusEffects = System.Array.Empty<StatusEffectStackData>();

	private int targetRoomIndex;

	/// <summary>
	/// Treated as a flag set: zero matches any team. Otherwise a character matches when its team
	/// shares a bit with this value.
	/// </summary>
	private Team.Type targetTeamType;

	private bool firstWaveOnly;

	public override bool CanShowNotifications => false;

	public override PropDescriptions CreateEditorInspectorDescriptions() {
		PropDescriptions propDescriptions = new PropDescriptions();
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Room Index", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Source Team", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("First Wave Only", "");
		return propDescriptions;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData) {
		base.Initialize(relicState, relicData, relicEffectData);
		statusEffects = relicEffectData.GetParamStatusEffects();
		targetRoomIndex = relicEffectData.GetParamInt();
		targetTeamType = relicEffectData.GetParamSourceTeam();
		firstWaveOnly = relicEffectData.GetParamBool();
	}

	public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		if (relicEffectParams.characterState.IsDestroyed) {
			return false;
		}
		// Stays -1 when the character has no spawn point or no room owner is found, so such a
		// character matches no room index of zero or above.
		int roomIndex = -1;
		SpawnPoint spawnPoint = relicEffectParams.characterState.GetSpawnPoint();
		if (spawnPoint != null) {
			roomIndex = GameObjectUtil.OrNull(spawnPoint.GetRoomOwner())?.GetRoomIndex() ?? (-1);
		}
		bool timingMatches = relicEffectParams.trigger == CharacterTriggerData.Trigger.PostAscension || relicEffectParams.trigger == CharacterTriggerData.Trigger.AfterSpawnEnchant;
		bool teamMatches = targetTeamType == 0 || (targetTeamType & relicEffectParams.characterState.GetTeamType()) != 0;
		bool hasUntouchable = relicEffectParams.characterState.HasStatusEffect("untouchable");
		// With firstWaveOnly set, the effect only fires while the combat phase is Start.
		bool firstWaveOnlyOk = !firstWaveOnly || coreGameManagers.GetCombatManager().GetCombatPhase() == CombatManager.Phase.Start;
		// All five conditions must hold. For example, a character entering room 2 on PostAscension
		// with targetRoomIndex 2 still fails if it has untouchable.
		return timingMatches && teamMatches && !hasUntouchable && roomIndex == targetRoomIndex && firstWaveOnlyOk;
	}

	public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		// Picks one status entry from the battle random stream. A count of zero or less adds one
		// stack.
		int index = RandomManager.Range(0, statusEffects.Length, RngId.Battle);
		int numStacks = ((statusEffects[index].count > 0) ? statusEffects[index].count : 1);
		CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams {
			sourceRelicState = _srcRelicState
		};
		CharacterState characterState = relicEffectParams.characterState;
		// The subtype check is made with null, and a character that fails it gets nothing.
		if (characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(characterState, null)) {
			characterState.AddStatusEffect(statusEffects[index].statusId, numStacks, addStatusEffectParams);
		}
		yield break;
	}

	public StatusEffectStackData[] GetStatusEffects() {
		return statusEffects;
	}
}
