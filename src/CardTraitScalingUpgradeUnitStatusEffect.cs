/*
 * Adds scaling stacks of the trait's configured status effects to a unit when a card upgrade is
 * applied to it. The stack count is ParamInt times a stat value from card statistics;
 * GetAdditionalStacks computes it once. That count is added for every status effect listed in the
 * trait's params, subject to the same spawn-only restriction used by the other scaling upgrade
 * traits. GetCurrentEffectText shows the count on the card while statistics say it should be
 * displayed.
 */
using System;

public sealed class CardTraitScalingUpgradeUnitStatusEffect : CardTraitState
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

        // Computed once before the loop, so every listed status effect receives the same number of
        // stacks.
        int additionalStacks = GetAdditionalStacks(cardStatistics);
        
        foreach (StatusEffectStackData stackData in GetParamStatusEffects())
        {
            // Only the statusId of each param entry is used and its own count is ignored; for
            // example, ParamInt 2 and a stat value of 3 add 6 stacks of each listed effect.
            upgradeState.AddStatusEffectUpgradeStacks(stackData.statusId, additionalStacks);
        }
    }
    
    private int GetAdditionalStacks(CardStatistics cardStatistics)
    {
        CardStatistics.StatValueData statData = new CardStatistics.StatValueData
        {
            cardState = GetCard(),
            trackedValue = GetParamTrackedValue(),
            entryDuration = GetParamEntryDuration(),
            cardTypeTarget = GetParamCardType(),
            paramSubtype = GetParamSubtype(),
        };
        
        int statValue = cardStatistics.GetStatValue(statData);
        return GetParamInt() * statValue;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
        // With no statistics, or when the value should not show yet, an empty string is returned.
        if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
        {
            return string.Format("CardTraitScalingAddStatusEffect_CurrentScaling_CardText".Localize(), GetAdditionalStacks(cardStatistics));
        }

        return string.Empty;
    }
}
