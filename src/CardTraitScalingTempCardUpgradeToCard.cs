/*
 * Multiplies every stat of an incoming card upgrade by a factor read from card statistics, so the
 * upgrade grows with a tracked value. OnCardBeingUpgraded asks GetScaleAmount for the factor.
 * GetScaleAmount builds a StatValueData query from the trait's params and multiplies the returned
 * stat value by ParamInt. The attack, HP, cost reduction, heal, size and status effect stacks are
 * then scaled in place on the CardUpgradeState, and the method returns true.
 */
using System;

public sealed class CardTraitScalingTempCardUpgradeToCard : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt)]
                = new PropDescription(name: "Amount Per Stat"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamTrackedValue)]
                = new PropDescription(name: "Tracked Value"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamEntryDuration)]
                = new PropDescription(name: "Entry Duration"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamCardType)]
                = new PropDescription(name: "Card Type"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamSubtype)]
                = new PropDescription(name: "Subtype"),
        };
    }

    public override bool OnCardBeingUpgraded(CardState cardState, CardState upgradingCardSource, CardUpgradeState cardUpgradeState, ICoreGameManagers coreGameManagers)
    {
        _ = coreGameManagers.GetCardManager();
        // For example, ParamInt 2 and a stat value of 3 give a factor of 6, while a stat value of
        // 0 gives 0 and zeroes every scaled stat.
        int scaleAmount = GetScaleAmount(coreGameManagers.GetCardStatistics());

        cardUpgradeState.SetAttackDamage(cardUpgradeState.GetAttackDamage() * scaleAmount);
        cardUpgradeState.SetAdditionalHP(cardUpgradeState.GetAdditionalHP() * scaleAmount);
        cardUpgradeState.SetCostReduction(cardUpgradeState.GetCostReduction() * scaleAmount);
        cardUpgradeState.SetAdditionalHeal(cardUpgradeState.GetAdditionalHeal() * scaleAmount);
        cardUpgradeState.SetAdditionalSize(cardUpgradeState.GetAdditionalSize() * scaleAmount);
        foreach (StatusEffectStackData statusEffectUpgrade in cardUpgradeState.GetStatusEffectUpgrades())
        {
            // Adds count × (scaleAmount − 1) rather than count × scaleAmount. If added stacks sum
            // with the existing count, a 4-stack effect at factor 3 gains 8 stacks, for 12 in
            // total.
            cardUpgradeState.AddStatusEffectUpgradeStacks(statusEffectUpgrade.statusId, statusEffectUpgrade.count * (scaleAmount - 1));
        }
        return true;
    }
    
    private int GetScaleAmount(CardStatistics cardStatistics)
    {
        CardStatistics.StatValueData statData = new CardStatistics.StatValueData
        {
            cardState = GetCard(),
            trackedValue = GetParamTrackedValue(),
            entryDuration = GetParamEntryDuration(),
            cardTypeTarget = GetParamCardType(),
            paramSubtype = GetParamSubtype(),
        };

        int statValue = cardStatistics.GetStatValue(statData);
        return ( GetParamInt() * statValue);
    }
}
