/*
 * Adds a configured status to each target that has at least a required number of stacks of another
 * status. Setup reads two status entries from the effect state: the first is the requirement
 * (status id and minimum count) and the second is the status to add. TestEffect passes when any
 * one target meets the requirement, while ApplyEffect checks every target again on its own. Setup
 * has to run before TestEffect and ApplyEffect, because both read the fields it sets. Tooltip
 * statuses come from CardEffectAddStatusEffect's static helper.
 */
using System.Collections;
using System.Collections.Generic;


[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddStatusEffectOnStatusThreshold : CardEffectBase
{
    /// <summary>
    /// Its count is a minimum: a target qualifies when its stacks are equal to or greater than it.
    /// </summary>
    private StatusEffectStackData statusRequirement;
    private StatusEffectStackData statusToAdd;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions result = new PropDescriptions();

        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects)]
            = new PropDescription("Two Status Effects", "First: Requirement.\nSecond: Status effect to add.");

        return result;
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);

        // Both entries are indexed directly, so the parameter array needs at least two entries.
        StatusEffectStackData[] statuses = cardEffectState.GetParamStatusEffectStackData();
        statusRequirement = statuses[0];
        statusToAdd = statuses[1];
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // With no requirement set, the effect never counts as applicable.
        if (statusRequirement == null)
        {
            return false;
        }

        foreach(CharacterState target in cardEffectParams.targets)
        {
            int characterStacks = target.GetStatusEffectStacks(statusRequirement.statusId);

            // Example: with a requirement count of 3, a target holding 3 stacks qualifies and one
            // holding 2 does not, so one such target is enough for the effect to pass.
            if (characterStacks >= statusRequirement.count)
            {
                return true;
            }
        }

        return false;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // A missing entry skips the whole effect without changing any target.
        if (statusRequirement == null || statusToAdd == null)
        {
            yield break;
        }

        foreach (CharacterState target in cardEffectParams.targets)
        {
            int characterStacks = target.GetStatusEffectStacks(statusRequirement.statusId);

            // A target below the threshold is left alone, even when another target made TestEffect
            // pass.
            if (characterStacks >= statusRequirement.count)
            {
                // Each qualifying target gets statusToAdd.count stacks, with the self target
                // passed as the source.
                target.AddStatusEffect(statusToAdd.statusId, statusToAdd.count,
                    cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger);
            }
        }
    }

    public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
    {
        GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
    }

    /// <summary>
    /// Static, so callers that only have the card effect data can get the tooltip list without an
    /// effect state.
    /// </summary>
    public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
    {
        CardEffectAddStatusEffect.GetTooltipsStatusList(cardEffectData, ref outStatusIdList);
    }

   
}
