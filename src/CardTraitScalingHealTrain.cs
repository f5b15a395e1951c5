/*
 * Adds healing to train heals equal to ParamInt times the tracked stat times ParamFloat, floored,
 * and shows that amount as card text when the stat should display.
 */
using UnityEngine;

public class CardTraitScalingHealTrain : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Healing Per Stat") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamFloat), new PropDescription("Multiplier") },
        }.Add(CreateStatValueDataInspectorDescriptions());
    }

    public override int OnApplyingTrainHeal(ApplyingHealParameters parameters, ICoreGameManagers coreGameManagers)
    {
        // The stat is read from the game's statistics on every train heal, without preview mode,
        // and the text reads it the same way.
        return GetHealAmount(coreGameManagers.GetCardStatistics());
    }

    private int GetHealAmount(CardStatistics cardStats)
    {
        var perStat = GetParamInt();
        var statValue = cardStats.GetStatValue(StatValueData);
        var multiplier = GetParamFloat();
        // Example: ParamInt 3, stat 2 and ParamFloat 0.5 give 3.0, which is 3, while a stat of 3
        // gives 4.5, which floors to 4.
        return Mathf.FloorToInt(perStat * statValue * multiplier);
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
        if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
        {
            int healAmount = GetHealAmount(cardStatistics);
            return "CardTraitScalingHealTrain_CurrentScaling_CardText".Localize(healAmount);
        }

        return string.Empty;
    }
}
