/*
 * At the end of each turn, upgrades every card in hand that carries all of the configured traits.
 * TestEffectEndOfTurn always passes, so ApplyEffectEndOfTurn does its own gating: it acts only for
 * the bottom lane's room and never in preview mode. Each qualifying card gets its own new
 * temporary upgrade built from the configured upgrade data. Each one also gets the animation, text
 * refresh, hand refresh and relic notification, so the relic is notified once per upgraded card.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

///////////////////////////////////////////////////////////////////////////////
// RelicEffect_ApplyCardUpgradeToHandEndOfTurn
///////////////////////////////////////////////////////////////////////////////
// RelicEffect for upgrading cards on a trigger
///////////////////////////////////////////////////////////////////////////////
public class RelicEffectApplyCardUpgradeToHandEndOfTurn : RelicEffectBase, ITurnPhaseEndOfTurnRelicEffect
{
	private List<CardTraitData> triggerOnTraits;
	
	private CardUpgradeData cardUpgradeData;

	private bool removeOnDiscard;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Traits)] = new PropDescription("Upgrade Cards That Have These Traits", "", null, false),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Card Upgrade", "", null, false),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Remove On Discard", "", null, false),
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
		// Traits
		//
		triggerOnTraits = relicEffectData.GetTraits();

		//
		// Card Upgrade
		//
		cardUpgradeData = relicEffectData.GetParamCardUpgradeData();

		//
		// Remove on Discard
		//       
		removeOnDiscard = relicEffectData.GetParamBool();
	}

	//////////////////////////////////////////
	public bool TestEffectEndOfTurn
	(
		EndOfTurnRelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers
	)
	{
		return true;
	}

	//////////////////////////////////////////
	public IEnumerator ApplyEffectEndOfTurn
	(
		EndOfTurnRelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers
	)
	{
		if (relicEffectParams.roomState.GetRoomIndex() != (int) GameUtil.BattleLane.Bottom ||
		    coreGameManagers.GetSaveManager().PreviewMode)
		{
			// Ending here, before any card is touched, leaves the hand unchanged for other rooms
			// and in previews.
			yield break;
		}

		CardManager cardManager = coreGameManagers.GetCardManager();
		List<CardState> cardStates = cardManager.GetHand(false);
		foreach (CardState cardState in cardStates)
		{
			// Counts how many configured traits the card has. The inner break adds at most one per
			// configured trait. With traits A and B, a card with A, A and C scores 1 and is
			// skipped, while a card with A and B scores 2 and is upgraded.
			int matchingTraitCount = 0;
			if (triggerOnTraits != null)
			{
				foreach (CardTraitData trait in triggerOnTraits)
				{
					foreach (CardTraitState cardTrait in cardState.GetTraitStates())
					{
						if (cardTrait.GetTraitStateName() == trait.GetTraitStateName())
						{
							matchingTraitCount += 1;
							break;
						}
					}
				}

				// An empty trait list gives 0 == 0, so every card in hand is upgraded. A list
				// naming the same trait twice needs that trait only once on the card.
				if (matchingTraitCount == triggerOnTraits.Count)
				{
					CardStateModifiers cardStateModifiers = cardState.GetTemporaryCardStateModifiers();
					
					CardUpgradeState cardUpgradeState = new CardUpgradeState();
					cardUpgradeState.Setup(cardUpgradeData, false, false);
					cardUpgradeState.SetRemoveOnDiscard(removeOnDiscard);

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

					cardStateModifiers.AddUpgrade(cardUpgradeState, null);
					
					cardState.UpdateCardBodyText();

					coreGameManagers.GetCardManager().RefreshCardInHand
					(
						cardState,
						true,
						false,
						false
					);

					NotifyRelicTriggered(relicEffectParams.relicManager);
				}
			}
		}
	}
}
