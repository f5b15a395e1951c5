/*
 * Heals the associated character on each trigger by an amount scaled by stacks and by the current
 * room's corruption. It uses the same formula as corrupt poison's damage.
 */
using System.Collections;

[SearchWindowPath(nameof(StatusEffectCategories.Clan))]
public sealed class StatusEffectCorruptRegenState : StatusEffectState {
	public const string StatusId = "corrupt_regen";

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		return(inputTriggerParams.associatedCharacter.GetStatusEffectStacks(GetStatusId()) > 0);
	}

	protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		int stacks = inputTriggerParams.associatedCharacter.GetStatusEffectStacks(GetStatusId());
		// Stacks are read again here, so a character with none left is not healed.
		if (stacks <= 0) {
			yield break;
		}

		RoomState roomState = inputTriggerParams.associatedCharacter.GetCurrentRoom();
		yield return(inputTriggerParams.associatedCharacter.ApplyHeal(GetRegenAmount(stacks, roomState)));
	}

	public override int GetEffectMagnitude(int stacks = 1) {
		if (GetAssociatedCharacter() != null) {
			RoomState roomState = GetAssociatedCharacter().GetCurrentRoom();
			return(GetRegenAmount(stacks, roomState));
		}
		return(0);
	}

	int GetRegenAmount(int stacks, RoomState roomState) {
		// Parameter 1, relic modifier 0, 2 stacks and corruption 3 heal 6.
		int         mult           = roomState.GetCurrentCorruption();
		return((GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType())) * stacks * mult);
	}
}
