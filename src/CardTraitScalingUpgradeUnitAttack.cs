/*
 * Adds scaling bonus attack damage to a unit when a card upgrade is applied to it; the bonus is
 * ParamInt times a stat value read from card statistics. OnApplyingCardUpgradeToUnit may skip the
 * scaling when ParamInt3 restricts it to spawn, and otherwise adds GetAdditionalDamage to the
 * upgrade's attack damage. The same helper, called with forPreviewText true, feeds the
 * current-scaling text on the card. Unlike the size and status effect variants, the query here
 * also passes the status effect and team type params.
 */
using System;

public sealed class CardTraitScalingUpgradeUnitAttack : CardTraitState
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
        }
        .Add(CreateStatValueDataInspectorDescriptions());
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

        int attackDamage = upgradeState.GetAttackDamage();
        int additionalDamage = GetAdditionalDamage(cardStatistics, setForPreviewText: false);
        // The bonus is added to the existing attack, not multiplied with it: 10 attack with
        // ParamInt 2 and a stat value of 3 becomes 16.
        upgradeState.SetAttackDamage(attackDamage + additionalDamage);
    }

    private int GetAdditionalDamage(CardStatistics cardStatistics, bool setForPreviewText)
    {
        CardStatistics.StatValueData statData = new CardStatistics.StatValueData
        {
            cardState = GetCard(),
            trackedValue = GetParamTrackedValue(),
            entryDuration = GetParamEntryDuration(),
            cardTypeTarget = GetParamCardType(),
            paramSubtype = GetParamSubtype(),
            paramStatusEffects = GetParamStatusEffects(),
            paramTeamType = GetParamTeamType(),
            forPreviewText = setForPreviewText,
        };
        
        int statValue = cardStatistics.GetStatValue(statData);
        return GetParamInt() * statValue;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
        // Shows text only when statistics exist and report that the trait's StatValueData should
        // display now; otherwise an empty string is returned and nothing is shown.
        if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
        {
            return string.Format("CardTraitScalingUpgradeUnitAttack_CurrentScaling_CardText".Localize(), GetAdditionalDamage(cardStatistics, setForPreviewText: true));
        }

        return string.Empty;
    }
}
