/*
 * Raises the cost of hand cards of one configured card type by the integer parameter. Cards of
 * other types keep the cost passed in.
 */
using UnityEngine;

public sealed class CardTraitIncreaseCostOfCardsInHand : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = new PropDescriptions
		{
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new("Energy Increase") },
			{
				CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamCardType),
				new("Card Type", "Apply to this type of card in hand.")
			},
		};
		return editorInspectorDescriptions;
	}

	public override int GetHandModifiedCost(int cost, CardState cardStateTrait, CardState cardStateModified, CardStatistics cardStats, MonsterManager monsterManager)
	{
		if (!cardStats.IsCardTypeValid(cardStateModified, GetParamCardType()))
		{
			return cost;
		}
		// For example, a cost of 2 with an increase of 1 becomes 3, then is kept within the card
		// cost floor and ceiling.
		return Mathf.Clamp(cost + GetParamInt(), CardState.CostFloor, CardState.CostCeiling);
	}
}
