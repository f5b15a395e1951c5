/*
 * Grants a configured card upgrade to cards that scale with magic power and reports the bonus it
 * implies. GetModifiedAttackDamage gives the upgrade's bonus damage alone, while
 * GetModifiedMagicPowerDamage also adds each trait's magic power contribution; both return 0 with
 * no upgrade configured.
 */
using System;
using UnityEngine;

public sealed class RoomStateMagicalPowerModifier : RoomStateSpellUpgradeModifier, IRoomStateDamageModifier, IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	public int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers)
	{
		CardUpgradeData paramCardUpgradeData = GetParamCardUpgradeData();
		if (paramCardUpgradeData == null)
		{
			return 0;
		}
		int num = paramCardUpgradeData.GetBonusDamage();
		foreach (CardTraitData traitDataUpgrade in paramCardUpgradeData.GetTraitDataUpgrades())
		{
			// Each trait's state class is built by name through reflection and set up with no
			// card, only to query its additive; bonus damage 2 plus one trait adding 1 returns 3.
			CardTraitState obj = (CardTraitState)Activator.CreateInstance(LansaLix.TypeNameCache.GetType(traitDataUpgrade.GetTraitStateName()));
			obj.Setup(traitDataUpgrade, CardState.None, isTemporaryReplacement: false);
			num += obj.GetMagicPowerAdditive(coreGameManagers.GetCardManager());
		}
		return num;
	}

	public int GetModifiedAttackDamage(Damage.Type damageType, CharacterState attacker, bool requestingForCharacterStats, ICoreGameManagers coreGameManagers)
	{
		CardUpgradeData paramCardUpgradeData = GetParamCardUpgradeData();
		if (paramCardUpgradeData != null)
		{
			return paramCardUpgradeData.GetBonusDamage();
		}
		return 0;
	}

	protected override bool ApplyRoomUpgrade(CardState cardState, CardManager cardManager, RelicManager relicManager)
	{
		// Returns false, leaving the card untouched, for cards that cannot scale or when no
		// upgrade is configured.
		if (cardState.CanScaleWithMagicPower())
		{
			CardUpgradeData paramCardUpgradeData = GetParamCardUpgradeData();
			if (paramCardUpgradeData != null)
			{
				_cardsWeHaveModified.AddUpgradeToCard(cardState, paramCardUpgradeData, cardManager, relicManager);
				return true;
			}
		}
		return false;
	}
}
