/*
 * Reads how many stacks of a first status each target recorded for synergy, then adds a second
 * status in the same amount, or in a fixed amount when the bool parameter is set. Every target's
 * synergy record is cleared afterwards. The effect does nothing unless exactly two statuses are
 * configured: the first is the trigger and the second is the status to add.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectSynergizeStatusEffects : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects),
                new PropDescription("Two Status Effects", "First: The status to trigger off of. Second: The status to add when triggered.", null, false)
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool),
                new PropDescription("Only Add Single Stack", "When the first status is added, instead only add a single stack of the second instead of the same amount.", null, false)
            }
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        StatusEffectStackData[] statuses = cardEffectState.GetSourceCardEffectData().GetParamStatusEffects();
        if (statuses.Length != 2)
        {
            yield break;
        }
        for (int i = cardEffectParams.targets.Count - 1; i >= 0; i--)
        {
            CharacterState characterState = cardEffectParams.targets[i];
            // For example, a target that recorded 3 stacks of the trigger status receives 3 stacks
            // of the second status.
            int count = characterState.GetStatusStacksForSynergize(statuses[0].statusId);
            if (count > 0)
            {
                CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams
                {
                    sourceRelicState = cardEffectParams.sourceRelic,
                    sourceCardState = cardEffectParams.playedCard,
                    sourceIsHero = (cardEffectState.GetSourceTeamType() == Team.Type.Heroes),
                    fromEffectType = typeof(CardEffectSynergizeStatusEffects)
                };
                // With the bool set, the amount is the second status's configured count when it is
                // above 1, and 1 otherwise; configured counts of 0 or 1 both give 1, and 4 gives
                // 4.
                if (cardEffectState.GetParamBool())
                {
                    if (statuses[1].count > 1)
                    {
                        count = statuses[1].count;
                    }
                    else
                    {
                        count = 1;
                    }
                }
                // The argument in the position that carries the stack-modifier flag in the spawn
                // effect is false here for hidden triggers.
                characterState.AddStatusEffect(statuses[1].statusId, count, addStatusEffectParams, cardEffectParams.selfTarget, !cardEffectParams.isFromHiddenTrigger, false, false, false, false);
            }
            // Runs for every target, including those with no stacks, so recorded counts do not
            // carry over into the next use.
            characterState.ClearStatusStacksForSynergize();
        }
        yield break;
    }

    public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
    {
        GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
    }

    /// <summary>
    /// Static so tooltip lists can be built from the effect data alone; it adds both configured
    /// status ids.
    /// </summary>
    public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
    {
        foreach (StatusEffectStackData statusEffectStackData in cardEffectData.GetParamStatusEffects())
        {
            outStatusIdList.Add(statusEffectStackData.statusId);
        }
    }
}
