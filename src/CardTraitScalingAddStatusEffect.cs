/// <summary>
/// Adds extra stacks to status effects as they are applied: ParamInt × a tracked stat. ParamInt2 is
/// read as a StatusEffectFilter and picks which effects qualify: ids in the param list,
/// propagatable effects subject to their hero and monster exclusions, or horde only. ParamBool
/// limits the bonus to applications whose source stacks are 0. OnStatusEffectApplied returns the
/// extra stacks, or 0 when nothing qualifies. The card text uses the same count in preview mode,
/// multiplied by the StackMultiplier of any CardTraitJuice traits on the card.
/// </summary>
public sealed class CardTraitScalingAddStatusEffect : CardTraitState {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        var result = new PropDescriptions {
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Stacks Per Stat") },
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt2), new PropDescription("Status Effect Filter", "Which Status Effects can be affected", typeof(StatusEffectFilter)) },
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamStatusEffects), new PropDescription("Affected Status Effects", "Only status effects in this list will be affected\n\nNote: Only valid if 'Status Effect Filter = AnyInStatusEffectParamList'") },
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool), new PropDescription("Only Apply if Source Stacks 0", "Only applies the scaling if the incoming status effect stacks are 0.") }
		};

		return result.Add(CreateStatValueDataInspectorDescriptions());
	}
	
	/// <summary>
	/// Stored as the int in ParamInt2, so these numeric values must not change.
	/// </summary>
	public enum StatusEffectFilter {
		AnyInStatusEffectParamList = 0,
		AnyFlaggedIsPropagatable = 1,
		HordeOnly = 2
	}

	public override int OnStatusEffectApplied(CharacterState affectedCharacter, CardState thisCard, ICoreGameManagers coreGameManagers, string statusId, int sourceStacks = 0) {
		CardStatistics cardStats = coreGameManagers.GetCardStatistics();
		StatusEffectManager statusEffectManager = coreGameManagers.GetStatusEffectManager();
		bool onlyApplyIfZero = GetParamBool();
		StatusEffectFilter statusEffectFilter = (StatusEffectFilter) GetParamInt2();

		// Example: with the flag set, an application carrying 3 source stacks gets nothing, while
		// one carrying 0 gets the full bonus.
		if (onlyApplyIfZero && sourceStacks != 0)
		{
			return 0;
		}
		
		switch (statusEffectFilter)
		{
			case StatusEffectFilter.AnyInStatusEffectParamList:
				// Only ids in the trait's status-effect list qualify under this filter.
				if (GetParamStatusEffectContains(statusId))
				{
					return GetAdditionalStacks(this, statusId, cardStats, null, false);
				}
				break;
			case StatusEffectFilter.AnyFlaggedIsPropagatable:
				StatusEffectData statusData = statusEffectManager.GetStatusEffectDataById(statusId);
				// An unknown id returns no data and falls through to 0.
				if (statusData != null && statusData.IsPropagatable())
				{
					// The effect's own exclusion flags block the bonus for hero or monster targets
					// as they request.
					if (statusData.GetExcludeHeroPropagation() && affectedCharacter.GetTeamType() == Team.Type.Heroes)
					{
						return 0;
					}

					if (statusData.GetExcludeMonsterPropagation() && affectedCharacter.GetTeamType() == Team.Type.Monsters)
					{
						return 0;
					}

					return GetAdditionalStacks(this, statusId, cardStats, null, false);
				}
				break;
			case StatusEffectFilter.HordeOnly:
				// Matches the literal id, so only horde applications are boosted.
				if (statusId == "horde")
				{
					return GetAdditionalStacks(this, statusId, cardStats, null, forPreviewText: false);
				}
				break;
		}
		// Any filter that doesn't match adds no stacks.
		return 0;
	}
	
	public override bool HasMultiWordDesc() {
		return true;
	}

	public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
	{
        if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(this.StatValueData))
        {
	        int additionalStacks = GetAdditionalStacks(this, string.Empty, cardStatistics, relicManager, true);
	        // The value 2 is HordeOnly, which uses the spawn wording of the text.
	        if (GetParamInt2() == 2)
	        {
		        return string.Format(LocalizationExtensions.Localize("CardTraitScalingAddStatusEffectSpawn_CurrentScaling_CardText"), additionalStacks);    
	        }
            return string.Format(LocalizationExtensions.Localize("CardTraitScalingAddStatusEffect_CurrentScaling_CardText"), additionalStacks);
        }

        return string.Empty;
    }
    
    /// <summary>
    /// A single static buffer is shared by every instance and overwritten on each relic query, so
    /// its contents are valid only during that call.
    /// </summary>
    private static StatusEffectStackData stackDataCopy = new StatusEffectStackData();
    private int GetAdditionalStacks(CardTraitState thisTrait, string statusId, CardStatistics cardStatistics, RelicManager relicManager, bool forPreviewText) {
	    CardStatistics.StatValueData statValueData = thisTrait.StatValueData;
	    statValueData.forPreviewText = forPreviewText;
	    int statValue = cardStatistics.GetStatValue(statValueData);
	    
	    int result = thisTrait.GetParamInt() * statValue;
	    // Juice multipliers apply only to preview text and compound: 4 stacks with two juice
	    // traits of multiplier 2 shows 16.
	    if (forPreviewText && thisTrait.GetCard() != null) {
		    using (LansaLix.GenericPools.GetList(out System.Collections.Generic.List<CardTraitState> _traitStatesPoolContext)) {
			    thisTrait.GetCard().GetTraitStates(_traitStatesPoolContext);
			    foreach (CardTraitState traitState in _traitStatesPoolContext) {
				    if (traitState is CardTraitJuice traitJuice) {
					    result *= traitJuice.StackMultiplier;
				    }
			    }
		    }
	    }

	    // Relics adjust the count only when a relic manager and a non-empty status id are both
	    // given; the buffer carries the id and count in and the adjusted count back out.
	    if (relicManager != null && !string.IsNullOrEmpty(statusId)) {
		    stackDataCopy.statusId = statusId;
		    stackDataCopy.count = result;
		    stackDataCopy.count = relicManager.GetStatusEffectStacksModifiedByRelics(stackDataCopy);
		    result = stackDataCopy.count;
	    }
	    
	    return result;
    }
}
