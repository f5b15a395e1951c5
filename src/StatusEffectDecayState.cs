/*
 * Deals decay damage to the living character that carries it, scaled by that character's current
 * stack count. TestTrigger stores the character and stack count in fields, and OnTriggered reads
 * those fields, so the two must run in that order on the same instance.
 * GetAdditionalStacksToBeRemoved returns 0, so triggering asks for no extra stacks to be removed.
 */
using System.Collections;
using LansaLix;

[SearchWindowPath("Core")]
public sealed class StatusEffectDecayState : StatusEffectState, IDamageStatusEffect
{
	public const string StatusId = "decay";

	private CharacterState associatedCharacter;

	private int stacks;

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		// A missing or dead character clears the stored one, so stacks becomes 0 and the test
		// fails.
		if (inputTriggerParams.associatedCharacter != null && inputTriggerParams.associatedCharacter.IsAlive)
		{
			associatedCharacter = inputTriggerParams.associatedCharacter;
		}
		else
		{
			associatedCharacter = null;
		}
		
		stacks = associatedCharacter?.GetStatusEffectStacks(GetStatusId()) ?? 0;
		return stacks > 0 && associatedCharacter != null;
	}

	protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		CoreSignals.DamageAppliedPlaySound.Dispatch(Damage.Type.Decay);
		yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(GetDamageAmount(stacks), associatedCharacter, new CombatManager.ApplyDamageToTargetParameters
		{
			damageType = Damage.Type.Decay,
			affectedVfx = GetSourceStatusEffectData()?.GetOnAffectedVFX(),
			relicState = inputTriggerParams.suppressingRelic
		});
	}

	public override int GetAdditionalStacksToBeRemoved(int currentStackCount, int currentStacksToBeRemoved)
	{
		return 0;
	}

	public override int GetEffectMagnitude(int stacks = 1)
	{
		return GetDamageAmount(stacks);
	}

	private int GetDamageAmount(int stacks)
	{
		// Example: parameter 3, relic modifier 1 and 4 stacks gives (3 + 1) * 4 = 16 damage.
		return (GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack("decay", GetAssociatedCharacter().GetTeamType())) * stacks;
	}
}
