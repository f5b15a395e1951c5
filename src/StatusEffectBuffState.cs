/*
 * Raises a character's damage by a per-stack amount as stacks are added and lowers it by the same
 * formula as stacks are removed. The per-stack amount is the integer parameter plus the relic
 * manager's modifier for the associated character's team.
 */
using LansaLix.Logging;

[SearchWindowPath(nameof(StatusEffectCategories.Core))]
public sealed class StatusEffectBuffState : StatusEffectState {
	public const string StatusId = "buff";

	/// <summary>
	/// Parameter 2, relic modifier 1 and 3 stacks give 9.
	/// </summary>
	int DamageValue(int stacks) => GetMagnitudePerStack() * stacks;

	public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers) {
		if (character == null) {
			Log.Debug(LogGroups.Gameplay, $"{nameof(StatusEffectBuffState)}.OnStackAdded() could not add buff because a NULL character was provided.");
			return;
		}

		// A zero or negative count changes nothing.
		if (numStacksAdded > 0) {
			character.BuffDamage(DamageValue(numStacksAdded));
		}
	}

	public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers) {
		if (character == null) {
			Log.Debug(LogGroups.Gameplay, $"{nameof(StatusEffectBuffState)}.OnStackRemoved() could not remove buff because a NULL character was provided.");
			return;
		}

		int step = GetParamInt();
		if (numStacksRemoved > 0) {
			character.DebuffDamage(DamageValue(numStacksRemoved));
		}
	}

	public override int GetEffectMagnitude(int stacks = 1) => DamageValue(stacks);
	public override int GetMagnitudePerStack() => GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType());
}
