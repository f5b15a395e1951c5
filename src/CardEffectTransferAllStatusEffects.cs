/*
 * Collects every stack of one status from all heroes and monsters in the first target's room and
 * strips them from those units. The total is then split evenly across the effect's targets, and
 * the first target also takes the remainder. The status is chosen with the inherited
 * GetStatusEffectStack, and the effect stops if there is no status or no target.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectTransferAllStatusEffects : CardEffectAddStatusEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects),
                new PropDescription("Status Effect To Transfer", "If more than one provided, chooses one at random", null, false)
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseStatusEffectStackMultiplier),
                new PropDescription("Use Status Effect Stack Multiplier", "Multiply the number of stacks added by the number of this type of status effect the target already has.", null, false)
            }
        };
    }

    /// <summary>
    /// Reused between calls and cleared at the start of each apply.
    /// </summary>
    private List<CharacterState> charsInTargetRoom = new List<CharacterState>();

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        StatusEffectStackData statusStack = CardEffectAddStatusEffect.GetStatusEffectStack(cardEffectState.GetSourceCardEffectData(), cardEffectState, cardEffectParams.targets, cardEffectParams.selfTarget, coreGameManagers, false);
        if (statusStack == null)
        {
            yield break;
        }
        if (cardEffectParams.targets.Count <= 0)
        {
            yield break;
        }
        // Only the first target's room is gathered from.
        RoomState currentRoom = cardEffectParams.targets[0].GetCurrentRoom(false);
        this.charsInTargetRoom.Clear();
        currentRoom.AddCharactersToList(this.charsInTargetRoom, Team.Type.Heroes | Team.Type.Monsters, false, true);
        CharacterState.RemoveStatusEffectParams removeStatusEffectParams = new CharacterState.RemoveStatusEffectParams
        {
            showNotification = true,
            sourceRelicState = cardEffectParams.sourceRelic,
            sourceCardState = cardEffectParams.playedCard
        };
        int totalStacks = 0;
        foreach (CharacterState characterState in this.charsInTargetRoom)
        {
            int statusEffectStacks = characterState.GetStatusEffectStacks(statusStack.statusId);
            totalStacks += statusEffectStacks;
            // Removes exactly the stacks each unit holds, so targets lose their own stacks too
            // before the total is shared back out.
            characterState.RemoveStatusEffect(statusStack.statusId, statusEffectStacks, removeStatusEffectParams, true);
        }
        // With 7 stacks and 3 targets, each target gets 2 and the remainder is 1, so targets[0]
        // ends with 3 stacks and the total of 7 is kept.
        int stacksPerTarget = Mathf.FloorToInt(totalStacks / (float)cardEffectParams.targets.Count);
        int remainder = totalStacks % cardEffectParams.targets.Count;
        for (int i = cardEffectParams.targets.Count - 1; i >= 0; i--)
        {
            CharacterState target = cardEffectParams.targets[i];
            CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams
            {
                sourceRelicState = cardEffectParams.sourceRelic,
                sourceIsHero = (cardEffectState.GetSourceTeamType() == Team.Type.Heroes),
                fromEffectType = typeof(CardEffectTransferAllStatusEffects)
            };
            int count = (i == 0) ? (stacksPerTarget + remainder) : stacksPerTarget;
            // Stack modifiers are turned off here by passing false in the position the spawn
            // effect fills from its allow-stack-modifiers setting.
            target.AddStatusEffect(statusStack.statusId, count, addStatusEffectParams, null, false, false, true, false, false);
        }
        yield break;
    }
}
