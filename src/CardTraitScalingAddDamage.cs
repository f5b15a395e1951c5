/// <summary>
/// Adds damage scaled by a tracked card statistic to the damage a card deals. OnApplyingDamage
/// returns floor(ParamInt × stat × ParamFloat), plus the card's damage upgrades from both its
/// permanent and temporary modifiers, plus the incoming damage when ParamBool is set.
/// OnTraitUpdated refreshes the UI of living units the card spawned and the card in hand.
/// GetCurrentEffectText builds its text from the same two parts. It picks one of four results: an
/// upgrade-only line, a base-to-total line, a current-scaling line, or empty text.
/// </summary>
public sealed class CardTraitScalingAddDamage : CardTraitState {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        var result = new PropDescriptions {
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Damage Per Stat") },
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamFloat), new PropDescription("Damage Multiplier") },
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool), new PropDescription("Trait Damage adds to other Effect Damage", "TRUE - All Accumulated Damage is Applied\n\nFALSE - Only Damage from this Trait is Applied") }
		};

		return result.Add(CreateStatValueDataInspectorDescriptions());
	}

    public override void OnTraitUpdated(CardState thisCard, ICoreGameManagers coreGameManagers) {
	    CardManager cardManager = coreGameManagers.GetCardManager();
        // Collects the units this card spawned into a pooled list, which is released when the
        // using block ends.
        using (LansaLix.GenericPools.GetList(out System.Collections.Generic.List<CharacterState> _affectedCharactersPoolContext)) {
            coreGameManagers.GetMonsterManager().AddCharactersSpawnedByCardToList(_affectedCharactersPoolContext, thisCard);
            foreach (CharacterState character in _affectedCharactersPoolContext) {
                if (character.IsAlive) {
                    character.UpdateCharacterStateUI();
                }
            }

            // When there is no card manager, only the spawned units are refreshed.
            if (cardManager != null) {
                cardManager.RefreshCardInHand(thisCard, true);
            }
        }
    }

    public override int OnApplyingDamage(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers) {
        CardStatistics cardStats = coreGameManagers.GetCardStatistics();
        
        int baseDamage = GetBaseDamage(damageParams.damageSourceCard, cardStats, false);
        int extraDamage = GetExtraDamage(damageParams.damageSourceCard);
        // With ParamBool set, the incoming damage is kept and the trait adds to it; otherwise the
        // trait's value replaces it. Example: incoming 10, ParamInt 2, stat 3, ParamFloat 1.5
        // gives base 9, and upgrades of 4 bring it to 13; the result is 23 with the flag and 13
        // without.
        if (GetParamBool()) {
            baseDamage += damageParams.damage;
        }

        return baseDamage + extraDamage;
    }

    private int GetExtraDamage(CardState thisCard) {
        // Starts from 0, applies the permanent damage upgrades, then the temporary ones on top. A
        // null source card yields 0.
        return thisCard != null 
            ? CardStateModifiers.GetUpgradedStatValue(CardStateModifiers.GetUpgradedStatValue(0, CardStateModifiers.StatType.Damage, thisCard.GetCardStateModifiers()), CardStateModifiers.StatType.Damage, thisCard.GetTemporaryCardStateModifiers())
            : 0;
    }

    private int GetBaseDamage(CardState thisCard, CardStatistics cardStats, bool forPreviewText)
    {
	    // When the tracked value is MagicPowerInTargetRoom, the scaled part is 0 and only upgrades
	    // count.
	    if (GetParamTrackedValue() == CardStatistics.TrackedValueType.MagicPowerInTargetRoom)
	    {
		    return 0;
	    }
	    
	    int paramInt = GetParamInt();
	    float paramFloat = GetParamFloat();
        CardStatistics.StatValueData statValueData = StatValueData;
        // forPreviewText is set on the local value only, so text previews and real hits read the
        // stat differently.
        statValueData.forPreviewText = forPreviewText;
        int statValue = cardStats.GetStatValue(statValueData);
        // The int product is scaled by the float and floored: ParamInt 1, stat 3, ParamFloat 0.5
        // gives 1.5, which floors to 1.
        return UnityEngine.Mathf.FloorToInt(paramInt * statValue * paramFloat);
    }


    public override bool HasMultiWordDesc() {
        return true;
    }

    public override string GetCurrentEffectText(CardStatistics cardStats, SaveManager saveManager, RelicManager relicManager) {
        int i = GetExtraDamage(GetCard());

        // If we don't have cardStats, we know we are outside of battle. So display the responding text.
        if(cardStats == null) {
            // Outside battle only the upgrade bonus can be shown; with no bonus the text is empty.
            if(i > 0) {
                return string.Format(LocalizationExtensions.Localize("CardTraitScalingAddDamage_ExtraDamage_XCostOutsideBattle_CardText"), i, "tempUpgradeHighlight");
            } else {
                return string.Empty;
            }
        }
        
        int baseDamage = GetBaseDamage(GetCard(), cardStats, true);

        if(i > 0) {
            // The upgrade-only line is used when the stat can't be read outside battle and no
            // battle is active, or when the scaled part is 0.
            if((!CardStatistics.GetTrackedValueIsValidOutsideBattle(StatValueData.trackedValue) && !cardStats.GetIsInActiveBattle()) || baseDamage == 0) {
                return string.Format(LocalizationExtensions.Localize("CardTraitScalingAddDamage_ExtraDamage_XCostOutsideBattle_CardText"), i, "tempUpgradeHighlight");
            } else {
                // LocalizedInteger carries the base and the total: base 6 with bonus 2 shows 6 and
                // 8.
                return string.Format(LocalizationExtensions.Localize("CardTraitScalingAddDamage_ExtraDamage_CardText", new LocalizedInteger(baseDamage, baseDamage + i)), i, "tempUpgradeHighlight");
            }
        }

        // The current-scaling line appears only when the statistics allow it now and the scaled
        // part is non-zero.
        if (!cardStats.GetStatValueShouldDisplayOnCardNow(this.StatValueData) || baseDamage == 0) {
	        return string.Empty;    
        }
        return LocalizationExtensions.Localize("CardTraitScalingAddDamage_CurrentScaling_CardText", new LocalizedIntegers(baseDamage));
    }
}
