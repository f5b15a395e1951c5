/*
 * Grants energy when the card carrying this trait is played: ParamInt × a tracked stat. The energy
 * is added at once or saved for next turn, depending on ParamBool. Discards that are not plays
 * grant nothing. The card text shows the same amount, computed in preview mode.
 */
using System.Collections;

public sealed class CardTraitScalingAddEnergy : CardTraitState {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        var result = new PropDescriptions {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Energy Per Stat") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool), new PropDescription("Next Turn") }
        };

        return result.Add(CreateStatValueDataInspectorDescriptions());
    }
    
    public override IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers) {
        // Only discards that come from playing the card grant energy.
        if (discardCardParams.wasPlayed) {
            CardManager cardManager = coreGameManagers.GetCardManager();
            bool nextTurn = GetParamBool();

            int additionalEnergyFromStatusEffects = GetAdditionalEnergy(coreGameManagers.GetCardStatistics(), false);
            // A zero or negative amount grants nothing, so a negative stat never removes energy.
            if (additionalEnergyFromStatusEffects > 0) {
                // Next-turn energy goes to the combat manager; otherwise it is added to the player
                // at once.
                if (nextTurn) {
                    coreGameManagers.GetCombatManager().ModifyEnergyForNextTurn(additionalEnergyFromStatusEffects);
                }
                else {
                    coreGameManagers.GetPlayerManager().AddEnergy(additionalEnergyFromStatusEffects, false);
                }
            }

        }
        // Nothing waits here, so the coroutine ends on its first step.
        yield break;
    }

    private int GetAdditionalEnergy(CardStatistics cardStatistics, bool forPreviewText)
    {
	    CardStatistics.StatValueData statValueData = StatValueData;
	    statValueData.forPreviewText = forPreviewText;
	    int statValue = cardStatistics.GetStatValue(statValueData);
	    // This result is not floored: 2 per stat with stat 3 gives 6.
	    return GetParamInt() * statValue;
    }
    
    public override bool HasMultiWordDesc() {
        return true;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
	    // The text needs statistics and their approval to display now; otherwise it is empty.
	    if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(this.StatValueData))
	    {
		    return string.Format(LocalizationExtensions.Localize("CardTraitScalingAddEnergy_CurrentScaling_CardText"), GetAdditionalEnergy(cardStatistics, true));
	    }
		return string.Empty;
    }
}
