/*
 * Applies a configured upgrade to the card being played, either once or once per point of that
 * card's last forge amount. ApplyEffect checks the upgrade data and the played card, then picks a
 * batch count from the scaling value in AdditionalParamInt1 and tries the upgrade that many times.
 * Card text, the hand view and an enhance effect are refreshed only if at least one try succeeded.
 * The static tooltip helper lists status ids from the same upgrade data.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections.Generic;

[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectAddUpgradeToCurrentCard : CardEffectBase
{
	/// <summary>
	/// These values are stored in AdditionalParamInt1; any other value leaves the batch count at
	/// zero, so nothing is applied.
	/// </summary>
	public enum UpgradeScaling
	{
		ApplyUpgradeOnce = 0,
		ApplyUpgradePerForgePoint,
	}

	public override bool CanPlayAfterBossDead => true;
	public override bool CanApplyInPreviewMode { get { return false; } }

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions() {
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData), new PropDescription("Card Upgrade", "") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt1), new PropDescription("Upgrade Scaling", "", typeof(UpgradeScaling)) }
		};
	}

	public bool IsUpgradeScalingPerForgePoint(CardEffectState cardEffectState)
	{
		return cardEffectState.GetAdditionalParamInt1() == (int)UpgradeScaling.ApplyUpgradePerForgePoint;
	}

	public override System.Collections.IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		CardUpgradeData cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
		if (cardUpgradeData == null)
		{
			Log.Error(LogGroups.Gameplay, "[CardEffectAddUpgradeToCurrentCard]: No CardUpgradeData found in CardEffectState " + cardEffectState.GetParentCardState()?.GetAssetName());
			yield break;
		}

		CardState sourceCard = cardEffectParams.playedCard;
		if (sourceCard == null)
		{
			yield break;
		}

		var cardManager = coreGameManagers.GetCardManager();
		// This stays 0 for scaling values the switch doesn't handle, so the loop below does not
		// run.
		int numApplyBatches = 0;
		var upgradeScaling = (UpgradeScaling)cardEffectState.GetAdditionalParamInt1();

		switch (upgradeScaling)
		{
			case UpgradeScaling.ApplyUpgradeOnce:
				numApplyBatches = 1;
				break;
			case UpgradeScaling.ApplyUpgradePerForgePoint:
				// If the last forged amount is 3, the upgrade is tried three times; if it is 0, it
				// is not tried at all.
				numApplyBatches = sourceCard.GetLastForgedAmount();
				// The warning is only logged; the upgrade is still applied once per forge point.
				if (!cardUpgradeData.GetSkipDefaultStatusEffectNotif())
				{
					Log.Warning(LogGroups.Gameplay, $"[CardEffectAddUpgradeToCurrentCard]: Card {sourceCard.GetAssetName()} is applying upgrade {cardUpgradeData.GetAssetKey()} that should have 'SkipDefaultStatusEffectNotif' toggled but doesnt.");
				}
				break;
		}

		bool anyStatusEffectUpgradesApplied = false;
		for (int i = 0; i < numApplyBatches; i++)
		{
			// Only the boolean result matters here, because it decides whether the card is
			// refreshed; the out value is discarded.
			if (CardUpgradeHelper.TryApplyUpgradeToCard(sourceCard, null, cardUpgradeData, false, cardEffectParams.isFromHiddenTrigger, coreGameManagers, out var _))
			{
				anyStatusEffectUpgradesApplied = true;
			}
		}

		if (anyStatusEffectUpgradesApplied)
		{
			// The body text is rebuilt before the hand card is refreshed so the refreshed view
			// shows it. The null-conditional call skips the effect when no hand UI is returned.
			sourceCard.UpdateCardBodyText();
			cardManager.RefreshCardInHand(sourceCard);

			var cardUI = cardManager.GetCardInHand(sourceCard);
			cardUI?.ShowEnhanceFX();
		}
	}

	public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
	{
		GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
	}

	public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
	{
		// Each status id from the upgrade's status effect upgrades is appended. The list is not
		// cleared, so ids add to what the caller already holds, duplicates included.
		var upgrade = cardEffectData.GetParamCardUpgradeData();
		var statusEffectUpgrades = upgrade.GetStatusEffectUpgrades();
		foreach (var statusEffectStackData in statusEffectUpgrades)
		{
			outStatusIdList.Add(statusEffectStackData.statusId);
		}
	}
}
