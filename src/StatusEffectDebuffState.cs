/*
 * Lowers a character's damage by a per-stack amount when stacks are added and raises it by the
 * same formula when stacks are removed. The per-stack amount is the parameter plus the relic
 * modifier for "debuff" on the associated character's team. It is recomputed on every call.
 */
using LansaLix;
using LansaLix.Logging;

[SearchWindowPath("Core")]
public sealed class StatusEffectDebuffState : StatusEffectState
{
	public const string StatusId = "debuff";

	private int DamageValue(int stacks)
	{
		return GetMagnitudePerStack() * stacks;
	}

	public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
	{
		if (character == null)
		{
			Log.Debug(LogGroups.Gameplay, "StatusEffectDebuffState.OnStackAdded() could not add buff because a NULL character was provided.");
		}
		else if (numStacksAdded > 0)
		{
			character.DebuffDamage(DamageValue(numStacksAdded));
		}
	}

	public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers)
	{
		if (character == null)
		{
			Log.Debug(LogGroups.Gameplay, "StatusEffectDebuffState.OnStackRemoved() could not remove buff because a NULL character was provided.");
		}
		else
		{
			GetParamInt();
			if (numStacksRemoved > 0)
			{
				// Example: parameter 2, relic modifier 1 and 3 stacks removed gives BuffDamage(9).
				character.BuffDamage(DamageValue(numStacksRemoved));
			}
		}
	}

	public override int GetEffectMagnitude(int stacks = 1)
	{
		return DamageValue(stacks);
	}

	public override int GetMagnitudePerStack()
	{
		// GetAssociatedCharacter is dereferenced without a check, so it must be set before
		// magnitude is asked for.
		return GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack("debuff", GetAssociatedCharacter().GetTeamType());
	}
}
