/*
 * Relic effect that rescales hero units as they are added, using endless scaling factors that
 * depend on the run's loop index, current distance and run length. OnCharacterAdded skips
 * non-heroes and excluded subtypes. For the rest it computes six factors, sets attack and health
 * from the character's endless baselines, and passes the status and card-effect work to
 * ScaleStartingStatusEffects and ScaleCardEffect. Both helpers change the character's status
 * stacks and trigger effect parameters in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using LansaLix;

[RelicEffectAttribute(typeof(RelicEffectEndlessScalingOnSpawn))]
public sealed class RelicEffectEndlessScalingOnSpawn : RelicEffectBase
{
    /// <summary>
    /// Chooses which part of a card effect ScaleCardEffect rewrites: its integer parameter, its
    /// status effect stack counts, or nothing for None.
    /// </summary>
    enum CardEffectScalingMode
    {
        None,
        ParamInt,
        StatusEffectStacks
    }

    /// <summary>
    /// Starts as an empty array, so before Initialize no subtype is excluded.
    /// </summary>
    SubtypeData[] excludeCharacterSubtypes = Array.Empty<SubtypeData>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamExcludeCharacterSubtypes), new PropDescription("Excluded Subtypes")}
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        excludeCharacterSubtypes = relicEffectData.GetParamExcludeCharacterSubtypes();
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        // Only hero-team characters are scaled; any other team leaves the effect at once.
        if (character.GetTeamType() != Team.Type.Heroes)
        {
            yield break;
        }

        // A character that has any one of the excluded subtypes is left unscaled.
        foreach (SubtypeData excludeSubtype in excludeCharacterSubtypes)
        {
            if (character.GetHasSubtype(excludeSubtype))
            {
                yield break;
            }
        }

        SaveManager saveManager = coreGameManagers.GetSaveManager();
        RunState runState = saveManager.GetRunState();
        // All six factors come from the same endless scaling data, using the same loop index,
        // distance and run length.
        float attackScaling = saveManager.GetBalanceData().GetEndlessScalingData().GetAttackScaling(runState.GetLoopIndex(), runState.GetCurrentDistance(), saveManager.GetRunLength());
        float healthScaling = saveManager.GetBalanceData().GetEndlessScalingData().GetHealthScaling(runState.GetLoopIndex(), runState.GetCurrentDistance(), saveManager.GetRunLength());
        float statusScaling = saveManager.GetBalanceData().GetEndlessScalingData().GetStatusScaling(runState.GetLoopIndex(), runState.GetCurrentDistance(), saveManager.GetRunLength());
        float buffDamageScaling = saveManager.GetBalanceData().GetEndlessScalingData().GetCardEffectBuffDamageScaling(runState.GetLoopIndex(), runState.GetCurrentDistance(), saveManager.GetRunLength());
        float healScaling = saveManager.GetBalanceData().GetEndlessScalingData().GetCardEffectHealScaling(runState.GetLoopIndex(), runState.GetCurrentDistance(), saveManager.GetRunLength());
        float damageScaling = saveManager.GetBalanceData().GetEndlessScalingData().GetCardEffectDamageScaling(runState.GetLoopIndex(), runState.GetCurrentDistance(), saveManager.GetRunLength());

        // attack
        int originalAttack = Mathf.CeilToInt((character.GetEndlessBaselineAttack() + coreGameManagers.GetRelicManager().GetAdditionalAttackFromRelics(character)) * coreGameManagers.GetRelicManager().GetLateAttackMultiplierFromRelics(character.GetTeamType(), character.IsChampion()));
        int scaledAttack = Mathf.CeilToInt(originalAttack * attackScaling);
        character.SetAttackDamage(scaledAttack);

        // health
        int scaledHealth = Mathf.CeilToInt(character.GetEndlessBaselineHealth() * healthScaling);
        character.SetHealth(scaledHealth, scaledHealth);

        // starting status effects
        ScaleStartingStatusEffects(character, statusScaling, coreGameManagers);

        // card effects
        ScaleCardEffect(character, typeof(CardEffectDamage), damageScaling, CardEffectScalingMode.ParamInt, coreGameManagers);
        ScaleCardEffect(character, typeof(CardEffectHeal), healScaling, CardEffectScalingMode.ParamInt, coreGameManagers);
        ScaleCardEffect(character, typeof(CardEffectBuffDamage), buffDamageScaling, CardEffectScalingMode.ParamInt, coreGameManagers);
        ScaleCardEffect(character, typeof(CardEffectAddStatusEffect), statusScaling, CardEffectScalingMode.StatusEffectStacks, coreGameManagers);
        ScaleCardEffect(character, typeof(CardEffectEnchant), statusScaling, CardEffectScalingMode.StatusEffectStacks, coreGameManagers);

        yield break;
    }

    /// <summary>
    /// Adds extra stacks of the character's starting status effects; without source character data
    /// there is nothing to scale.
    /// </summary>
    private void ScaleStartingStatusEffects(CharacterState character, float scaling, ICoreGameManagers coreGameManagers)
    {
        if (character.GetSourceCharacterData() == null)
        {
            return;
        }

        using (GenericPools.GetList(out List<CharacterState.StatusEffectStack> baseStackList))
        {
            foreach (StatusEffectStackData characterStatusEffect in character.GetSourceCharacterData().GetStartingStatusEffects())
            {
                string characterStatusEffectId = characterStatusEffect.statusId;
                StatusEffectData statusEffectData = coreGameManagers.GetStatusEffectManager().GetStatusEffectDataById(characterStatusEffectId, false);
                if (statusEffectData != null && statusEffectData.ScalesInEndless())
                {
                    // Example: 3 starting stacks at a scaling of 1.5 give ceil(4.5) = 5, so 2
                    // stacks are added. The scaled total is compared with the data's count, not
                    // with the stacks the character holds now.
                    int endlessStackAmount = Mathf.CeilToInt(characterStatusEffect.count * scaling);
                    int diff = endlessStackAmount - characterStatusEffect.count;
                    // Only positive differences are added, so a factor below 1 never removes
                    // stacks.
                    if (diff > 0)
                    {
                        character.AddStatusEffect(characterStatusEffectId, diff);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks every effect on every trigger of the character and rewrites those whose runtime type
    /// equals cardEffectType exactly, so subclasses are not matched.
    /// </summary>
    private void ScaleCardEffect(CharacterState character, Type cardEffectType, float scaling, CardEffectScalingMode scalingMode, ICoreGameManagers coreGameManagers)
    {
        foreach (CharacterTriggerState characterTriggerState in character.GetTriggers())
        {
            foreach (CardEffectState cardEffectState in characterTriggerState.GetEffectStates())
            {
                if (cardEffectState.GetCardEffect() != null && cardEffectState.GetCardEffect() != null && cardEffectState.GetCardEffect().GetType() == cardEffectType)
                {
                    if (scalingMode == CardEffectScalingMode.StatusEffectStacks)
                    {
                        // A null or empty stack array is left unchanged.
                        if (cardEffectState.GetParamStatusEffectStackData() != null && cardEffectState.GetParamStatusEffectStackData().Length > 0)
                        {
                            // A fresh array replaces the old one. Every entry is copied, and only
                            // the counts of statuses that scale in endless are scaled; for
                            // example, 4 stacks at 1.2 become ceil(4.8) = 5.
                            StatusEffectStackData[] scaledStatusEffects = new StatusEffectStackData[cardEffectState.GetParamStatusEffectStackData().Length];
                            for (int i = 0; i < scaledStatusEffects.Length; ++i)
                            {
                                scaledStatusEffects[i] = new StatusEffectStackData();
                                scaledStatusEffects[i].statusId = cardEffectState.GetParamStatusEffectStackData()[i].statusId;
                                scaledStatusEffects[i].count = cardEffectState.GetParamStatusEffectStackData()[i].count;

                                StatusEffectData statusEffectData = coreGameManagers.GetStatusEffectManager().GetStatusEffectDataById(cardEffectState.GetParamStatusEffectStackData()[i].statusId);
                                if (statusEffectData != null && statusEffectData.ScalesInEndless())
                                {
                                    scaledStatusEffects[i].count = Mathf.CeilToInt(cardEffectState.GetParamStatusEffectStackData()[i].count * scaling);
                                }
                            }
                            cardEffectState.SetParamStatusEffects(scaledStatusEffects);
                        }
                    }
                    else if (scalingMode == CardEffectScalingMode.ParamInt)
                    {
                        // Example: a parameter of 7 at a scaling of 1.2 becomes ceil(8.4) = 9. The
                        // None mode matches neither branch and changes nothing.
                        cardEffectState.SetParamInt(Mathf.CeilToInt(cardEffectState.GetParamInt() * scaling));
                    }
                }
            }
        }
    }
}
