/*
 * Scales damage by a tracked card statistic and also writes that bonus into the attacking unit's
 * attack damage. It keeps a tooltip describing a configured card as well. OnApplyingDamage
 * remembers the last real attacker and the bonus already added to it, so repeated calls add only
 * the change. The returned value is the scaled damage plus the card's damage upgrades; ParamBool
 * is not read, so incoming damage is never added. The tooltip text is rebuilt from the save
 * manager when the deck changes or effect text is requested, and GetCardTooltipText returns the
 * stored copy.
 */
using System.Collections.Generic;

public sealed class CardTraitScalingAddDamagePerCard : CardTraitState {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        var result = new PropDescriptions {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Damage Per Stat") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamCardData), new PropDescription("Scaling Card Data") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamFloat), new PropDescription("Damage Multiplier") }
        };

        return result.Add(CreateStatValueDataInspectorDescriptions());
    }

    public override void OnTraitUpdated(CardState thisCard, ICoreGameManagers coreGameManagers) {
        CardManager cardManager = coreGameManagers.GetCardManager();
        MonsterManager monsterManager = coreGameManagers.GetMonsterManager();

        // The owned list is cleared first so units from an earlier call are not refreshed again.
        spawnedCharacters.Clear();
        monsterManager.AddCharactersSpawnedByCardToList(spawnedCharacters, thisCard);
        foreach (CharacterState character in spawnedCharacters) {
            if (character.IsAlive) {
                character.UpdateCharacterStateUI();
            }
        }

        // When there is no card manager, only the spawned units are refreshed.
        if (cardManager != null) {
            cardManager.RefreshCardInHand(thisCard, true);
        }
    }

    public override int OnApplyingDamage(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers) {
        CardStatistics cardStats = coreGameManagers.GetCardStatistics();

        // Unlike the source card used for upgrades, the scaled part depends only on the stat and
        // the params.
        int baseDamage = GetBaseDamage(cardStats, false);
        int extraDamage = GetExtraDamage(damageParams.damageSourceCard);

        CharacterState attacker = damageParams.attacker;
        if (attacker != null) {
            // The bonus is also written into the attacker's attack damage; only the change since
            // the last call is added to it, so it does not compound. The returned value replaces
            // the incoming damage, as in the plain trait. A preview writes only to the unit's
            // preview copy, so it does not update what was applied to the real stat.
            int alreadyApplied = attacker == bonusAttacker ? appliedAttackBonus : 0;
            int delta = baseDamage + extraDamage - alreadyApplied;
            attacker.SetAttackDamage(attacker.GetAttackDamage() + delta);
            // Previews compute their delta from the last real record and leave that record
            // untouched, so the next real call still measures from the real stat.
            if (!attacker.PreviewMode && !attacker.TemporaryPreviewsEnabled) {
                bonusAttacker = attacker;
                appliedAttackBonus = baseDamage + extraDamage;
            }
        }

        return baseDamage + extraDamage;
    }

    private int GetExtraDamage(CardState thisCard) {
        return thisCard != null 
            ? CardStateModifiers.GetUpgradedStatValue(CardStateModifiers.GetUpgradedStatValue(0, CardStateModifiers.StatType.Damage, thisCard.GetCardStateModifiers()), CardStateModifiers.StatType.Damage, thisCard.GetTemporaryCardStateModifiers())
            : 0;
    }

    private int GetBaseDamage(CardStatistics cardStats, bool forPreviewText) {
        int paramInt = GetParamInt();
        float paramFloat = GetParamFloat();
        CardStatistics.StatValueData statValueData = StatValueData;
        statValueData.forPreviewText = forPreviewText;
        int statValue = cardStats.GetStatValue(statValueData);
        // Same formula as elsewhere: floor(ParamInt × stat × ParamFloat), with the int product
        // scaled by the float.
        return UnityEngine.Mathf.FloorToInt(paramInt * statValue * paramFloat);
    }

    public override bool HasMultiWordDesc() {
        return true;
    }
    
    public override void UpdateTraitOnDeckChanged(CardState cardState, SaveManager saveManager) {
        // Keeps the tooltip in step with deck changes; without a save manager the previous text
        // stays.
        if (saveManager != null) {
            UpdateTooltipDescription(saveManager);
        }
    }

    public override string GetCurrentEffectText(CardStatistics cardStats, SaveManager saveManager, RelicManager relicManager) {
        // Refreshes the tooltip before the text is built, so the tooltip and the card text come
        // from the same pass.
        if (saveManager != null) {
            UpdateTooltipDescription(saveManager);
        }

        return GetCurrentEffectText(cardStats);
    }


    private string GetCurrentEffectText(CardStatistics cardStats) {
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
        
        int baseDamage = GetBaseDamage(cardStats, true);

        if(i > 0) {
            // This check does not fall back when the scaled part is 0, so a base of 0 with bonus 2
            // shows 0 and 2.
            if((!CardStatistics.GetTrackedValueIsValidOutsideBattle(StatValueData.trackedValue) && !cardStats.GetIsInActiveBattle())) {
                return string.Format(LocalizationExtensions.Localize("CardTraitScalingAddDamage_ExtraDamage_XCostOutsideBattle_CardText"), i, "tempUpgradeHighlight");
            } else {
                return string.Format(LocalizationExtensions.Localize("CardTraitScalingAddDamage_ExtraDamage_CardText", new LocalizedInteger(baseDamage, baseDamage + i)), i, "tempUpgradeHighlight");
            }
        }

        if (!cardStats.GetStatValueShouldDisplayOnCardNow(this.StatValueData))
        {
	        return string.Empty;    
        }
        // Reached only with no upgrade bonus, showing the current scaled damage.
        return LocalizationExtensions.Localize("CardTraitScalingAddDamage_CurrentScaling_CardText", new LocalizedIntegers(baseDamage));
    }
    
    
    public override string GetCardTooltipText() {
        // Returns empty text until UpdateTooltipDescription has run with both a scaling card and a
        // save manager.
        return tooltipDescription;
    }
    
    public override string GetCardTooltipTitle() {
        return LocalizeTraitKey("CardTraitScalingDamagePerCard_TooltipTitle");
    }
    
    private void UpdateTooltipDescription(SaveManager saveManager) {
        CardData scalingCardData = GetParamCardData();
        // If either the card param or the save manager is missing, the previous tooltip text is
        // kept.
        if (scalingCardData != null && saveManager != null) {
            string cardDesc = CardTooltipHelper.GetTooltipContentForGeneratedCard(scalingCardData, null, saveManager);
            // The format receives the generated card's tooltip, then ParamInt, then the card's
            // localized name.
            tooltipDescription = string.Format(LocalizationExtensions.Localize("CardTraitScalingAddDamagePerCard_TooltipCardText"), cardDesc, GetParamInt(), LocalizationExtensions.Localize(scalingCardData.GetNameKey()));
        }
    }

    /// <summary>
    /// A reused list owned by this trait, so OnTraitUpdated allocates no new list each time.
    /// </summary>
    private readonly List<CharacterState> spawnedCharacters = new List<CharacterState>();
    private string tooltipDescription = string.Empty;
    /// <summary>
    /// The unit whose attack damage last got the bonus on a non-preview call.
    /// </summary>
    private CharacterState bonusAttacker;
    /// <summary>
    /// The bonus already written into bonusAttacker's attack damage; the next call adds only the
    /// difference from it.
    /// </summary>
    private int appliedAttackBonus;
}
