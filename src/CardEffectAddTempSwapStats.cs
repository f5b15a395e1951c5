/*
 * Swaps each target's attack and HP by applying an upgrade of offsets measured from its current
 * stats. For healers, the healer effect's ParamInt stands in for attack. After the upgrade the
 * target is healed by its missing HP. In the non-preview case, when the target came from its
 * spawner card, the same upgrade is also added to that card's temporary modifiers.
 */
using System.Collections;

[SearchWindowPath("Stats")]
public sealed class CardEffectAddTempSwapStats : CardEffectBase
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return PropDescriptions.DisplayNone;
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Requires at least one target.
		return cardEffectParams.targets.Count > 0;
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		foreach (CharacterState target in cardEffectParams.targets)
		{
			int num = target.GetAttackDamage();
			int unbuffedAttackDamage = target.GetUnbuffedAttackDamage();
			CardEffectState healerEffect = target.GetHealerEffect();
			if (healerEffect != null)
			{
				// A healer uses its healer effect's ParamInt in place of attack damage when the
				// new max HP is computed.
				num = healerEffect.GetParamInt();
			}
			int maxHP = target.GetMaxHP();
			// Attack offset is current HP minus unbuffed attack, and the buff offset cancels the
			// existing damage buff. With unbuffed attack 3, a buff of 1 and HP 10, the offsets are
			// 7 and -1, and 3 + 7 gives 10.
			int current = target.GetHP() - unbuffedAttackDamage;
			// Max HP offset is the old attack minus max HP. Attack 4 and max HP 12 give -8, and 12
			// - 8 gives 4.
			int additionalHP = num - maxHP;
			CardUpgradeState upgradeState = new CardUpgradeState();
			upgradeState.Setup();
			upgradeState.SetAttackDamage(current);
			upgradeState.SetAttackDamageBuff(-target.GetDamageBuff());
			upgradeState.SetAdditionalHP(additionalHP);
			yield return target.ApplyCardUpgrade(upgradeState, fromSpawn: false, "");
			// The missing HP is read after the upgrade, so the heal fills the target to its new
			// maximum.
			yield return target.ApplyHeal(target.GetMaxHP() - target.GetHP());
			CardState spawnerCard = target.GetSpawnerCard();
			bool flag = false;
			// The card is linked only when it spawns this target's character data, or spawns no
			// character data at all.
			if (spawnerCard != null && (target.GetSourceCharacterData() == spawnerCard.GetSpawnCharacterData() || spawnerCard.GetSpawnCharacterData() == null))
			{
				flag = true;
			}
			// In preview mode the unit is still changed, but the card is left untouched and no
			// animation is dispatched.
			if (spawnerCard != null && !coreGameManagers.GetSaveManager().PreviewMode && flag)
			{
				CardAnimator.CardUpgradeAnimationInfo param = new CardAnimator.CardUpgradeAnimationInfo(spawnerCard, upgradeState, CardPile.None, CardPile.DeckPileTop);
				CardAnimator.DoAddRecentCardUpgrade.Dispatch(param);
				spawnerCard.GetTemporaryCardStateModifiers().AddUpgrade(upgradeState);
			}
		}
	}
}
