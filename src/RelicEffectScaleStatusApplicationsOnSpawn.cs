/*
 * Scales status-effect stack counts on hero characters as they enter combat, and reports the same
 * scaling for previews without changing live state. Initialize copies the relic parameters into
 * fields that both paths read. OnCharacterAdded and GetStatusEffectAdjustments apply the same team
 * and subtype filters. They then optionally scale starting statuses and the status arrays of
 * CardEffectAddStatusEffect and CardEffectEnchant trigger effects, and both consult
 * ShouldScaleStatus and require the status data to report ScalesInEndless. The live path adds
 * stacks or rewrites effect parameters on the CharacterState, while the preview path only records
 * deltas in a CharacterStatusEffectAdjustments result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed class RelicEffectScaleStatusApplicationsOnSpawn : RelicEffectBase, ICharacterStatusEffectAdjustmentRelicEffect
{
    /// <summary>
    /// Names the six generic parameter slots that Initialize reads, so the float and bool slots
    /// have a meaning in the editor.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamExcludeCharacterSubtypes),
                new PropDescription("Excluded Subtypes", "")
            },
            {
                RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamFloat),
                new PropDescription("Scale Multiplier", "")
            },
            {
                RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
                new PropDescription("Scale Starting Statuses", "")
            },
            {
                RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool2),
                new PropDescription("Scale Statuses Applied", "")
            },
            {
                RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool3),
                new PropDescription("Only Scale Statuses in List", "")
            },
            {
                RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects),
                new PropDescription("Statuses to Scale", "")
            }
        };
    }

    /// <summary>
    /// Must run before OnCharacterAdded or GetStatusEffectAdjustments; until then both flags are
    /// false and the arrays are empty, so neither path scales anything.
    /// </summary>
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        excludeCharacterSubtypes = relicEffectData.GetParamExcludeCharacterSubtypes();
        scaleFactor = relicEffectData.GetParamFloat();
        statusesToScale = relicEffectData.GetParamStatusEffects();
        scaleStartingStatuses = relicEffectData.GetParamBool();
        scaleStatusesApplied = relicEffectData.GetParamBool2();
        onlyScaleStatusesInList = relicEffectData.GetParamBool3();
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        // Only heroes are scaled; characters on any other team leave the coroutine at once.
        if (character.GetTeamType() != Team.Type.Heroes)
            yield break;

        // A character with any excluded subtype is skipped entirely, even if its statuses are in
        // the list.
        foreach (SubtypeData excludedSubtype in excludeCharacterSubtypes)
        {
            if (character.GetHasSubtype(excludedSubtype))
                yield break;
        }

        if (scaleStartingStatuses)
        {
            ScaleStartingStatusEffects(character, scaleFactor, coreGameManagers);
        }

        if (scaleStatusesApplied)
        {
            // Both effect types carry status stack arrays; each is matched by exact runtime type
            // in ScaleCardEffect, so subclasses are not scaled.
            ScaleCardEffect(character, typeof(CardEffectAddStatusEffect), scaleFactor, coreGameManagers);
            ScaleCardEffect(character, typeof(CardEffectEnchant), scaleFactor, coreGameManagers);
        }
    }

    /// <summary>
    /// With the list filter off every status passes; with it on, an empty statusesToScale lets
    /// nothing pass. Matching is by exact statusId string.
    /// </summary>
    private bool ShouldScaleStatus(string statusId)
    {
        if (!onlyScaleStatusesInList)
            return true;

        foreach (StatusEffectStackData status in statusesToScale)
        {
            if (status.statusId == statusId)
                return true;
        }

        return false;
    }
    
    private void ScaleStartingStatusEffects(CharacterState character, float scaling, ICoreGameManagers coreGameManagers)
    {
        // Characters without source data have no starting list to read, so nothing is added.
        if (character.GetSourceCharacterData() == null)
            return;

        using var addons = LansaLix.GenericPools.GetList<CharacterState.StatusEffectStack>(out _);
        foreach (StatusEffectStackData status in character.GetSourceCharacterData().GetStartingStatusEffects())
        {
            var statusId = status.statusId;
            StatusEffectData statusEffectData = coreGameManagers.GetStatusEffectManager().GetStatusEffectDataById(statusId, true);
            if (statusEffectData != null && statusEffectData.ScalesInEndless() && ShouldScaleStatus(statusId))
            {
                // Only the shortfall is added because the starting stacks are already on the
                // character. Example: count 5 with scaling 1.5 gives ceil(7.5) = 8, so a delta of
                // 3 is added; a factor at or below 1 gives a delta of 0 or less, and nothing is
                // removed.
                int numDesired = Mathf.CeilToInt(status.count * scaling);
                int numAlready = status.count;
                int delta = numDesired - numAlready;
                if (delta > 0)
                {
                    CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams { spawnEffect = true };
                    character.AddStatusEffect(statusId, delta, addStatusEffectParams, null, true, false, true);
                }
            }
        }
    }

    /// <summary>
    /// Preview counterpart of ScaleStartingStatusEffects: the same arithmetic on CharacterData, but
    /// the delta is recorded with no trigger and -1 indexes instead of being added to a character.
    /// </summary>
    private void ScaleStartingStatusEffectsForPreview(CharacterData characterData, float scaling, StatusEffectManager statusEffectManager, CharacterStatusEffectAdjustments result)
    {
        foreach (var status in characterData.GetStartingStatusEffects())
        {
            string statusId = status.statusId;
            StatusEffectData statusEffectData = statusEffectManager.GetStatusEffectDataById(statusId);
            if (statusEffectData != null && statusEffectData.ScalesInEndless() && ShouldScaleStatus(statusId))
            {
                int numDesired = Mathf.CeilToInt(status.count * scaling);
                int numAlready = status.count;
                int delta = numDesired - numAlready;
                if (delta > 0)
                {
                    result.Add(statusId, null, -1, -1, delta);
                }
            }
        }
    }

    /// <summary>
    /// Rewrites matching trigger effects on the character's own CardEffectState objects. A fresh
    /// array of fresh StatusEffectStackData entries is built and swapped in, so the original
    /// entries keep their counts; statuses that do not qualify are copied unchanged.
    /// </summary>
    private void ScaleCardEffect(CharacterState character, Type cardEffectType, float scaling, ICoreGameManagers coreGameManagers)
    {
        foreach (CharacterTriggerState trigger in character.GetTriggers())
        {
            foreach (CardEffectState cardEffectState in trigger.GetEffectStates())
            {
                if (cardEffectState.GetCardEffect() != null && cardEffectState.GetCardEffect() != null && cardEffectState.GetCardEffect().GetType() == cardEffectType)
                {
                    StatusEffectStackData[] originalParam = cardEffectState.GetParamStatusEffectStackData();
                    if (originalParam != null && originalParam.Length > 0)
                    {
                        StatusEffectStackData[] newParam = new StatusEffectStackData[cardEffectState.GetParamStatusEffectStackData().Length];
                        for (int i = 0; i < newParam.Length; i++)
                        {
                            newParam[i] = new StatusEffectStackData();
                            newParam[i].statusId = originalParam[i].statusId;
                            newParam[i].count = originalParam[i].count;

                            StatusEffectData statusEffectData = coreGameManagers.GetStatusEffectManager().GetStatusEffectDataById(originalParam[i].statusId, true);
                            if (statusEffectData != null)
                            {
                                if (statusEffectData.ScalesInEndless() && ShouldScaleStatus(statusEffectData.GetStatusId()))
                                {
                                    // Unlike starting statuses, the count is replaced outright, so
                                    // a factor below 1 lowers it. Example: count 3 with scaling
                                    // 1.5 gives ceil(4.5) = 5.
                                    newParam[i].count = Mathf.CeilToInt(originalParam[i].count * scaling);
                                }
                            }
                        }
                        cardEffectState.SetParamStatusEffects(newParam);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Preview counterpart of ScaleCardEffect; it walks effects by index because result keys its
    /// adjustments by trigger, effect index and parameter index.
    /// </summary>
    private void ScaleCardEffectForPreview(CharacterData characterData, Type cardEffectType, float scaling, StatusEffectManager statusEffectManager, CharacterStatusEffectAdjustments result)
    {
        foreach (var trigger in characterData.GetTriggers())
        {
            for (int cardEffectIndex = 0; cardEffectIndex < trigger.GetEffects().Count; ++cardEffectIndex)
            {
                CardEffectData cardEffectData = trigger.GetEffects()[cardEffectIndex];
                if (cardEffectData.GetEffectStateType() == cardEffectType)
                {
                    StatusEffectStackData[] originalParam = cardEffectData.GetParamStatusEffectStackData();
                    if (originalParam != null && originalParam.Length > 0)
                    {
                        for (int paramIndex = 0; paramIndex < originalParam.Length; ++paramIndex)
                        {
                            StatusEffectData statusEffectData = statusEffectManager.GetStatusEffectDataById(originalParam[paramIndex].statusId);
                            if (statusEffectData != null && statusEffectData.ScalesInEndless() && ShouldScaleStatus(statusEffectData.GetStatusId()))
                            {
                                int originalValue = originalParam[paramIndex].count;
                                // Folds in adjustments already recorded for this slot, so scaling
                                // applies on top of them. Example: base 4 plus an earlier +2 is 6;
                                // with scaling 1.5, ceil(9) − 6 = 3 is recorded.
                                originalValue += result.GetAdjustmentForEffect(trigger, cardEffectIndex, paramIndex);
                                int adjustment = Mathf.CeilToInt(originalValue * scaling) - originalValue;
                                // Recorded even when the adjustment is zero or negative, matching
                                // the live path, which overwrites the count rather than only
                                // raising it.
                                result.Add(originalParam[paramIndex].statusId, trigger, cardEffectIndex, paramIndex, adjustment);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Preview entry point. The team check and subtype exclusion mirror OnCharacterAdded.
    /// </summary>
    public void GetStatusEffectAdjustments(CharacterData characterData, Team.Type team, RelicManager relicManager, StatusEffectManager statusEffectManager, CharacterStatusEffectAdjustments result)
    {
        if (team != Team.Type.Heroes)
            return;

        foreach (SubtypeData excludedSubtype in excludeCharacterSubtypes)
        {
            if (characterData.GetSubtypes().Contains(excludedSubtype))
                return;
        }

        if (scaleStartingStatuses)
        {
            ScaleStartingStatusEffectsForPreview(characterData, scaleFactor, statusEffectManager, result);
        }

        if (scaleStatusesApplied)
        {
            ScaleCardEffectForPreview(characterData, typeof(CardEffectAddStatusEffect), scaleFactor, statusEffectManager, result);
            ScaleCardEffectForPreview(characterData, typeof(CardEffectEnchant), scaleFactor, statusEffectManager, result);
        }
    }

    /// <summary>
    /// Defaults to empty so the subtype loops have nothing to iterate until Initialize replaces it.
    /// </summary>
    private SubtypeData[] excludeCharacterSubtypes = Array.Empty<SubtypeData>();

    /// <summary>
    /// Multiplier for stack counts; every scaled result is rounded up with CeilToInt.
    /// </summary>
    private float scaleFactor;
    private bool scaleStartingStatuses;
    private bool scaleStatusesApplied;

    /// <summary>
    /// Only consulted when onlyScaleStatusesInList is true.
    /// </summary>
    private StatusEffectStackData[] statusesToScale = new StatusEffectStackData[]{};
    private bool onlyScaleStatusesInList;
}
