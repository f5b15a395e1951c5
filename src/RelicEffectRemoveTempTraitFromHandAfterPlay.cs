/*
 * Strips configured temporary traits from cards in hand after a card is played, and from the
 * played card during a special discard. TestEffectOnCardPlayed gates the effect on the played
 * card. ApplyEffectOnCardPlayed then scans the whole hand for each trait, and HandleSpecialDiscard
 * handles discards that a card triggered. All three share TraitDataShouldBeRemoved, whose result
 * depends on the card type and the non-temp-trait flag cached by Initialize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public class RelicEffectRemoveTempTraitFromHandAfterPlay : RelicEffectBase, ICardPlayedRelicEffect, IRelicEffect, IDiscardModifierRelicEffect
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
				new PropDescription("Team", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Traits),
				new PropDescription("Traits", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
				new PropDescription("Remove if Card has Non Temp Trait", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ExcludedTraits),
				new PropDescription("Additional Traits that Trigger", "")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		this._cardType = relicEffectData.GetParamCardType();
		this._sourceTeam = relicEffectData.GetParamSourceTeam();
		this._traits = relicEffectData.GetTraits();
		this._additionalTriggerTraits = relicEffectData.GetExcludedTraits();
		this._removeIfCardHasNonTempTrait = relicEffectData.GetParamBool();
	}

	public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Traits form the outer loop, so a hand card holding two listed traits is visited once per
		// trait and can lose both.
		using (List<CardTraitData>.Enumerator enumerator = this._traits.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				CardTraitData traitData = enumerator.Current;
				using (List<CardState>.Enumerator handEnumerator = coreGameManagers.GetCardManager().GetHand(false).GetEnumerator())
				{
					while (handEnumerator.MoveNext())
					{
						CardState cardState = handEnumerator.Current;
						if (this.TraitDataShouldBeRemoved(traitData, cardState))
						{
							coreGameManagers.GetCardManager().RemoveTemporaryTraitFromCard(cardState, traitData);
						}
					}
				}
			}
		}
		yield break;
	}

	/// <summary>
	/// The effect triggers if the played card qualifies for any trait in either list. The
	/// additional list only triggers; its traits are never removed.
	/// </summary>
	public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		bool result = false;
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
		using (List<CardTraitData>.Enumerator enumerator = this._additionalTriggerTraits.GetEnumerator())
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

	public void HandleSpecialDiscard(DiscardModifierRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Only discards triggered by a card are handled. A trait is removed from the played card
		// only when both the played card and the triggering card qualify for that trait.
		if (relicEffectParams.triggeredByCard)
		{
			using (List<CardTraitData>.Enumerator enumerator = this._traits.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					CardTraitData traitData = enumerator.Current;
					if (this.TraitDataShouldBeRemoved(traitData, relicEffectParams.playedCard) && this.TraitDataShouldBeRemoved(traitData, relicEffectParams.triggeredCard))
					{
						coreGameManagers.GetCardManager().RemoveTemporaryTraitFromCard(relicEffectParams.playedCard, traitData);
					}
				}
			}
		}
	}

	private bool TraitDataShouldBeRemoved(CardTraitData traitData, CardState cardState)
	{
		// A null card or trait is rejected before the trait checks run.
		if (cardState == null || traitData == null)
		{
			return false;
		}
		// A temporary trait always counts. With the bool parameter on, a permanent copy of the
		// trait also qualifies; for example, a card of the matching type with the trait built in.
		bool hasTrait = cardState.HasTemporaryTrait(TypeNameCache.GetType(traitData.GetTraitStateName()));
		if (this._removeIfCardHasNonTempTrait)
		{
			hasTrait |= cardState.HasTrait(TypeNameCache.GetType(traitData.GetTraitStateName()));
		}
		// Champion cards and cards of other types never qualify.
		return cardState != null && traitData != null && !cardState.IsChampionCard() && cardState.GetCardType() == this._cardType && hasTrait;
	}

	private CardType _cardType;

	private Team.Type _sourceTeam;

	private List<CardTraitData> _traits;

	private List<CardTraitData> _additionalTriggerTraits;

	private bool _removeIfCardHasNonTempTrait;
}
