/*
 * Rerolls the cost of each non-champion card as it is drawn. ApplyEffectOnCardDrawn reads the min,
 * max and bias flag from the effect data cached by Initialize, and draws a random cost from the
 * Battle RNG stream. It keeps any existing discount, then attaches a temporary upgrade whose cost
 * reduction moves the card from its current cost to the rolled one.
 */
using System;
using UnityEngine;

public sealed class RelicEffectRandomCardCostOnDraw : RelicEffectBase, ICardDrawnRelicEffect, IRelicEffect
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMinInt),
				new PropDescription("Min Cost", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMaxInt),
				new PropDescription("Max Cost", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
				new PropDescription("Special Volatile Gauge Bias", "If using special Volatile Guage bias, make values 1 and 2 twice as likely as the other numbers")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		this._relicEffectData = relicEffectData;
	}

	public bool ApplyEffectOnCardDrawn(CardDrawnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		CardState cardState = relicEffectParams.cardState;
		if (cardState != null && !cardState.IsChampionCard())
		{
			int costWithoutAnyModifications = cardState.GetCostWithoutAnyModifications();
			int cost = cardState.GetCost(coreGameManagers.GetCardStatistics(), coreGameManagers.GetMonsterManager(), coreGameManagers.GetRelicManager(), null);
			// This is negative when other effects have lowered the card's cost; for example, base
			// cost 3 now costing 2 gives -1.
			int costModification = cost - costWithoutAnyModifications;
			int newCost = 0;
			if (this._relicEffectData.GetParamBool())
			{
				// With the bias flag on, the draw range is widened by two and the top two values
				// are folded back onto 1 and 2, which gives those costs extra chances. For
				// example, with max 3 a draw of 3 becomes 1 and a draw of 4 becomes 2.
				newCost = RandomManager.Range(this._relicEffectData.GetParamMinInt(), this._relicEffectData.GetParamMaxInt() + 2, RngId.Battle, false);
				if (newCost >= this._relicEffectData.GetParamMaxInt())
				{
					newCost = 1 + (newCost - this._relicEffectData.GetParamMaxInt());
				}
			}
			else
			{
				newCost = RandomManager.Range(this._relicEffectData.GetParamMinInt(), this._relicEffectData.GetParamMaxInt(), RngId.Battle, false);
			}
			// A full cost reduction forces zero. Otherwise only a discount is carried onto the
			// rolled cost, floored at zero: a roll of 4 with -1 becomes 3, and a roll of 0 stays
			// 0. A cost increase is not carried over.
			if (cardState.GetTemporaryCardStateModifiers().HasFullCostReduction() | cardState.GetCardStateModifiers().HasFullCostReduction())
			{
				newCost = 0;
			}
			else if (costModification < 0)
			{
				newCost = Mathf.Max(newCost + costModification, 0);
			}
			if (newCost != cost)
			{
				CardUpgradeState cardUpgradeState = new CardUpgradeState();
				cardUpgradeState.Setup();
				// The reduction is the current cost minus the target, so it is negative when the
				// roll is higher. For example, cost 2 and new cost 3 give -1, which raises the
				// cost by one.
				cardUpgradeState.SetCostReduction(cost - newCost);
				// The upgrade goes into the temporary modifiers and is flagged to be removed on
				// discard, so the rolled cost lasts only until the card is discarded.
				cardUpgradeState.SetRemoveOnDiscard(true);
				cardState.GetTemporaryCardStateModifiers().AddUpgrade(cardUpgradeState, null);
				cardState.UpdateCardBodyText(null);
			}
			// True is returned for every non-champion card, even when the cost did not change. A
			// null card or a champion card returns false.
			return true;
		}
		return false;
	}

	private RelicEffectData _relicEffectData;
}
