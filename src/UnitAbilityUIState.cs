/*
 * Snapshot of the values the ability indicator uses, compared by value so a caller can detect when
 * the display needs redrawing. The character-based Create gives NoAbility for a dead unit, and
 * reads the cooldown and silence status effects only for the Cooldown and Disabled states; for
 * other states they stay false and zero.
 */
using System;

/// <summary>
/// A struct to be used by UnitAbilityUI class to check if it has changed. Uses only the parameters
/// that UnitAbilityUI cares about
/// </summary>
public struct UnitAbilityUIState : IEquatable<UnitAbilityUIState>
{
	public readonly CharacterState.UnitAbilityAvailability abilityAvailability;
	public readonly bool hasCooldown;
	public readonly int cooldown;
	public readonly bool isSilenced;

	private UnitAbilityUIState(CharacterState.UnitAbilityAvailability setAbilityAvailability, bool setHasCooldown, int setCooldown, bool setIsSilenced) {
		abilityAvailability = setAbilityAvailability;
		hasCooldown = setHasCooldown;
		cooldown = setCooldown;
		isSilenced = setIsSilenced;
	}

	public static UnitAbilityUIState Create(CharacterState characterState, CombatManager combatManager)
	{
		var setAbilityAvailability = CharacterState.UnitAbilityAvailability.NoAbility;
		if (characterState.IsAlive)
		{
			setAbilityAvailability = characterState.GetUnitAbilityAvailability(combatManager);
		}
		var setHasCooldown = false;
		var setCooldown = 0;
		var setIsSilenced = false;

		if ((setAbilityAvailability == CharacterState.UnitAbilityAvailability.Cooldown) || (setAbilityAvailability == CharacterState.UnitAbilityAvailability.Disabled))
		{
			setHasCooldown = characterState.HasStatusEffect("cooldown");
			// The cooldown value is the number of stacks of the "cooldown" effect. A unit counts
			// as silenced when it has either "silenced" or "muted".
			setCooldown = characterState.GetStatusEffectStacks("cooldown");
			setIsSilenced = (characterState.HasStatusEffect("silenced") || characterState.HasStatusEffect("muted"));
		}

		return new UnitAbilityUIState(setAbilityAvailability, setHasCooldown, setCooldown, setIsSilenced);
	}

	public static UnitAbilityUIState Create(CharacterState.UnitAbilityAvailability setAbilityAvailability, bool setHasCooldown, int setCooldown, bool setIsSilenced)
	{
		return new UnitAbilityUIState(setAbilityAvailability, setHasCooldown, setCooldown, setIsSilenced);
	}

	public bool Equals(UnitAbilityUIState other)
	{
		return abilityAvailability == other.abilityAvailability && cooldown == other.cooldown && isSilenced == other.isSilenced;
	}

	public override bool Equals(object obj)
	{
		return obj is UnitAbilityUIState other && Equals(other);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(abilityAvailability, cooldown, isSilenced);
	}

	public static bool operator ==(UnitAbilityUIState left, UnitAbilityUIState right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(UnitAbilityUIState left, UnitAbilityUIState right)
	{
		return !(left == right);
	}
}
