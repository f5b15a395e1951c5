/// <summary>
/// When a status effect is removed, returns extra stacks equal to ParamInt times the tracked stat
/// if the status is in this trait's status parameters, and 0 for any other status.
/// GetAdditionalStacks reads the stat with the given preview flag. When it gets both a relic
/// manager and a non-empty status id, it passes the amount through relic modifiers using one shared
/// static StatusEffectStackData. The removal path passes a null relic manager and the effect text
/// passes an empty id, so both shown callers skip relic adjustment. For example, ParamInt 2 and
/// stat 3 give 6.
/// </summary>
public sealed class CardTraitScalingRemoveStatusEffect : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Stacks Per Stat") },
        }.Add(CreateStatValueDataInspectorDescriptions());
    }

    public override int OnStatusEffectRemoved(CharacterState affectedCharacter, CardState thisCard, ICoreGameManagers coreGameManagers, string statusId, int sourceStacks = 0)
    {
        if (GetParamStatusEffectContains(statusId))
        {
            return GetAdditionalStacks(this, statusId, coreGameManagers.GetCardStatistics(), null, false);
        }
        return 0;
    }

    public override bool HasMultiWordDesc()
    {
        return true;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
        if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
        {
            int additionalStacks = GetAdditionalStacks(this, string.Empty, cardStatistics, relicManager, true);
            return string.Format("CardTraitScalingRemoveStatusEffect_CurrentScaling_CardText".Localize(), additionalStacks);
        }
        return string.Empty;
    }

    private int GetAdditionalStacks(CardTraitState thisTrait, string statusId, CardStatistics cardStatistics, RelicManager relicManager, bool forPreviewText)
    {
        CardStatistics.StatValueData statValueData = thisTrait.StatValueData;
        statValueData.forPreviewText = forPreviewText;
        int statValue = cardStatistics.GetStatValue(statValueData);

        int newVal = thisTrait.GetParamInt() * statValue;
        if (relicManager != null && !string.IsNullOrEmpty(statusId))
        {
            stackDataCopy.statusId = statusId;
            stackDataCopy.count = newVal;
            stackDataCopy.count = relicManager.GetStatusEffectStacksModifiedByRelics(stackDataCopy, null, null, true, false);
            newVal = stackDataCopy.count;
        }

        return newVal;
    }

    static StatusEffectStackData stackDataCopy = new();
}
