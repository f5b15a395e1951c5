/*
 * Removes a status effect from the first target only when that target holds enough stacks of a
 * second, required status. Setup reads the two statuses from the parameter list into fields, so it
 * must run before TestEffect and ApplyEffect, which both guard against missing values. ApplyEffect
 * does not recheck the threshold itself.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectRemoveStatusEffectOnStatusThreshold : CardEffectBase
{
    /// <summary>
    /// Filled in Setup from the first and second parameter entries, and null until then.
    /// </summary>
    private StatusEffectStackData statusRequirement;
    private StatusEffectStackData statusToRemove;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects),
                new PropDescription("Two Status Effects", "First: Requirement.\nSecond: Status effect to remove.")
            }
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);

        StatusEffectStackData[] statusList = cardEffectState.GetParamStatusEffectStackData();
        // The parameter list must hold at least two entries: index 0 is the requirement and index
        // 1 is the status to remove.
        statusRequirement = statusList[0];
        statusToRemove = statusList[1];
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        List<CharacterState> targets = cardEffectParams.targets;

        if (targets.Count <= 0)
        {
            return false;
        }

        if (statusRequirement == null || statusToRemove == null)
        {
            return false;
        }

        // Only the first target is examined; any other targets in the list are ignored.
        CharacterState target = targets[0];
        int numRequirementStacks = target.GetStatusEffectStacks(statusRequirement.statusId);
        // The requirement is inclusive, so a required count of 3 passes with exactly 3 stacks.
        return target.HasStatusEffect(statusToRemove.statusId) && numRequirementStacks >= statusRequirement.count;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        List<CharacterState> targets = cardEffectParams.targets;

        if (targets.Count <= 0)
        {
            yield break;
        }

        if (statusRequirement == null || statusToRemove == null)
        {
            yield break;
        }

        CharacterState.RemoveStatusEffectParams removeParams = new CharacterState.RemoveStatusEffectParams { showNotification = true, sourceCardState = cardEffectParams.playedCard};
        // Removes the configured count of the second status, not necessarily every stack of it.
        targets[0].RemoveStatusEffect(statusToRemove.statusId, statusToRemove.count, removeParams);
    }

    public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
    {
        GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
    }

    public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
    {
        CardEffectAddStatusEffect.GetTooltipsStatusList(cardEffectData, ref outStatusIdList);
    }
}
