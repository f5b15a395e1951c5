/*
 * Removes configured temporary traits from a card after it is discarded. TestOnCardDiscarded
 * reports whether the discarded card qualifies for any listed trait, and OnCardDiscarded removes
 * each trait it qualifies for. Both use the same predicate over the card type and trait list
 * cached by Initialize.
 */
using System;
using System.Collections.Generic;
using LansaLix;

public class RelicEffectRemoveTempTraitPostDiscard : RelicEffectBase, IOnPostDiscardRelicEffect, IRelicEffect
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType),
				new PropDescription("Card Type", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam),
				new PropDescription("Source Team", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Traits),
				new PropDescription("Traits", "")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		this._cardType = relicEffectData.GetParamCardType();
		this._sourceTeam = relicEffectData.GetParamSourceTeam();
		this._traits = relicEffectData.GetTraits();
	}

	public bool TestOnCardDiscarded(CardPostDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		bool result = false;
		// The loop continues after a match, but any single qualifying trait makes the result true.
		using (List<CardTraitData>.Enumerator enumerator = this._traits.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				CardTraitData traitData = enumerator.Current;
				if (this.TraitDataShouldBeRemoved(traitData, relicEffectParams.cardState))
				{
					result = true;
				}
			}
		}
		return result;
	}

	public void OnCardDiscarded(CardPostDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		using (List<CardTraitData>.Enumerator enumerator = this._traits.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				CardTraitData traitData = enumerator.Current;
				if (this.TraitDataShouldBeRemoved(traitData, relicEffectParams.cardState))
				{
					coreGameManagers.GetCardManager().RemoveTemporaryTraitFromCard(relicEffectParams.cardState, traitData);
				}
			}
		}
	}

	private bool TraitDataShouldBeRemoved(CardTraitData traitData, CardState cardState)
	{
		// Unlike the hand-after-play effect, only temporary traits qualify here. Null cards or
		// traits, champion cards and other card types never do.
		return cardState != null && traitData != null && !cardState.IsChampionCard() && cardState.GetCardType() == this._cardType && cardState.HasTemporaryTrait(TypeNameCache.GetType(traitData.GetTraitStateName()));
	}

	private CardType _cardType;

	private Team.Type _sourceTeam;

	private List<CardTraitData> _traits;
}
