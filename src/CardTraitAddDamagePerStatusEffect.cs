using UnityEngine;
using LansaLix;
using System.Collections.Generic;
using LansaLix.Logging;
using DG.Tweening;

/// <summary>
/// Finds the number of stacks of a status effect (more than one allowed) on the target character
/// </summary>

public sealed class CardTraitAddDamagePerStatusEffect : CardTraitState
{
    /// <summary>
    /// UseList counts only the configured effects. The other values scan every visible effect on
    /// the character and filter by display category.
    /// </summary>
    public enum AllowedStatusEffectType
    {
        UseList,
        All,
        AllDebuffs,
        AllBuffs
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamStatusEffects), new PropDescription("Status Effects")},
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Damage Per Status Stack")},
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool), new PropDescription("Count Attacker Status Stacks", "TRUE - Stacks on Attacker\n\nFALSE - Stacks on Target")},
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt2), new PropDescription("Allowed Status Types", "", typeof(AllowedStatusEffectType))}

        };
    }

    /// <summary>
    /// Bonus equals total stacks times damage per stack, added to incoming damage. Example: 3
    /// stacks at 2 per stack turns 10 damage into 16. A negative per-stack value lowers damage, and
    /// the result is not clamped. With no character to check, the damage passes through unchanged.
    /// </summary>
    public override int OnApplyingDamage(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
    {
        StatusEffectStackData[] statusEffects = GetParamStatusEffects();        
        int returnAmount = damageParams.damage;
        int damPerStatusStack = GetParamInt();
        bool useAttacker = GetParamBool();
        AllowedStatusEffectType allowedTypes = (AllowedStatusEffectType)GetParamInt2();

        CharacterState characterToCheckStacksOn = useAttacker ? damageParams.attacker : damageParams.targetCharacter;

        if (characterToCheckStacksOn != null)
        {           
            int stacks = GetStatusEffectStacks(allowedTypes, statusEffects, characterToCheckStacksOn);
            returnAmount += (stacks * damPerStatusStack);
        }

        return returnAmount;
    }

    private int GetStatusEffectStacks(AllowedStatusEffectType allowedTypes, StatusEffectStackData[] statusEffects, CharacterState targetCharacter)
    {
        int totalStacks = 0;
        if (allowedTypes == AllowedStatusEffectType.UseList)
        {          
            // An empty list only logs a warning. The loop then adds nothing, so the bonus is 0.
            if (statusEffects.Length == 0)
            {
                LansaLix.Logging.Log.Warning(LansaLix.Logging.LogGroups.Gameplay, "CardTraitAddDamageStatusEffectState does not have any status effects for card -" + GetCard().GetTitle());
            }

            foreach (StatusEffectStackData eachStatusEffect in statusEffects)
            {
                int numOfStatus = targetCharacter.GetStatusEffectStacks(eachStatusEffect.statusId);
                if (numOfStatus > 0)
                {
                    totalStacks += numOfStatus;
                }
            }
        }
        else
        {
            using(GenericPools.GetList(out List<CharacterState.StatusEffectStack> statusEffectsOnCharacter))
            {
                targetCharacter.GetStatusEffects(ref statusEffectsOnCharacter);

                foreach(var eachstatusEffect in statusEffectsOnCharacter)
                {
                    // Horde stacks are never counted in the category modes.
                    if(eachstatusEffect.State.GetStatusId() == "horde")
                    {
                        continue;
                    }

                    // Effects with no source data, or hidden ones, are skipped. The null check
                    // must come before IsHidden, which is called on that same source data.
                    if (eachstatusEffect.State.GetSourceStatusEffectData() == null)
                    {
                        continue;
                    }

                    if(eachstatusEffect.State.GetSourceStatusEffectData().IsHidden())
                    {
                        continue;
                    }

                    StatusEffectData.DisplayCategory cateogry = eachstatusEffect.State.GetDisplayCategory();

                    switch(cateogry)
                    {
                        case StatusEffectData.DisplayCategory.Positive:
                            if (allowedTypes == AllowedStatusEffectType.AllDebuffs)
                            {
                                continue;
                            }
                            break;
                        case StatusEffectData.DisplayCategory.Negative:
                            if (allowedTypes == AllowedStatusEffectType.AllBuffs)
                            {
                                continue;
                            }
                            break;
                        // Only Positive and Negative effects can count. Any other category is
                        // always skipped, even in All mode.
                        default:
                            continue;
                    }

                    int stacks = eachstatusEffect.Count;
                    totalStacks += stacks;

                }
            }
        }

        return totalStacks;
        
    }

    public override bool HasMultiWordDesc() { return true; }

    public override string GetCurrentEffectText(CardStatistics cardStats, SaveManager saveManager, RelicManager relicManager)
    {
        // damage stays 0, so the localized integer goes from 0 to extraDamage.
        int damage = 0;
        int extraDamage = GetExtraDamage(GetCard());

        if (cardStats == null)
        {
            if(extraDamage > 0)
            {
                return string.Format(LocalizationExtensions.Localize(text: "CardTraitScalingAddDamage_ExtraDamage_XCostOutsideBattle_CardText"), extraDamage, CardUpgradeState.HighlightColorCardDescriptionTag);
            }

            return string.Empty;
        }

        if (extraDamage > 0)
        {
            if(!CardStatistics.GetTrackedValueIsValidOutsideBattle(StatValueData.trackedValue) && !cardStats.GetIsInActiveBattle())
            {
                return string.Format(LocalizationExtensions.Localize(text: "CardTraitScalingAddDamage_ExtraDamage_XCostOutsideBattle_CardText"), extraDamage, CardUpgradeState.HighlightColorCardDescriptionTag);
            }

            return string.Format(LocalizationExtensions.Localize(text: "CardTraitScalingAddDamage_ExtraDamage_CardText", new LocalizedInteger(damage, damage + extraDamage)), extraDamage, CardUpgradeState.HighlightColorCardDescriptionTag);
        }

        return string.Empty;
    }

    /// <summary>
    /// The permanent damage upgrade is applied to 0 first, then the temporary upgrades are applied
    /// on top. The result is the upgrade bonus alone, not the card's base damage.
    /// </summary>
    private int GetExtraDamage(CardState thisCard)
    {
        if (thisCard != null)
        {
            CardStateModifiers cardUpgrades = thisCard.GetCardStateModifiers();
            CardStateModifiers temporaryCardUpgrades = thisCard.GetTemporaryCardStateModifiers();
            return CardStateModifiers.GetUpgradedStatValue(CardStateModifiers.GetUpgradedStatValue(0, CardStateModifiers.StatType.Damage, cardUpgrades), CardStateModifiers.StatType.Damage, temporaryCardUpgrades);
        }

        return 0;
    }
}
