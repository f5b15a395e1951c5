/*
 * Grows a unit's size bonus by ParamInt times a stat value from card statistics when a card
 * upgrade is applied to it. OnApplyingCardUpgradeToUnit honours the spawn-only restriction in
 * ParamInt3, then adds GetAdditionalSize to the upgrade's additional size. GetCurrentEffectText
 * reuses the helper with forPreviewText true to show the current bonus on the card. The statistics
 * query uses only the tracked value, entry duration, card type and subtype params.
 */
using System;

public sealed class CardTraitScalingUpgradeUnitSize : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt)]
                = new PropDescription(name: "Stacks Per Stat"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt3)]
                = new PropDescription(name: "Upgrade Scaling Restriction", description: "Restrictions on when to apply scaling", typeof(UnitUpgradeScalingRestriction)),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamTrackedValue)]
                = new PropDescription(name: "Tracked Value"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamEntryDuration)]
                = new PropDescription(name: "Entry Duration"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamCardType)]
                = new PropDescription(name: "Card Type"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamSubtype)]
                = new PropDescription(name: "Subtype"),
        };
    }
    
    public override void OnApplyingCardUpgradeToUnit(CardState thisCard, CharacterState targetUnit, CharacterTriggerState characterTriggerState, CardUpgradeState upgradeState, ICoreGameManagers coreGameManagers)
    {
        // Trait has this param, meaning that it should only have an impact on spawn
        // characterTriggerState == null means the trait is triggered with card spawn
        if (GetParamInt3() == (int)UnitUpgradeScalingRestriction.ApplyScalingOnSpawnOnly &&
            characterTriggerState != null && characterTriggerState.GetTrigger() != CharacterTriggerData.Trigger.OnSpawn)
        {
            return;
        }
        
        CardStatistics cardStatistics = coreGameManagers.GetCardStatistics();

        int attackDamage = upgradeState.GetAdditionalSize();
        int additionalDamage = GetAdditionalSize(cardStatistics, setForPreviewText: false);
        // attackDamage holds the upgrade's current additional size here; with size 1, ParamInt 1
        // and a stat value of 2, the new additional size is 3.
        upgradeState.SetAdditionalSize(attackDamage + additionalDamage);
    }
    
    private int GetAdditionalSize(CardStatistics cardStatistics, bool setForPreviewText)
    {
        CardStatistics.StatValueData statData = new CardStatistics.StatValueData
        {
            cardState = GetCard(),
            trackedValue = GetParamTrackedValue(),
            entryDuration = GetParamEntryDuration(),
            cardTypeTarget = GetParamCardType(),
            paramSubtype = GetParamSubtype(),
            forPreviewText = setForPreviewText,
        };
        
        int statValue = cardStatistics.GetStatValue(statData);
        return GetParamInt() * statValue;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
        // Returns an empty string when statistics are missing or say the value should not be
        // displayed now.
        if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
        {
            return string.Format("CardTraitScalingUpgradeUnitSize_CurrentScaling_CardText".Localize(), GetAdditionalSize(cardStatistics, setForPreviewText: true));
        }

        return string.Empty;
    }
}
