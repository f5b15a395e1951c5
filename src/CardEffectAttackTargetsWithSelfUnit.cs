/*
 * Makes the card's self unit take a combat turn in the room it currently stands in, aimed at the
 * card's targets. ApplyEffect stops early in four cases: there is no self unit, it has no room,
 * equipment is required and the unit has none, or the target list is empty. After the turn,
 * outside preview mode, it plays foreground move animations for the monsters in that room.
 */
#region

using LansaLix.Logging;
using LansaLix.Loading;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

#endregion

[SearchWindowPathAttribute("Units")]
public class CardEffectAttackTargetsWithSelfUnit : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return
            new PropDescriptions
            {
                { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Require Equipment", "")}
            };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        MonsterManager monsterManager = coreGameManagers.GetMonsterManager();
        HeroManager heroManager = coreGameManagers.GetHeroManager();
        RoomManager roomManager = coreGameManagers.GetRoomManager();

        CharacterState user = cardEffectParams.selfTarget;

        if (user == null)
        {
            yield break;
        }

        RoomState room = user.GetCurrentRoom(false);

        if (room == null)
        {
            yield break;
        }

        // ParamBool is labelled Require Equipment in the inspector; when it is set, a unit without
        // equipment does nothing at all.
        if (cardEffectState.GetParamBool() && !user.GetHasEquipment())
        {
            yield break;
        }

        // A unit with the sweep status passes a null target list to RunUnitTurn in place of the
        // card's chosen targets.
        List<CharacterState> targets = user.HasStatusEffect("sweep")
            ? null
            : cardEffectParams.targets;

        if (targets != null)
        {
            // Only a real, empty list ends the effect here; the null list chosen for sweep goes on
            // to the turn.
            if(targets.Count == 0)
            {
                yield break;
            }
        }

        yield return combatManager.RunUnitTurn(user, monsterManager, heroManager, room.GetRoomIndex(), false, targets);

        if (!coreGameManagers.GetSaveManager().PreviewMode)
        {
            TargetHelper.AttackInfo attackInfo = new TargetHelper.AttackInfo();
            // AttackInfo is filled only with the room's Monsters-team characters before the
            // animations are awaited.
            room.AddCharactersToList(attackInfo.othersInRoom, Team.Type.Monsters);
            yield return combatManager.DoForegroundMoveAnimations(attackInfo);
        }
    }
}
