/*
 * Adds healing to a heal being applied. The amount is a stat-scaled base, floored, plus any Heal
 * upgrades from the card's permanent and temporary modifiers. The effect text picks its layout by
 * whether statistics exist, whether upgrades add healing, and whether the stat is meaningful
 * outside battle.
 */
using UnityEngine;

public class CardTraitScalingHeal : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Healing Per Stat") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamFloat), new PropDescription("Multiplier") },
        }.Add(CreateStatValueDataInspectorDescriptions());
    }

    public override bool HasMultiWordDesc()
    {
        return true;
    }

    public override int OnApplyingHeal(ApplyingHealParameters healParameters, ICoreGameManagers coreGameManagers)
    {
        var thisHealingAmount = GetBaseHealing(coreGameManagers.GetCardStatistics());
        var tempUpgradeHealingAmount = GetExtraHealing();
        return thisHealingAmount + tempUpgradeHealingAmount;
    }

    private int GetBaseHealing(CardStatistics cardStats)
    {
        var perStat = GetParamInt();
        var statValue = cardStats.GetStatValue(StatValueData);
        var multiplier = GetParamFloat();
        // The product is floored. For example, ParamInt 2, stat 3 and ParamFloat 1.5 give 9, while
        // ParamInt 2, stat 5 and ParamFloat 0.25 give 2.5, which floors to 2.
        return Mathf.FloorToInt(perStat * statValue * multiplier);
    }

    private int GetExtraHealing()
    {
        // Starts from 0 and applies the permanent Heal modifiers first, then feeds that result
        // through the temporary modifiers.
        return CardStateModifiers.GetUpgradedStatValue(
            CardStateModifiers.GetUpgradedStatValue(0, CardStateModifiers.StatType.Heal, GetCard().GetCardStateModifiers()),
            CardStateModifiers.StatType.Heal, GetCard().GetTemporaryCardStateModifiers()
        );
    }

    public override string GetCurrentEffectText(CardStatistics cardStats, SaveManager saveManager, RelicManager relicManager)
    {
        var extraHealings = GetExtraHealing();

        if (cardStats == null)
        {
            // Without statistics, only the upgrade healing can be shown, using the out-of-battle
            // text with a highlight tag.
            if (extraHealings > 0)
            {
                return string.Format("CardTraitScalingAddDamage_ExtraHealing_XCostOutsideBattle_CardText".Localize(), extraHealings, "tempUpgradeHighlight");
            }
            else
            {
                return string.Empty;
            }
        }
        else
        {
            int baseHealings = GetBaseHealing(cardStats);

            if (extraHealings > 0)
            {
                // When the tracked stat is not valid outside battle and no battle is active, only
                // the upgrade amount is shown. Otherwise the text receives both the base and the
                // base plus upgrades, for example 3 and 5 when upgrades add 2.
                if (!CardStatistics.GetTrackedValueIsValidOutsideBattle(StatValueData.trackedValue) && !cardStats.GetIsInActiveBattle())
                {
                    return string.Format("CardTraitScalingAddDamage_ExtraHealing_XCostOutsideBattle_CardText".Localize(), extraHealings, "tempUpgradeHighlight");
                }
                else
                {
                    return string.Format("CardTraitScalingHeal_ExtraHealing_CardText".Localize(new LocalizedInteger(baseHealings, baseHealings + extraHealings)), extraHealings, "tempUpgradeHighlight");
                }
            }

            // Hides the text in that same out-of-battle case when there is no base healing.
            if (baseHealings == 0 && !CardStatistics.GetTrackedValueIsValidOutsideBattle(StatValueData.trackedValue) && !cardStats.GetIsInActiveBattle())
            {
                return string.Empty;
            }

            return "CardTraitScalingHeal_CurrentScaling_CardText".Localize(baseHealings);
        }
    }
}
