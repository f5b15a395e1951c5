/*
 * Adds attack to characters of the configured team equal to their stacks of one status effect
 * multiplied by a fixed number. GetStatusEffects names that single status so the relic is tied to
 * it, and GetAdditionalAttack computes the bonus for one character on request. It also applies in
 * preview mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectAdjustAttackByStatusEffect : RelicEffectBase, IAddAttackRelicEffect, IStatusEffectRelicEffect
{
    /// <summary>
    /// Allows the bonus to take part in preview calculations as well.
    /// </summary>
    public override bool CanApplyInPreviewMode => true;
    
    private Team.Type team;
    /// <summary>
    /// Stays empty until Initialize finds at least one configured status effect.
    /// </summary>
    private string statusId = string.Empty;
    private int multiplier;
    private Dictionary<CharacterState, int> statusMapping = new Dictionary<CharacterState, int>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var statusParams = new PropDescriptions();
        statusParams[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Source Team");
        statusParams[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effect", "Only uses the first status effect");
        statusParams[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Multiplier");
            
        return statusParams;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        
        statusMapping.Clear();
        team = relicEffectData.GetParamSourceTeam();
        multiplier = relicEffectData.GetParamInt();
        var statusEffectStackDataArray = relicEffectData.GetParamStatusEffects();
        // Only the first configured status is used; an empty array leaves statusId unchanged.
        if (statusEffectStackDataArray.Length > 0)
        {
            statusId = statusEffectStackDataArray[0].statusId;
        }
    }
    
    public StatusEffectStackData[] GetStatusEffects()
    {
        // Only subscribe to the first status effect, we don't care about the count. Just any status.
        return new[]
        {
            new StatusEffectStackData() { statusId = statusId, count = 0 }
        };
    }
    
    public int GetAdditionalAttack(CharacterState character)
    {
        // Null or destroyed characters get no bonus.
        if (character == null || character.IsDestroyed)
        {
            return 0;
        }
        
        // Team.
        if (character.GetTeamType() != team)
        {
            return 0;
        }
        
        // Alright, verified we should amplify.
        return character.GetStatusEffectStacks(statusId) * multiplier;
    }
}
