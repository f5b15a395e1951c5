/*
 * Adds damage to a character when mass stacks arrive and subtracts the same amount per stack when
 * stacks leave. The per-stack amount is the status parameter plus a relic modifier for the
 * character's team.
 */
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[SearchWindowPath("Core")]
public sealed class StatusEffectMassState : StatusEffectState
{
	public const string StatusId = "mass";

	/// <summary>
	/// Example: a parameter of 2 with a relic bonus of 1 gives 3 per stack, so adding 4 stacks
	/// raises damage by 12.
	/// </summary>
	private int DamageValue(int stacks)
	{
		return GetMagnitudePerStack() * stacks;
	}

	public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
	{
		if (character == null)
		{
			Log.Debug(LogGroups.Gameplay, "StatusEffectMassState.OnStackAdded() could not add mass because a NULL character was provided.");
		}
		else if (numStacksAdded > 0)
		{
			character.BuffDamage(DamageValue(numStacksAdded), null, fromStatusEffect: true);
		}
	}

	public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers)
	{
		if (character == null)
		{
			Log.Debug(LogGroups.Gameplay, "StatusEffectMassState.OnStackRemoved() could not remove mass because a NULL character was provided.");
			return;
		}
		_ = GetParamInt();
		if (numStacksRemoved > 0)
		{
			character.DebuffDamage(DamageValue(numStacksRemoved), null, fromStatusEffect: true);
		}
	}

	public override int GetEffectMagnitude(int stacks = 1)
	{
		return DamageValue(stacks);
	}

	public override int GetMagnitudePerStack()
	{
		// Reads the associated character's team, so that character must be set before the
		// magnitude is queried.
		return GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType());
	}
}
