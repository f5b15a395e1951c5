/// <summary>
/// Adds magic power scaled by a tracked card statistic to both damage and healing. Each is
/// floor(ParamInt × stat × ParamFloat) plus the card's upgrades of the matching stat type, plus the
/// incoming amount when ParamBool is set. The MagicPowerInTargetRoom tracked value makes the scaled
/// part 0. Card text treats the larger of the damage and healing figures as the magic power and
/// prepends the localized ParamDescription. OnTraitUpdated refreshes living spawned units and the
/// card in hand.
/// </summary>
public sealed class CardTraitScalingAddMagicPower : CardTraitState {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        var result = new PropDescriptions {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Magic Power Per Stat") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamFloat), new PropDescription("Magic Power Multiplier") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamDescription), new PropDescription("Additional Card Text Suffix") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool), new PropDescription("Trait Magic Power adds to other Effect Damage/Healing", "TRUE - All Accumulated Damage/Healing is Applied\n\nFALSE - Only Magic Power from this Trait is Applied") }
        };

        return result.Add(CreateStatValueDataInspectorDescriptions());
    }

    public override bool HasMultiWordDesc() {
        return true;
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

            // When there is no card manager, only the units are refreshed.
            if (cardManager != null) {
                cardManager.RefreshCardInHand(thisCard, true);
            }
        }
    }

    public override int OnApplyingDamage(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers) {
        CardStatistics cardStats = coreGameManagers.GetCardStatistics();

        int baseDamage = GetBaseDamage(cardStats, false);
        int extraDamage = GetExtraDamage(damageParams.damageSourceCard);
        // With ParamBool set, the incoming damage is kept: incoming 10 with a scaled part of 4 and
        // upgrades of 2 gives 16, or 6 without the flag.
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

    private int GetBaseDamage(CardStatistics cardStats, bool forPreviewText)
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
        statValueData.forPreviewText = forPreviewText;
        int statValue = cardStats.GetStatValue(statValueData);
        // The int product is scaled by the float and floored, e.g. 2 × 3 × 0.5 gives 3.
        return UnityEngine.Mathf.FloorToInt(paramInt * statValue * paramFloat);
    }

    /// <summary>
    /// Healing follows the same shape as damage, but the upgrade bonus comes from this trait's own
    /// card, not from a passed source card.
    /// </summary>
    public override int OnApplyingHeal(ApplyingHealParameters healParameters, ICoreGameManagers coreGameManagers) {
        CardStatistics cardStats = coreGameManagers.GetCardStatistics();

        int baseHealing = GetBaseHealing(cardStats);
        int extraHealing = GetExtraHealing();

        if (GetParamBool()) {
            // With ParamBool set, the incoming heal amount is kept and the trait adds to it;
            // otherwise the trait's value replaces it.
            baseHealing += healParameters.healAmount;
        }

        return baseHealing + extraHealing;
    }

    private int GetBaseHealing(CardStatistics cardStats) {
        if (GetParamTrackedValue() == CardStatistics.TrackedValueType.MagicPowerInTargetRoom)
	    {
		    return 0;
	    }
	    
        int paramInt = GetParamInt();
        // StatValueData is passed as stored, without setting forPreviewText as GetBaseDamage does,
        // so the text path reads healing the same way real heals do.
        int statValue = cardStats.GetStatValue(StatValueData);
        float paramFloat = GetParamFloat();
        
        return UnityEngine.Mathf.FloorToInt(paramInt * statValue * paramFloat);
    }

    private int GetExtraHealing() {
        // Reads the modifiers of the card returned by GetCard, with the permanent Heal upgrades
        // applied first and the temporary ones on top.
        CardStateModifiers cardStateModifiers = GetCard().GetCardStateModifiers();
        CardStateModifiers temporaryCardStateModifiers = GetCard().GetTemporaryCardStateModifiers();
        return CardStateModifiers.GetUpgradedStatValue(CardStateModifiers.GetUpgradedStatValue(0, CardStateModifiers.StatType.Heal, cardStateModifiers), CardStateModifiers.StatType.Heal, temporaryCardStateModifiers);
    }

    private string PrependDescription(string text) {
	    string paramDescription = LocalizationExtensions.Localize(GetParamDescription());
	    // The property pattern matches only non-null, non-empty text. With description "X", an
	    // empty body gives "X<br>", while an empty description returns the body unchanged.
	    if (paramDescription is { Length: > 0 }) {
		    return $"{paramDescription}<br>{text}";
	    } else {
		    return text;
	    }
    }

    public override string GetCurrentEffectText(CardStatistics cardStats, SaveManager saveManager, RelicManager relicManager) {
	    int extraDamage = GetExtraDamage(GetCard());
        int extraHealing = GetExtraHealing();
        // Damage and healing upgrades share one displayed figure, the larger of the two: extra
        // damage 3 and extra healing 5 show 5.
        int extraMagicPower = UnityEngine.Mathf.Max(extraDamage, extraHealing);

        // If we don't have cardStats, we know we are outside of battle. So display the responding text.
        if(cardStats == null) {
            // Outside battle only the upgrade bonus can be shown; with no bonus only the
            // description suffix remains.
            if(extraMagicPower > 0) {
                return PrependDescription(string.Format(LocalizationExtensions.Localize("CardTraitScalingAddMagicPower_ExtraMagicPower_XCostOutsideBattle_CardText"), extraMagicPower, "tempUpgradeHighlight"));
            } else {
                return PrependDescription(string.Empty);
            }
        }

        int baseDamage = GetBaseDamage(cardStats, true);
        int baseHealing = GetBaseHealing(cardStats);
        // The base figure is likewise the larger of the scaled damage and the scaled healing.
        int baseMagicPower = UnityEngine.Mathf.Max(baseDamage, baseHealing);

        if(extraMagicPower > 0) {
            // The upgrade-only line is used when the stat can't be read outside battle and no
            // battle is active, or when the base magic power is 0.
            if((!CardStatistics.GetTrackedValueIsValidOutsideBattle(StatValueData.trackedValue) && !cardStats.GetIsInActiveBattle()) || baseMagicPower == 0) {
                return PrependDescription(string.Format(LocalizationExtensions.Localize("CardTraitScalingAddMagicPower_ExtraMagicPower_XCostOutsideBattle_CardText"), extraMagicPower, "tempUpgradeHighlight"));
            } else {
                // LocalizedInteger carries the base and the total: base 4 with bonus 3 shows 4 and
                // 7.
                return PrependDescription(string.Format(LocalizationExtensions.Localize("CardTraitScalingAddMagicPower_ExtraMagicPower_CardText", new LocalizedInteger(baseMagicPower, baseMagicPower + extraMagicPower)), extraMagicPower, "tempUpgradeHighlight"));
            }
        }

        // With no bonus, the scaling line appears only when the statistics allow it and the base
        // is non-zero; otherwise only the description remains.
        if (!cardStats.GetStatValueShouldDisplayOnCardNow(this.StatValueData) || baseMagicPower == 0) {
	        return PrependDescription(string.Empty);    
        }
        return PrependDescription(LocalizationExtensions.Localize("CardTraitScalingAddMagicPower_CurrentScaling_CardText", new LocalizedIntegers(baseMagicPower)));
    }
}
