/*
 * Spawns a hero the way CardEffectSpawnHero does, but with a different test. When the effect has a
 * self target, the test checks that the self target's room holds at most one living hero. Without
 * a self target, it checks the hero data and a free hero point, and defers to the base test when
 * no room is selected. ApplyEffect picks and spawns the hero exactly as CardEffectSpawnHero does,
 * and the effect is allowed in preview mode.
 */
using UnityEngine;
using LansaLix;
using System.Collections;
using System.Linq;

public class CardEffectSpawnHeroIfNoOtherHeroUnits : CardEffectBase
{
    public override bool CanApplyInPreviewMode { get => true; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCharacterData), new PropDescription("Hero To Spawn", "") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCharacterDataPool), new PropDescription("Hero To Spawn Pool", "") }
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // With a self target, neither the hero data nor a free hero point is checked.
        if (cardEffectParams.selfTarget != null) {
            var room = cardEffectParams.selfTarget.GetCurrentRoom();
            if (room == null) {
                return false;
            }

            // The pooled list is returned when the using block ends, including on the return
            // inside it.
            using (LansaLix.GenericPools.GetList<CharacterState>(out var otherAllyUnits)) {
                room.AddCharactersToList(otherAllyUnits, Team.Type.Heroes, allowDead: false);   
                // A count of one passes, so a room whose only living hero is the self target still
                // qualifies. Two or more heroes fail.
                return otherAllyUnits.Count <= 1;
            }
        }
        else {
            var pool = cardEffectState.GetParamCharacterDataPool();
            if ((pool?.Count ?? 0) == 0 && cardEffectState.GetParamCharacterData() == null)
            {
                return false;
            }

            var room = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
            if (room != null) {
                return room.GetFirstEmptyHeroPoint() != null;
            }
            
            // Reached only without a self target and without a selected room.
            return base.TestEffect(cardEffectState, cardEffectParams, coreGameManagers);
        }
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var pool = cardEffectState.GetParamCharacterDataPool();
        // The hero count is not checked again at apply time.
        var characterData = (pool?.Count ?? 0) > 0 ? pool.RandomElement(RngId.Battle) : cardEffectState.GetParamCharacterData();

        if (characterData == null)
        {
            yield break;
        }

        CharacterState summonedCharacterState = null;
        yield return coreGameManagers.GetHeroManager().SpawnHeroInRoom(characterData, cardEffectParams.selectedRoom, onCharacterSpawned: spawned => summonedCharacterState = spawned, createInPreviewState: coreGameManagers.GetSaveManager().PreviewMode);
        yield return coreGameManagers.GetRoomManager().HandleRoomUnitOrderPossiblyChanged();
    }
}
