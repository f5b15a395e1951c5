/*
 * Just before the hand is discarded at end of turn, upgrades cards in hand when the current moon
 * phase matches the configured phase mask. One template upgrade state is built from the configured
 * upgrade data, and each card in hand is checked against that upgrade's filters. Each card passing
 * all of them gets its own copy of the template, followed by magic power rescaling, text and hand
 * refresh, an enhance effect and a relic notification. TestEffect always passes, so the moon check
 * in ApplyEffect is the only gate.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

///////////////////////////////////////////////////////////////////////////////
// RelicEffect_ApplyCardUpgradeToHandEndOfTurnOnMoon
///////////////////////////////////////////////////////////////////////////////
// RelicEffect for upgrading cards on a trigger
///////////////////////////////////////////////////////////////////////////////
public class RelicEffectApplyCardUpgradeToHandEndOfTurnOnMoon : RelicEffectBase, ITurnPhaseEndTurnPreHandDiscardRelicEffect
{
	private CardUpgradeData cardUpgradeData;

	private bool removeOnDiscard;

	int moonPhaseMask;




	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Card Upgrade", "", null, false),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Remove On Discard", "", null, false),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Active Moon Phases", "Phases when status effect is applied", typeof(PlayerManager.MoonPhase), false),

		};
	}

	public override void Initialize
	(
		RelicState relicState,
		RelicData relicData,
		RelicEffectData relicEffectData
	)
	{
		base.Initialize(relicState, relicData, relicEffectData);


		//
		// Card Upgrade
		//
		cardUpgradeData = relicEffectData.GetParamCardUpgradeData();

		//
		// Remove on Discard
		//       
		removeOnDiscard = relicEffectData.GetParamBool();

		// Treated as a mask of PlayerManager.MoonPhase values, matching the editor field's type,
		// and passed unchanged to CurrentMoonPhaseMatches.
		moonPhaseMask = relicEffectData.GetParamInt2();

	}

	//////////////////////////////////////////
	public bool TestEffect(
		EndTurnPreHandDiscardRelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers)
	{
		return true;
	}

	//////////////////////////////////////////
	public IEnumerator ApplyEffect(
		EndTurnPreHandDiscardRelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers)
	{ 
		CardManager cardManager = coreGameManagers.GetCardManager();
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		PlayerManager playerManager = coreGameManagers.GetPlayerManager();

		// When the phase does not match, the coroutine ends without touching the hand.
		if (playerManager.CurrentMoonPhaseMatches(moonPhaseMask, PlayerManager.MoonPhaseModifierMode.Ignore, -1, coreGameManagers))
		{
			CardUpgradeState cardUpgradeState = new CardUpgradeState();
			cardUpgradeState.Setup(cardUpgradeData, false, false);
			cardUpgradeState.SetRemoveOnDiscard(removeOnDiscard);

			List<CardState> cardStates = cardManager.GetHand(false);

			foreach (CardState cardState in cardStates)
			{
				bool failedFilters = false;

				// A card is skipped as soon as one filter rejects it. An upgrade with no filters
				// accepts every card.
				foreach(CardUpgradeMaskData filter in cardUpgradeState.GetFilters())
				{
					if (!filter.FilterCard(cardState, coreGameManagers.GetRelicManager()))
					{
						failedFilters = true;
						break;

					}

				}

				if (failedFilters)
					continue;


				CardStateModifiers cardStateModifiers = cardState.GetTemporaryCardStateModifiers();

				CardAnimator.CardUpgradeAnimationInfo cardUpgradeAnimationInfo = new CardAnimator.CardUpgradeAnimationInfo
				(
					cardState,
					cardUpgradeState,
					CardPile.None,
					CardPile.DeckPileTop,
					1,
					1
				);
				CardAnimator.DoAddRecentCardUpgrade.Dispatch(cardUpgradeAnimationInfo);

				// The animation gets the template, while the card gets a fresh copy made by Setup,
				// so cards do not share the template instance.
				CardUpgradeState cardUpgradeStateToAdd = new CardUpgradeState();
				cardUpgradeStateToAdd.Setup(cardUpgradeState);

				cardStateModifiers.AddUpgrade(cardUpgradeStateToAdd, null);
				// Called after AddUpgrade so the upgrade just added is among the existing upgrades
				// that get rescaled.
				cardState.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(coreGameManagers);
				cardState.UpdateCardBodyText();

				coreGameManagers.GetCardManager().RefreshCardInHand
				(
					cardState,
					true,
					false,
					false
				);

				// The card may have no UI in hand. In that case the enhance effect is skipped, but
				// the relic is still notified.
				CardUI cardUI = coreGameManagers.GetCardManager().GetCardInHand(cardState);
				if (cardUI != null)
				{
					cardUI?.ShowEnhanceFX();
				}
				NotifyRelicTriggered(relicEffectParams.relicManager);
			}
		}

		yield break;
	}
}
