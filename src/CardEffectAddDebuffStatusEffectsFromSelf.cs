/*
 * Copies the self target's negative-category status effects onto every target, skipping the
 * "eatmany" status. For each target it fills a pooled list with the self target's current stacks
 * and adds each qualifying status with the same count. If there is no self target, it logs an
 * error and stops before any target is touched. The editor inspector gets
 * PropDescriptions.DisplayNone.
 */
using System.Collections;
using System.Collections.Generic;


[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddDebuffStatusEffectsFromSelf : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // Without a self target there are no statuses to copy, so the coroutine ends here and no
        // target changes.
        if(cardEffectParams.selfTarget == null)
        {
            LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.Engine, "[CardEffectAddStatusEffectsFromSelf] Expected cardEffectParams.selfTarget to be valid");
            yield break;
        }

        foreach(CharacterState target in cardEffectParams.targets)
        {
            // The list comes from a pool and is scoped to this using block, so a fresh list is
            // used for each target and none is kept between targets.
            using (LansaLix.GenericPools.GetList(out List<CharacterState.StatusEffectStack> targetStatusEffects))
            {
                // The self target's statuses are read again for every target, so each target gets
                // the caster's stacks as they stand at that point in the loop.
                cardEffectParams.selfTarget.GetStatusEffects(ref targetStatusEffects);
                foreach (CharacterState.StatusEffectStack targetStatusEffect in targetStatusEffects)
                {
                    // We shouldn't just add every debuff in the world, notably: Eatmany is not expected to keep stacking
                    if (targetStatusEffect.State.GetStatusId() != "eatmany" && targetStatusEffect.State.GetDisplayCategory() == StatusEffectData.DisplayCategory.Negative)
                    {
                        // Each target gets the full self count and nothing is divided: with 3
                        // stacks of a negative status and two targets, each target gets 3.
                        target.AddStatusEffect(targetStatusEffect.State.GetStatusId(), targetStatusEffect.Count);
                    }
                }
            }
        }

        yield break;
    }
}
