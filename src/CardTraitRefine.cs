/*
 * Holds a smelting bonus in the integer parameter. GetTotalRefineBonus sums refine bonuses from
 * the card's permanent and temporary upgrades and from its refine trait states, and the card text
 * shows that total. A shared list of counted trait data stops one data object from adding its
 * bonus twice when it appears both in an upgrade and as a trait state.
 */
using System.Collections.Generic;
using LansaLix;

public sealed class CardTraitRefine : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = new PropDescriptions
		{
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new("Refine Bonus", "Additional forge/ember gained when this card is Smelted.") },
		};
		return editorInspectorDescriptions;
	}

	public int GetRefineAmount()
	{
		return GetParamInt();
	}

	public override string GetCardTooltipText()
	{
		return "CardTraitRefine_TooltipText".Localize();
	}

	public override string GetCardTooltipId()
	{
		return "CardTraitRefine";
	}

	public override string GetCardText()
	{
		string text = LocalizeTraitKey("CardTraitRefine_CardText");
		// The total covers the whole card, so the text shows every refine source, not just this
		// trait's parameter.
		return $"{text} <b>{GetTotalRefineBonus(GetCard())}</b>";
	}

	public override string GetCardTooltipTitle()
	{
		return LocalizeTraitKey("CardTraitRefine_TooltipTitle");
	}

	public int GetTotalRefineBonus(CardState cardState)
	{
		int num = 0;
		// Modifiers are read first so they fill this list. The trait-state loop then skips any
		// data already counted.
		List<CardTraitData> countedTraitData = new List<CardTraitData>();
		num += GetRefineFromModifiers(cardState.GetCardStateModifiers(), countedTraitData);
		num += GetRefineFromModifiers(cardState.GetTemporaryCardStateModifiers(), countedTraitData);
		foreach (CardTraitState traitState in cardState.GetTraitStates())
		{
			if (traitState is CardTraitRefine cardTraitRefine)
			{
				CardTraitData cardTraitData = cardTraitRefine.GetCardTraitData();
				// A refine trait state whose data object was already counted through an upgrade
				// adds nothing. Trait states with null data are skipped.
				if (cardTraitData != null && !countedTraitData.Contains(cardTraitData))
				{
					countedTraitData.Add(cardTraitData);
					num += cardTraitRefine.GetRefineAmount();
				}
			}
		}
		return num;
	}

	/// <summary>
	/// Null modifiers or a null upgrade list yield 0. Entries match by trait state name, and every
	/// match is both added and recorded in the shared list.
	/// </summary>
	private static int GetRefineFromModifiers(CardStateModifiers modifiers, List<CardTraitData> countedTraitData)
	{
		int num = 0;
		if (modifiers == null)
		{
			return num;
		}
		List<CardUpgradeState> cardUpgrades = modifiers.GetCardUpgrades();
		if (cardUpgrades == null)
		{
			return num;
		}
		foreach (CardUpgradeState item in cardUpgrades)
		{
			foreach (CardTraitData traitDataUpgrade in item.GetTraitDataUpgrades())
			{
				if (traitDataUpgrade.GetTraitStateName() == typeof(CardTraitRefine).Name)
				{
					countedTraitData.Add(traitDataUpgrade);
					num += traitDataUpgrade.GetParamInt();
				}
			}
		}
		return num;
	}
}
