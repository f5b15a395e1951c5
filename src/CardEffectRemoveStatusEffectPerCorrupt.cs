/*
 * Removes stacks of one status effect from the targets in list order, up to the selected room's
 * current corruption, then adjusts the room's corruption. A running total of removed stacks caps
 * each target, so the loop stops early once the corruption amount is used up. A missing status
 * parameter or a missing room ends the effect with no change.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectRemoveStatusEffectPerCorrupt : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects),
                new PropDescription("Status Effect", "")
            }
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        StatusEffectStackData statusStack = cardEffectState.GetParamStatusStack();
        if (statusStack == null)
        {
            yield break;
        }

        // The room comes from the params' selection through the room manager; without a room there
        // is nothing to measure against.
        RoomState room = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
        if (room == null)
        {
            yield break;
        }

        int numCorruptionToHeal = room.GetCurrentCorruption();
        int numStacksRemoved = 0;

        CharacterState.RemoveStatusEffectParams removeParams = new CharacterState.RemoveStatusEffectParams { showNotification = true, sourceRelicState = cardEffectParams.sourceRelic, sourceCardState = cardEffectParams.playedCard };
        for (int i = 0; i < cardEffectParams.targets.Count; i++)
        {
            // Stops once the removed stacks reach the corruption amount.
            if (numCorruptionToHeal - numStacksRemoved <= 0)
            {
                break;
            }

            CharacterState target = cardEffectParams.targets[i];
            // Each target gives up the lesser of what it holds and the amount left: with
            // corruption 5 and targets holding 3 and 4, the first loses 3 and the second loses 2.
            int stackCountRemoved = Mathf.Min(target.GetStatusEffectStacks(statusStack.statusId), numCorruptionToHeal - numStacksRemoved);

            numStacksRemoved += stackCountRemoved;
            target.RemoveStatusEffect(statusStack.statusId, stackCountRemoved, removeParams);
        }

        // In that example the result is 5 - 5 = 0; with corruption 5 and only 2 stacks found it is
        // 3, and this value is passed with the room's max corruption.
        int actualCorruptionHealed = numCorruptionToHeal - numStacksRemoved;
        yield return room.AdjustCorruption(coreGameManagers.GetCombatManager(), coreGameManagers.GetRelicManager(), actualCorruptionHealed, room.GetMaxCorruption(), false);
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
