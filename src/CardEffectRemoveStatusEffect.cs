/*
 * Removes up to a configured number of stacks of one status effect from each target, optionally
 * only from targets of a set character subtype. TestEffect passes when no subtype is set or when
 * at least one target has it, and ApplyEffect repeats the subtype check for each target. One
 * pooled removal params object carries the card effect source and the notification flag for every
 * target. Tooltip status lists are delegated to the add-status effect's helper.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectRemoveStatusEffect : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects),
                new PropDescription("Status Effect To Remove", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.DisallowStatusEffectStackModifiers),
                new PropDescription("Disallow Status Effect Stack Modifiers", "Ignore bonus stack count effects from Traits and Relics")
            }
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A null or None subtype means the effect is not restricted, so the test passes even with
        // no targets.
        SubtypeData subtype = cardEffectState.GetTargetCharacterSubtype();
        if (subtype != null && !subtype.IsNone)
        {
            for (int i = 0; i < cardEffectParams.targets.Count; i++)
            {
                if (cardEffectParams.targets[i].GetHasSubtype(subtype))
                {
                    return true;
                }
            }

            return false;
        }

        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        StatusEffectStackData statusStack = cardEffectState.GetParamStatusStack();
        // With no status stack configured, the effect does nothing.
        if (statusStack == null)
        {
            yield break;
        }

        using (GenericPools.Get(out CharacterState.RemoveStatusEffectParams removeParams))
        {
            removeParams.ApplyEffectParams<CardEffectRemoveStatusEffect>(cardEffectParams);
            removeParams.showNotification = true;
            // The editor flag is inverted here: when it is set, trait and relic bonus stack
            // modifiers are skipped during removal.
            bool shouldApplyStackModifiers = !cardEffectState.GetDisallowStatusEffectStackModifiers();

            for (int i = 0; i < cardEffectParams.targets.Count; i++)
            {
                CharacterState target = cardEffectParams.targets[i];
                // Targets without the status are skipped before any other work.
                if (target.GetStatusEffectStacks(statusStack.statusId) == 0)
                {
                    continue;
                }

                // Removal is capped at what the target holds: a configured 5 against 3 held stacks
                // removes 3.
                int removeCount = Mathf.Min(statusStack.count, target.GetStatusEffectStacks(statusStack.statusId));

                SubtypeData subtype = cardEffectState.GetTargetCharacterSubtype();
                bool isSubtypeRemoval = subtype != null && !subtype.IsNone;
                if (isSubtypeRemoval)
                {
                    if (!target.GetHasSubtype(subtype))
                    {
                        continue;
                    }
                }

                target.RemoveStatusEffect(statusStack.statusId, removeCount, removeParams, shouldApplyStackModifiers);

                // Horde is checked after removal, so only a target left with zero horde stacks
                // goes through the sacrifice coroutine, and that coroutine finishes before the
                // next target.
                if (statusStack.statusId == StatusEffectConsts.horde && target.GetStatusEffectStacks(statusStack.statusId) == 0)
                {
                    // this character has sacrificed itself
                    yield return target.Sacrifice(cardEffectParams.playedCard);
                }
            }
        }
    }

    public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
    {
        GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
    }

    public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
    {
        // Shares the add-status effect's tooltip list, built from the same effect data.
        CardEffectAddStatusEffect.GetTooltipsStatusList(cardEffectData, ref outStatusIdList);
    }
}
