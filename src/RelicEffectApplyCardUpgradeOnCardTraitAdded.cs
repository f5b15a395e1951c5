/*
 * Upgrades a card when one of a configured set of traits is added to it. Initialize reads the
 * trigger traits, the upgrade data and the remove-on-discard flag. OnCardTraitAdded then compares
 * the added trait's state name with each trigger trait. On a match it builds a new upgrade state,
 * dispatches the upgrade animation, adds the upgrade to the card's temporary modifiers, refreshes
 * the card's body text and hand view, and notifies the relic manager.
 */
using System.Collections.Generic;

using UnityEngine;

///////////////////////////////////////////////////////////////////////////////
// RelicEffect_ApplyCardUpgradeOnCardTraitAdded
///////////////////////////////////////////////////////////////////////////////
// RelicEffect for upgrading cards on a trigger
///////////////////////////////////////////////////////////////////////////////
public class RelicEffectApplyCardUpgradeOnCardTraitAdded : RelicEffectBase, IOnCardTraitAddedRelicEffect
{
	private List<CardTraitData> triggerOnTraits;
	
	private CardUpgradeData cardUpgradeData;

	private bool removeOnDiscard;
	
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Traits)] = new PropDescription("Trigger On Traits Added", "", null, false),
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

	public void OnCardTraitAdded
	(
		OnCardTraitAddedRelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers
	)
	{
		// A null trait list means no trait ever matches, so the effect never fires.
		if (triggerOnTraits != null)
		{
			foreach (CardTraitData trait in triggerOnTraits)
			{
				// Traits are matched by state name, so any trait data with the same name counts as
				// a match.
				if (relicEffectParams.cardTraitData.GetTraitStateName() == trait.GetTraitStateName())
				{
					CardStateModifiers cardStateModifiers = relicEffectParams.cardState.GetTemporaryCardStateModifiers();

					// A new upgrade state is built for each trigger, so no two cards share one
					// instance.
					CardUpgradeState cardUpgradeState = new CardUpgradeState();
					cardUpgradeState.Setup(cardUpgradeData, false, false);
					cardUpgradeState.SetRemoveOnDiscard(removeOnDiscard);

					CardAnimator.CardUpgradeAnimationInfo cardUpgradeAnimationInfo = new CardAnimator.CardUpgradeAnimationInfo
					(
						relicEffectParams.cardState,
						cardUpgradeState,
						CardPile.None,
						CardPile.DeckPileTop,
						1,
						1
					);
					CardAnimator.DoAddRecentCardUpgrade.Dispatch(cardUpgradeAnimationInfo);

					cardStateModifiers.AddUpgrade(cardUpgradeState, null);
					
					// Runs after AddUpgrade so the rebuilt text includes the new upgrade.
					relicEffectParams.cardState.UpdateCardBodyText();

					coreGameManagers.GetCardManager().RefreshCardInHand
					(
						relicEffectParams.cardState,
						true,
						false,
						false
					);

					NotifyRelicTriggered(relicEffectParams.relicManager);
					// Stops at the first match, so a name repeated in the trait list still gives
					// only one upgrade per added trait.
					return;
				}
			}
		}
	}
}
