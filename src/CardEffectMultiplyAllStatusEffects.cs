/*
 * Multiplies the stacks of every status effect on each target, of any category, by the integer
 * parameter. It adds the difference between the new and current totals, so existing stacks never
 * shrink. Pooled add-params and a pooled stack list are borrowed for the whole call and returned
 * when their using blocks end, and the list is refilled for each target. The hidden-trigger flag
 * from the effect params is passed with each addition.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectMultiplyAllStatusEffects : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Multiplier")}
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        using (GenericPools.Get(out CharacterState.AddStatusEffectParams addStatusEffectParams))
        {
            addStatusEffectParams.ApplyEffectParams<CardEffectMultiplyAllStatusEffects>(cardEffectState, cardEffectParams);

            using (GenericPools.GetList(out List<CharacterState.StatusEffectStack> statusEffectStacks))
            {
                for (var i = cardEffectParams.targets.Count - 1; i >= 0; i--)
                {
                    var target = cardEffectParams.targets[i];

                    target.GetStatusEffects(ref statusEffectStacks);
                    foreach (var statusEffectStack in statusEffectStacks)
                    {
                        var statusEffectId = statusEffectStack.State.GetStatusId();
                        var multiplyValue = cardEffectState.GetParamInt();
                        var stacksBefore = statusEffectStack.Count;
                        // With 4 stacks and a multiplier of 3 the total is 12, so 8 are added. A
                        // multiplier of 1 adds nothing, and a multiplier of 0 or less gives a
                        // total of 0 or less; both are skipped.
                        var newTotalStacks = stacksBefore * multiplyValue; // this does not guarantee an increase, so we'll check here
                        if (newTotalStacks <= 0) continue;
                        var stacksToAdd = newTotalStacks - stacksBefore;
                        if (stacksToAdd <= 0) continue;
                        target.AddStatusEffect(statusEffectId, stacksToAdd, addStatusEffectParams, isFromHiddenTrigger: cardEffectParams.isFromHiddenTrigger);
                    }
                }
            }
        }

        yield break;
    }
}
