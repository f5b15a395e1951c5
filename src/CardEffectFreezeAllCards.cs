/*
 * Adds the freeze trait as a temporary trait to each hand card that passes an optional card
 * filter, then refreshes each changed card in the hand.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Cards")]
public sealed class CardEffectFreezeAllCards : CardEffectBase, ICardEffectStatuslessTooltip
{
	public override bool CanPlayAfterBossDead
	{
		get
		{
			return false;
		}
	}

	public override bool CanApplyInPreviewMode
	{
		get
		{
			return false;
		}
	}

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardFilter),
				new PropDescription("Card Filter", "", null, false)
			}
		};
	}

	/// <summary>
	/// The effect is always playable, even with an empty hand, in which case applying it does
	/// nothing.
	/// </summary>
	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		return true;
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		CardManager cardManager = coreGameManagers.GetCardManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		if (cardManager.GetHand(false).Count > 0)
		{
			CardUpgradeMaskData paramCardFilter = cardEffectState.GetParamCardFilter();
			// A single freeze trait object is built once and added to every matching card.
			CardTraitData cardTraitData = new CardTraitData();
			cardTraitData.Setup("CardTraitFreeze");
			foreach (CardState cardState in cardManager.GetHand(false))
			{
				// A null filter lets every card in the hand through.
				if (paramCardFilter == null || paramCardFilter.FilterCard(cardState, relicManager))
				{
					cardState.AddTemporaryTrait(cardTraitData, coreGameManagers, false);
					// Each card is refreshed right after its trait is added, so the hand display
					// matches its new state.
					cardManager.RefreshCardInHand(cardState, false, false, false);
				}
			}
		}
		yield break;
	}

	public string GetTooltipBaseKey(CardEffectState cardEffectState)
	{
		return "CardEffectFreezeCard";
	}

	public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
	{
		return 0;
	}
}
