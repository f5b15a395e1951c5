/// <summary>
/// Provides extra card draws equal to ParamInt times the configured tracked statistic, acting as a
/// card draw count modifier. GetAdditionalCards sets forPreviewText on the stat data before reading
/// the stat, so callers choose a preview or a live value; ParamInt 1 with a stat of 4 gives 4
/// cards. The effect text always uses preview mode, and it is empty when statistics are null or the
/// stat should not display now.
/// </summary>
public sealed class CardTraitScalingDrawAdditionalNextTurn : CardTraitState, ICardTraitCardDrawCountModifier
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Num Cards Multiplier") },
        }.Add(CreateStatValueDataInspectorDescriptions());
	}

	public override bool HasMultiWordDesc()
	{
		return true;
	}

	public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
	{
		if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
		{
			return string.Format("CardTraitScalingAddCards_CurrentScaling_CardText".Localize(), GetAdditionalCards(cardStatistics, forPreviewText: true));
		}
		return string.Empty;
	}

	public int GetAdditionalCards(CardStatistics cardStatistics, bool forPreviewText)
	{
		CardStatistics.StatValueData statValueData = StatValueData;
		statValueData.forPreviewText = forPreviewText;
		int statValue = cardStatistics.GetStatValue(statValueData);
		return GetParamInt() * statValue;
	}
}
