/// <summary>
/// Computes extra effect applications as ParamInt × a tracked stat. Game logic reads the real value
/// through GetApplyCount, and the card text shows the preview value when the statistics allow it.
/// </summary>
public sealed class CardTraitScalingAddEffectApplications : CardTraitState {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        var result = new PropDescriptions {
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Applications Per Stat") }
		};

		return result.Add(CreateStatValueDataInspectorDescriptions());
	}
    
    public int GetApplyCount(CardStatistics cardStats) {
	    // The real value is read with forPreviewText false.
	    return GetApplyCountImpl(cardStats, false);
    }

    private int GetApplyCountImpl(CardStatistics cardStats, bool forPreviewText)
    {
	    int paramInt = GetParamInt();
	    CardStatistics.StatValueData statValueData = StatValueData;
	    statValueData.forPreviewText = forPreviewText;
	    int statValue = cardStats.GetStatValue(statValueData);
	    // The product is already an int, so FloorToInt does not change it: 2 per stat with stat 3
	    // gives 6.
	    return UnityEngine.Mathf.FloorToInt(paramInt * statValue);
    }

    public override bool HasMultiWordDesc() {
        return true;
    }

    public override string GetCurrentEffectText(CardStatistics cardStats, SaveManager saveManager, RelicManager relicManager) {
        // With no statistics, the text is empty.
        if (cardStats != null) {
	        int additionalApplications = GetApplyCountImpl(cardStats, true);
	        // The count is worked out before the display check, but it is shown only when the
	        // statistics allow.
	        if (!cardStats.GetStatValueShouldDisplayOnCardNow(StatValueData))
	        {
		        return string.Empty;
	        }
	        return LocalizationExtensions.Localize("CardTraitScalingAddEffectApplications_CurrentScaling_CardText", new LocalizedIntegers(additionalApplications));
        }

        return string.Empty;
    }
}
