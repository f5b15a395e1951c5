/*
 * Grants a configured status when a watched status is removed from a character. The number of
 * stacks added is the configured count times the stacks value carried by the removal params.
 * Initialize reads the watched id, the team and only the first configured status entry.
 * OnStatusEffectRemoved does both the filtering and the add. The add and adder hooks are empty and
 * the stack query methods return neutral values, so the relic never changes other status amounts.
 */
using System.Text;

public sealed class RelicEffectAddStatusEffectOnOtherStatusRemoved : RelicEffectBase, IOnStatusEffectAddedRelicEffect, IStatusEffectRelicEffect
{
    /// <summary>
    /// Reused by GetActivatedDescription, which clears it first on every call.
    /// </summary>
    private StringBuilder stringBuilder = new StringBuilder(20);
    private string otherStatusId = string.Empty;
    private Team.Type team;
    private string statusId = string.Empty;
    private int additionalStacks;
    
    /// <summary>
    /// Allowed to run in preview mode, while notifications from this effect are turned off.
    /// </summary>
    public override bool CanApplyInPreviewMode => true;
    public override bool CanShowNotifications => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNames.ParamString.GetFieldName()] = new PropDescription("Other Status ID");
        propDescriptions[RelicEffectFieldNames.ParamSourceTeam.GetFieldName()] = new PropDescription("Target Team");
        propDescriptions[RelicEffectFieldNames.ParamStatusEffects.GetFieldName()] = new PropDescription("Status Effects");

        return propDescriptions;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        team = relicEffectData.GetParamSourceTeam();
        otherStatusId = relicEffectData.GetParamString();
        StatusEffectStackData[] statusEffectDatas = relicEffectData.GetParamStatusEffects();
        // With an empty list, statusId stays empty and additionalStacks stays 0.
        if (statusEffectDatas.Length > 0)
        {
            // Only reads first status effect
            statusId = statusEffectDatas[0].statusId;
            additionalStacks = statusEffectDatas[0].count;
        }
    }
    
    public void OnStatusEffectAddedApplyMultiplier(OnStatusEffectAddedRelicEffectParams relicEffectParams)
    {
    }
    
    public void OnStatusEffectAddedApplyAdder(OnStatusEffectAddedRelicEffectParams relicEffectParams)
    {
    }

    public void OnStatusEffectRemoved(OnStatusEffectAddedRelicEffectParams relicEffectParams)
    {
        if (relicEffectParams.statusId != otherStatusId) 
            return;
        
        // A team of None accepts characters of any team.
        if (team != Team.Type.None && relicEffectParams.characterState.GetTeamType() != team)
            return;

        // Removals coming from these transfer and multiply card effects do not trigger the relic.
        if (relicEffectParams.fromEffectType == typeof(CardEffectTransferAllStatusEffects) ||
            relicEffectParams.fromEffectType == typeof(CardEffectMultiplyStatusEffect) ||
            relicEffectParams.fromEffectType == typeof(CardEffectTransferAllStatusEffectsFromUnit))
        {
            return;
        }

        // For example, 2 configured stacks and a stacksAdded of 3 add 6 stacks.
        relicEffectParams.characterState.AddStatusEffect(statusId, additionalStacks * relicEffectParams.stacksAdded);
        NotifyRelicTriggered(relicEffectParams.relicManager, relicEffectParams.characterState);
    }
    
    public int GetModifiedStatusEffectStacksFromMultiplier(StatusEffectStackData statusEffectStackData, CharacterState onCharacter)
    {
        // This relic effect does not modify other effect values, return default
        return statusEffectStackData.count;
    }

    public int GetStatusEffectStacksToAdd(StatusEffectStackData statusEffectStackData, CharacterState onCharacter)
    {
        // This relic effect does not add extra stacks to any effect, return 0
        return 0;
    }

    public override string GetActivatedDescription()
    {
        stringBuilder.Clear();
        // With additionalStacks of 3 this yields "+3 " followed by the localized status name.
        stringBuilder.Append($"+{additionalStacks} ");
        stringBuilder.Append(StatusEffectManager.GetLocalizedName(statusId, 1, false, true, false));
        return stringBuilder.ToString();
    }

    public StatusEffectStackData[] GetStatusEffects()
    {
        // Builds a new array on each call; the second entry lists the watched status with a count
        // of 0.
        StatusEffectStackData[] statusEffects = new StatusEffectStackData[2];
        statusEffects[0] = new StatusEffectStackData {statusId = statusId, count = additionalStacks};
        statusEffects[1] = new StatusEffectStackData {statusId = otherStatusId, count = 0};
        return statusEffects;
    }
    
    public int GetStatusEffectStacksToAddDeferred(StatusEffectStackData statusEffectStackData, CharacterState onCharacter)
    {
        // Like GetStatusEffectStacksToAdd, this contributes no deferred stacks.
        return 0;
    }
}
