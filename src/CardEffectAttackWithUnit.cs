/*
 * Makes every target unit take a combat turn in one shared room. That room is either the selected
 * room, when ParamBool2 is set, or the room of the first target. With Require Equipment set,
 * targets without equipment are skipped one at a time rather than ending the effect. Turns run one
 * after another, each awaited. Outside preview mode, the monsters in the room then get foreground
 * move animations.
 */
#region

using System.Collections;
using LansaLix.Logging;
using LansaLix.Loading;
using UnityEngine;

#endregion

[SearchWindowPathAttribute("Units")]
public class CardEffectAttackWithUnit : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return
            new PropDescriptions
            {
                { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Require Equipment", "")},
                { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool2), new PropDescription("Use Selected Room", "FALSE - Use Attackers Current Room")}
            };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        MonsterManager monsterManager = coreGameManagers.GetMonsterManager();
        HeroManager heroManager = coreGameManagers.GetHeroManager();
        RoomManager roomManager = coreGameManagers.GetRoomManager();

        // This check has to come before targets[0] is read below; an empty list would otherwise
        // throw there.
        if (cardEffectParams.targets.Count == 0)
        {
            yield break;
        }

        bool useSelectedRoom = cardEffectState.GetParamBool2();
        // Only targets[0] decides the room, so two targets standing in different rooms both take
        // their turns in the first target's room.
        RoomState room = useSelectedRoom ? roomManager.GetRoom(roomManager.GetSelectedRoom()) : cardEffectParams.targets[0].GetCurrentRoom(false);

        if (room == null)
        {
            yield break;
        }

        bool requireEquipment = cardEffectState.GetParamBool();

        foreach (CharacterState characterState in cardEffectParams.targets)
        {
            if (requireEquipment)
            {
                if (!characterState.GetHasEquipment())
                {
                    continue;
                }
            }

            // Unlike the self-unit effect, the target list passed here is null, so each unit takes
            // its turn without a given target list.
            yield return combatManager.RunUnitTurn(characterState, monsterManager, heroManager, room.GetRoomIndex(), false, null, true);
        }

        // The animation runs once after all turns, for the same room used by every turn.
        if (!coreGameManagers.GetSaveManager().PreviewMode)
        {
            TargetHelper.AttackInfo attackInfo = new TargetHelper.AttackInfo();
            room.AddCharactersToList(attackInfo.othersInRoom, Team.Type.Monsters);
            yield return combatManager.DoForegroundMoveAnimations(attackInfo);
        }
    }
}
