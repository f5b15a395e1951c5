/*
 * Defines the damage categories and two checks that decide which categories fire on-attacked and
 * on-attacking triggers.
 */
namespace TelleLin.Sts2.Core.Entities.Damage;

public static class Damage
{
	public enum Type
	{
		Default,
		Spikes,
		Poison,
		TowerHeart,
		DirectAttack,
		Splash,
		Trample,
		CorruptPoison,
		Decay,
		Corruption,
		SpellOverflow
	}

	/// <summary>
	/// Only Poison and Spikes return false; every other type, including Default, returns true.
	/// </summary>
	public static bool CheckTypeTriggersOnAttackedStatuses(Type damageType)
	{
		if (damageType != Type.Poison)
		{
			return damageType != Type.Spikes;
		}
		return false;
	}

	public static bool CheckTypeCompatibleWithOnAttackingTrigger(Type damageType)
	{
		return damageType == Type.DirectAttack || damageType == Type.Splash || damageType == Type.Trample;
	}
}
