/*
 * Queues a temporary upgrade for the next drawn card, optionally charging gold for it. The cost is
 * the absolute value of AdditionalParamInt, and 0 means free. TestEffect refuses play when the
 * player has less gold than that cost. ApplyEffect deducts the gold first, waits for that to
 * finish, then builds the upgrade state and passes it to CardManager, which applies it on the next
 * draw.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectAddTempCardUpgradeToNextDrawnCard : CardEffectBase
{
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
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt),
				new PropDescription("Required Gold", "Optional Amount of Coin Needed in Order to Apply Upgrade")
			}
		};
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		// The absolute value makes -10 and 10 both mean a cost of 10. With a cost of 10 and 7
		// gold, this returns false; with cost 0, the gold check is skipped.
		int num = Mathf.Abs(cardEffectState.GetAdditionalParamInt());
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		if (num > 0 && saveManager.GetGold() < num)
		{
			return false;
		}
		return true;
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		// Computed the same way as in TestEffect, so the amount checked is the amount charged.
		int goldCost = Mathf.Abs(cardEffectState.GetAdditionalParamInt());
		if (goldCost > 0)
		{
			// The coroutine waits for the gold change to complete before the upgrade is queued;
			// the negated cost makes the adjustment a deduction.
			yield return coreGameManagers.GetPlayerManager().AdjustGold(-goldCost);
		}
		CardUpgradeState cardUpgradeState = new CardUpgradeState();
		cardUpgradeState.Setup(cardEffectState.GetParamCardUpgradeData(), skipPersistentData: false, cardEffectParams.isFromHiddenTrigger);
		coreGameManagers.GetCardManager().AddTempCardUpgradeToNextDrawnCard(cardUpgradeState);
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
