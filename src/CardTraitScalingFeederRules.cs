/// <summary>
/// Computes additional triggers as ParamInt times the configured tracked statistic, reading the
/// stat without preview mode. It shows that count through a localized text that takes it as an
/// argument. The text is empty when statistics are null or the stat should not display on the card
/// now; for example, ParamInt 1 and a stat of 2 show 2.
/// </summary>
public sealed class CardTraitScalingFeederRules : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Energy Per Stat") },
        }.Add(CreateStatValueDataInspectorDescriptions());
    }

    public int GetAdditionalTriggers(CardStatistics cardStatistics)
    {
        int amount = cardStatistics.GetStatValue(StatValueData);

        return GetParamInt() * amount;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
        if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
        {
            return "CardTraitScalingFeederRules_CurrentScaling_CardText".Localize(GetAdditionalTriggers(cardStatistics));
        }
        return string.Empty;
    }
}
