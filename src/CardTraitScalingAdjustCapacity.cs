/// <summary>
/// Computes a capacity adjustment equal to ParamInt times the value of the configured tracked
/// statistic, and shows that amount as card text. GetAdditionalCapacityAdjustment sets
/// forPreviewText on StatValueData before reading the stat, so callers choose a preview or a live
/// reading; ParamInt 2 with a stat value of 3 gives 6. The effect text always asks for the preview
/// reading, and is empty when statistics are null or the stat should not display on the card now.
/// </summary>
public class CardTraitScalingAdjustCapacity : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Amount per Stat") },
        }.Add(CreateStatValueDataInspectorDescriptions());
    }

    public int GetAdditionalCapacityAdjustment(CardStatistics cardStatistics, bool forPreviewText)
    {
        CardStatistics.StatValueData statValueData = StatValueData;
        statValueData.forPreviewText = forPreviewText;

        int amount = cardStatistics.GetStatValue(statValueData);
        return GetParamInt() * amount;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
        if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
        {
            return string.Format("CardTraitScalingAdjustCapacity_CurrentScaling_CardText".Localize(), GetAdditionalCapacityAdjustment(cardStatistics, true));
        }

        return string.Empty;
    }
}
