/// <summary>
/// Reports extra forge count as ParamInt × a tracked stat through ICardTraitForgeCountModifier, and
/// the caller chooses whether to read it in preview mode. The card text shows the same value in
/// preview mode when the statistics allow it.
/// </summary>
public sealed class CardTraitScalingAddForged : CardTraitState, ICardTraitForgeCountModifier {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        var result = new PropDescriptions {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Forged Count Per Stat") }
        };

        return result.Add(CreateStatValueDataInspectorDescriptions());
    }

    public int GetAdditionalForgeCount(CardStatistics cardStatistics, bool forPreviewText)
    {
	    CardStatistics.StatValueData statValueData = StatValueData;
	    statValueData.forPreviewText = forPreviewText;
	    int statValue = cardStatistics.GetStatValue(statValueData);
	    // Example: 1 per stat with stat 4 gives 4. This method reads cardStatistics without a null
	    // check, unlike the text path.
	    return GetParamInt() * statValue;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
	    // The text needs statistics and their approval to display now; otherwise it is empty.
	    if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(this.StatValueData))
	    {
		    return string.Format(LocalizationExtensions.Localize("CardTraitScalingAddForged_CurrentScaling_CardText"), GetAdditionalForgeCount(cardStatistics, true));
	    }
		return string.Empty;
    }
}
