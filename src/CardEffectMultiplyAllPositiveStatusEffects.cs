/*
 * Multiplies the stacks of each positive status effect on each target by the integer parameter,
 * and skips the status with id "horde". Stacks are never removed: it adds only the difference
 * between the multiplied total and the current count. One pooled add-params object, filled once
 * from this effect, serves every target. A pooled stack list is refilled for each target, and both
 * go back to their pools when their using blocks end.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectMultiplyAllPositiveStatusEffects : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
                new PropDescription("Multiplier")
            }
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

                    // The same pooled list is refilled through ref for each target in turn.
                    target.GetStatusEffects(ref statusEffectStacks);

                    foreach (var statusEffectStack in statusEffectStacks)
                    {
                        // Both the id check and the category check must pass; statuses in any
                        // other display category are left untouched.
                        if (statusEffectStack.State.GetStatusId() == "horde" || statusEffectStack.State.GetDisplayCategory() != StatusEffectData.DisplayCategory.Positive)
                        {
                            continue;
                        }

                        var statusEffectId = statusEffectStack.State.GetStatusId();
                        var multiplyValue = cardEffectState.GetParamInt();
                        var stacksBefore = statusEffectStack.Count;
                        // With 3 stacks and a multiplier of 2 the total is 6, so 3 are added. A
                        // multiplier of 1 leaves nothing to add, and 0 or a negative value gives a
                        // total of 0 or less, so both cases are skipped.
                        var newTotalStacks = stacksBefore * multiplyValue; // this does not guarantee an increase, so we'll check here
                        if (newTotalStacks <= 0) continue;
                        var stacksToAdd = newTotalStacks - stacksBefore;
                        if (stacksToAdd <= 0) continue;
                        target.AddStatusEffect(statusEffectId, stacksToAdd, addStatusEffectParams);
                    }
                }
            }
        }

        yield break;
    }
}
