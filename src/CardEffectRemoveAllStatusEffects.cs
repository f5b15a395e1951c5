/*
 * Removes the visible status effects of one display category from each target, either all of their
 * stacks or half rounded up. The category comes from the int parameter and the half flag from the
 * bool parameter, and the inspector descriptions expose both to the editor. One pooled list is
 * reused across targets: it is filled from each target's effects and cleared before the next
 * target. Testing always passes.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectRemoveAllStatusEffects : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
                new PropDescription("Status Effect Type", "", typeof(StatusEffectData.DisplayCategory))
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool),
                new PropDescription("Remove Half", "")
            },

        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // The int parameter is narrowed to a byte before it becomes the category, so only its low
        // eight bits choose the category.
        StatusEffectData.DisplayCategory cardEffectCategory = (StatusEffectData.DisplayCategory)(byte)cardEffectState.GetParamInt();
        bool removeHalf = cardEffectState.GetParamBool();
        CharacterState.RemoveStatusEffectParams removeStatusParams = new CharacterState.RemoveStatusEffectParams { showNotification = true, sourceRelicState = cardEffectParams.sourceRelic, sourceCardState  = cardEffectParams.playedCard};

        using (GenericPools.GetList(out List<CharacterState.StatusEffectStack> targetStatusEffectList))
        {
            for (int i = 0; i < cardEffectParams.targets.Count; i++)
            {
                CharacterState target = cardEffectParams.targets[i];
                target.GetStatusEffects(ref targetStatusEffectList);

                for (int j = 0; j < targetStatusEffectList.Count; j++)
                {
                    // Hidden effects are left in place even when their category matches.
                    if (targetStatusEffectList[j].State.GetDisplayCategory() == cardEffectCategory && !targetStatusEffectList[j].State.IsHidden())
                    {
                        int removeCount = targetStatusEffectList[j].Count;
                        if (removeHalf)
                        {
                            // Half is rounded up, so 5 stacks remove 3 and 1 stack removes 1;
                            // without the flag all 5 stacks go.
                            removeCount = Mathf.CeilToInt(removeCount / 2.0f);
                        }

                        target.RemoveStatusEffect(targetStatusEffectList[j].State.GetStatusId(), removeCount, removeStatusParams);
                        // The applied VFX plays once for each removed effect, not once per target.
                        target.GetCharacterUI().ShowEffectVFX(target, cardEffectState.GetAppliedVFX(), cardEffectParams.appliedVfxId);
                    }

                }

                // Clearing here means the next target's effects are not mixed with this target's.
                targetStatusEffectList.Clear();
            }
        }
        yield break;
    }
}
