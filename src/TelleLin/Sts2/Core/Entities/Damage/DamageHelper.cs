/*
 * Decides whether a hit ignores armor by checking, in order, a global relic effect, the source
 * card's traits, the source relic's effects and the attacker's status, and returns true at the
 * first match.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TelleLin.Sts2.Core.Models;

namespace TelleLin.Sts2.Core.Entities.Damage;

public static class DamageHelper
{
	public static bool IsPiercingDamage(CardState? sourceDamageCard, RelicState? damageSourceRelic, ICoreGameManagers coreGameManagers, CharacterState? attacker = null, Damage.Type damageType = Damage.Type.Default)
	{
		if (coreGameManagers.GetRelicManager().GetRelicEffect<RelicEffectAllDamageIsPiercing>() != null)
		{
			return true;
		}
		// When no card is given, the attacker's spawner card stands in for it.
		CardState cardState = sourceDamageCard ?? (attacker != null ? attacker.GetSpawnerCard() : null);
		if (cardState != null && cardState.HasTrait<CardTraitIgnoreArmor>())
		{
			return true;
		}
		if (damageSourceRelic != null)
		{
			bool flag = false;
			IReadOnlyList<string> relicEffectStateNamesThatDoPiercingDamage = coreGameManagers.GetAllGameData().GetBalanceData().GetRelicEffectStateNamesThatDoPiercingDamage();
			foreach (IRelicEffect effect in damageSourceRelic.GetEffects())
			{
				// The match uses each effect's runtime class name, so renaming an effect class
				// stops it matching the balance-data list.
				if (IEnumerableUtility.Contains(relicEffectStateNamesThatDoPiercingDamage, effect.GetType().Name))
				{
					flag = true;
					break;
				}
			}
			if (flag)
			{
				return true;
			}
		}
		// The status counts only when no card was given.
		if (sourceDamageCard == null && attacker != null && attacker.HasStatusEffect("piercing"))
		{
			return true;
		}
		return false;
	}
}
