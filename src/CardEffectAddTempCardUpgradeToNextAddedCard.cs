/*
 * Queues a temporary upgrade on the card manager for the next card that gets added. ApplyEffect
 * builds the upgrade state from the upgrade parameter. When the scaling option is AddTargetStats,
 * it replaces the attack and HP values with the stats of a character. The state is then handed to
 * CardManager, which decides which card receives it. TestEffect always passes, so the effect can
 * be played with no targets.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectAddTempCardUpgradeToNextAddedCard : CardEffectBase
{
	/// <summary>
	/// Stored as the raw integer in AdditionalParamInt1; None is 0 and AddTargetStats is 1, which
	/// is the value ApplyEffect compares against.
	/// </summary>
	public enum UpgradeScaling
	{
		None,
		AddTargetStats
	}

	public override bool CanPlayAfterBossDead => false;

	public override bool CanApplyInPreviewMode => false;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData),
				new PropDescription("Card Upgrade")
			},
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt1),
				new PropDescription("Upgrade Scaling", "Optional tweaks to applied upgrade", typeof(UpgradeScaling))
			}
		};
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		return true;
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		CardUpgradeState cardUpgradeState = new CardUpgradeState();
		cardUpgradeState.Setup(cardEffectState.GetParamCardUpgradeData(), skipPersistentData: false, cardEffectParams.isFromHiddenTrigger);
		// Any value other than 1, including 0 or an unlisted number, leaves the upgrade exactly as
		// set up from its data.
		if (cardEffectState.GetAdditionalParamInt1() == 1)
		{
			// Takes the first target when there are targets, and otherwise the caster; with three
			// targets, only targets[0] is used.
			CharacterState characterState = ((cardEffectParams.targets.Count > 0) ? cardEffectParams.targets[0] : cardEffectParams.selfTarget);
			if (characterState != null)
			{
				// Uses unbuffed attack so temporary buffs are not copied. For example, a character
				// with unbuffed attack 5 and max HP 12 gives an upgrade with attack 5 and
				// additional HP 12. If no character is found, the data's values stay.
				cardUpgradeState.SetAttackDamage(characterState.GetUnbuffedAttackDamage());
				cardUpgradeState.SetAdditionalHP(characterState.GetMaxHP());
			}
		}
		coreGameManagers.GetCardManager().AddTempCardUpgradeToNextAddedCard(cardUpgradeState);
		yield break;
	}

	public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
	{
		GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
	}

	public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
	{
		foreach (StatusEffectStackData statusEffectUpgrade in cardEffectData.GetParamCardUpgradeData().GetStatusEffectUpgrades())
		{
			outStatusIdList.Add(statusEffectUpgrade.statusId);
		}
	}
}
