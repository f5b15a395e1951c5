/*
 * Lowers a card's cost by ParamInt times the tracked stat and keeps the result within the card's
 * cost floor and ceiling; the reduction also appears as card text.
 */
using UnityEngine;

public sealed class CardTraitScalingReduceCost : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Energy Reduction Per Stat") },
        }.Add(CreateStatValueDataInspectorDescriptions());
    }

    public override int GetModifiedCost(int cost, CardState thisCard, CardStatistics cardStats, MonsterManager monsterManager)
    {
        // Example: cost 3, ParamInt 1 and stat 5 give -2, which the clamp lifts to CostFloor. A
        // negative ParamInt raises the cost instead.
        return Mathf.Clamp(cost - GetCostReduction(cardStats), CardState.CostFloor, CardState.CostCeiling);
    }

    private int GetCostReduction(CardStatistics cardStatistics)
    {
        // A null statistics object, or one rejected by OrNull, counts as stat 0, which leaves the
        // cost unchanged apart from clamping.
        int amount = GameObjectUtil.OrNull(cardStatistics)?.GetStatValue(StatValueData) ?? 0;
        return GetParamInt() * amount;
    }

    public override bool HasMultiWordDesc()
    {
        return true;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
        if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
        {
            return "CardTraitScalingReduceCost_CurrentScaling_CardText".Localize(GetCostReduction(cardStatistics));
        }
        return string.Empty;
    }
}
