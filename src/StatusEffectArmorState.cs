/*
 * Reduces incoming non-piercing damage using the attacked character's armor stacks, where each
 * stack soaks the integer parameter's worth of damage. A CardTraitModifyArmorOnHit can cap how
 * many stacks count per hit. It is looked for on the associated character's spawner card, or, when
 * that card is null or lacks the trait, among the character's applied card upgrades. TestTrigger
 * writes the reduced damage, the blocked amount and the stack count into the output params and
 * reports whether damage changed.
 */
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath(nameof(StatusEffectCategories.Core))]
public sealed class StatusEffectArmorState : StatusEffectState {
	public const string StatusId = "armor";

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) {
		int stacks = inputTriggerParams.attacked.GetStatusEffectStacks(GetStatusId());
		int originalArmorStacks = stacks;
		// Zero damage exits before any output field is written, so they keep whatever values they
		// arrived with.
		if (inputTriggerParams.damage == 0) {
			return(false);
		}

		outputTriggerParams.damage       = inputTriggerParams.damage;
		// Visual damage takes the unreduced damage; later steps change only damage.
		outputTriggerParams.visualDamage = outputTriggerParams.damage;

		bool hasOverride = false;

		// Piercing damage skips this whole block, so damage stays equal to the input and the
		// method returns false.
		if (!DamageHelper.IsPiercingDamage(inputTriggerParams.damageSourceCard,
			inputTriggerParams.damageSourceRelic,
			coreGameManagers,
			inputTriggerParams.attacker,
			inputTriggerParams.damageType)) {
			// Get armor loss max value from card's trait.
			CharacterState associatedCharacter = GetAssociatedCharacter();
			if (associatedCharacter != null) {
				CardState cardState = associatedCharacter.GetSpawnerCard();
				if (cardState != null && cardState.TryGetTraitState(out CardTraitModifyArmorOnHit trait)) {
					if (trait.GetMaxArmorLossOnHit() > 0) {
						stacks      = Mathf.Min(stacks, trait.GetMaxArmorLossOnHit());
						hasOverride = true;
					}
				} else {
					// we havent found the trait for the card owning this status. lets check incoming upgrades
					IReadOnlyList<CardUpgradeState> cardUpgrades = associatedCharacter.GetAppliedCardUpgrades();
					foreach (CardUpgradeState upgradeState in cardUpgrades) {
						IReadOnlyList<CardTraitData> traitDataUpgrades = upgradeState.GetTraitDataUpgrades();
						foreach (CardTraitData traitDataUpgrade in traitDataUpgrades) {
							// Each upgrade trait is built from its type name and set up with
							// CardState.None only to read its cap; when several upgrades carry
							// one, Mathf.Min keeps the smallest.
							CardTraitState traitState = (CardTraitState)System.Activator.CreateInstance(
								LansaLix.TypeNameCache.GetType(traitDataUpgrade.GetTraitStateName()));
							traitState.Setup(traitDataUpgrade, CardState.None);
							if (traitState is CardTraitModifyArmorOnHit cardTraitModifyArmorOnHit &&  cardTraitModifyArmorOnHit.GetMaxArmorLossOnHit() > 0) {
								stacks      = Mathf.Min(stacks, cardTraitModifyArmorOnHit.GetMaxArmorLossOnHit());
								hasOverride = true;
							}
						}
					}
				}
			}

			// count is the smaller of damage and the possibly capped stacks, so damage 3 against 5
			// stacks gives 3.
			outputTriggerParams.count = GetApplicableStacksCount(stacks, outputTriggerParams.damage);
			// When a cap actually lowered the stacks, the whole hit is absorbed; otherwise every
			// original stack soaks. With parameter 1 and 5 stacks against 8 damage, no cap leaves
			// 8 - 5 = 3, while a cap of 2 leaves 0.
			if (hasOverride && originalArmorStacks > stacks) {
				outputTriggerParams.damage = 0;
			} else {
				outputTriggerParams.damage -= GetDamageSoakAmount(originalArmorStacks);
			}
		}

		outputTriggerParams.damage = Mathf.Max(0, outputTriggerParams.damage);

		outputTriggerParams.damageBlocked = inputTriggerParams.damage - outputTriggerParams.damage ;
		if (hasOverride) {
			// With a cap, the blocked figure is limited to what the capped stacks soak, so the
			// capped example above reports 2 blocked rather than 8.
			outputTriggerParams.damageBlocked = Mathf.Min(outputTriggerParams.damageBlocked, GetDamageSoakAmount(stacks));
		}

		return(inputTriggerParams.damage != outputTriggerParams.damage);
	}

	public override int GetEffectMagnitude(int stacks = 1) => GetDamageSoakAmount(stacks);

	int GetApplicableStacksCount(int stacks, int damage) {
		if (damage <= stacks) {
			return(damage);
		}

		return(stacks);
	}

	int GetDamageSoakAmount(int stacks) => GetParamInt() * stacks;
}
