/*
 * Adds extra moon phase advancement scaled by a tracked card statistic: each time the moon phase
 * advances, this returns ParamFloat times the stat value rounded to an int, and the card text
 * shows the same amount.
 */
using UnityEngine;

public class CardTraitScalingAdvanceMoonPhase : CardTraitState, IMoonPhaseCardTrait
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamFloat), new PropDescription("Moon Phase Advance Per Stack") },
        }.Add(CreateStatValueDataInspectorDescriptions());
    }

    /// <summary>
    /// The return value is this card's additional advance amount, and the stat is read from the
    /// game's CardStatistics on every call.
    /// </summary>
    public override int OnMoonPhaseAdvanced(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
        return GetAdditionalAdvanceAmount(coreGameManagers.GetCardStatistics());
    }

    private int GetAdditionalAdvanceAmount(CardStatistics cardStatistics)
    {
        var advanceAmount = GetParamFloat();
        var adjustment = cardStatistics.GetStatValue(StatValueData);
        // Mathf.RoundToInt rounds halves to the even integer, so ParamFloat 0.5 with stat 5 gives
        // 2.5, which rounds to 2, while stat 3 gives 1.5, which also rounds to 2.
        var adjustedAmount = Mathf.RoundToInt((float)(advanceAmount * adjustment));
        return adjustedAmount;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
        if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
        {
            // No preview flag is set here, so the text shows the same stat reading that gameplay
            // uses.
            return string.Format("CardTraitScalingAdvanceMoonPhase_CurrentScaling_CardText".Localize(), GetAdditionalAdvanceAmount(cardStatistics));
        }

        return string.Empty;
    }
}
