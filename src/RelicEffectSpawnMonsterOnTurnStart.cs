/*
 * At the start of each player turn, after the draw, spawns every configured character as a monster
 * in a random enabled room. For each character it tries rooms 0, 1 and 2 in random order until one
 * spawn succeeds, picking the front or back slot by an even roll. Each successful spawn shows a
 * notification tied to this relic and waits a short delay before the next. The same configured
 * list also feeds the tooltip and character loading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed class RelicEffectSpawnMonsterOnTurnStart : RelicEffectAddCardBase, 
                                                         ITurnPhaseStartOfPlayerTurnAfterDrawRelicEffect, 
                                                         ICharacterGeneratingRelicEffect, IRelicGiveCharactersEffect
{
    private List<CharacterData> paramCharacters = new List<CharacterData>();
        
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacters),
                new PropDescription("Characters", "")
            }
        };
    }
        
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        paramCharacters = relicEffectData.GetParamCharacters();
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // An empty character list skips the effect.
        return paramCharacters.Count > 0;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        // Reused for each character and refilled with the three candidate rooms.
        HashSet<int> roomIndexes = new HashSet<int>(3);
        foreach (CharacterData characterData in paramCharacters)
        {
            roomIndexes.Clear();
            roomIndexes.Add(0);
            roomIndexes.Add(1);
            roomIndexes.Add(2);
                
            CharacterState characterState = null;
            // Stops once a spawn succeeds or all three rooms have been tried; a character that
            // fits nowhere is skipped.
            while (roomIndexes.Count > 0 && characterState == null)
            {
                int roomIndex = roomIndexes.RandomElement(RngId.Battle);
                roomIndexes.Remove(roomIndex);
                if (roomManager.GetRoomEnabled(roomIndex))
                {
                    // Rolls of 50–99 choose FrontSlot and rolls of 0–49 choose BackSlot, an even
                    // split.
                    SpawnMode spawnMode = RandomManager.Range(0, 100, RngId.Battle) >= 50 ? SpawnMode.FrontSlot : SpawnMode.BackSlot;
                    // The callback sets characterState; it stays null on failure, so the loop
                    // tries another room.
                    yield return coreGameManagers.GetMonsterManager().CreateMonsterState(characterData, null, roomIndex, character =>
                    {
                        characterState = character;
                    }, spawnMode);
                    if (characterState != null)
                    {
                        characterState.ShowNotification(string.Empty, PopupNotificationUI.Source.General, _srcRelicState);
                        yield return CoreUtil.WaitForSecondsOrBreak(coreGameManagers.GetCombatManager().ActiveTiming.RelicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay);
                    }
                }
            }
        }
    }
        
    public CharacterData GetGeneratedCharacterDataForTooltip()
    {
        // Tooltips ask for the character at index 0 only.
        return paramCharacters.GetValueOrDefault(0);
    }

    public void CollectAllPossibleCharactersGivenByRelicForLoading(List<CharacterData> characterDatas)
    {
        // Adds the whole list so every character this relic can spawn is collected.
        characterDatas.AddRange(paramCharacters);
    }
}
