/*
 * At the start of a battle, spawns a configured list of characters into one room: as heroes, as
 * monsters, or both when both team flags are set. Initialize copies the room index, team flags and
 * character list from the effect data. The start-of-battle test only checks the index against the
 * room count. The apply step selects the room, spawns each character in turn with a pause after
 * each success, and pauses once more at the end. The same list also answers tooltip and preloading
 * queries.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Relic giving class that spawns the given characters in a room at the start of battle.
/// </summary>
public sealed class RelicEffectSpawnUnitStartOfCombat : RelicEffectBase, ITurnPhaseStartOfBattleRelicEffect, ICharacterGeneratingRelicEffect, IRelicGiveCharactersEffect {
    override public PropDescriptions CreateEditorInspectorDescriptions() {
        return new PropDescriptions {
            { RelicEffectFieldNamesHelper.GetFieldName( RelicEffectFieldNames.ParamInt ), new PropDescription("Room Index", "") },
            { RelicEffectFieldNamesHelper.GetFieldName( RelicEffectFieldNames.ParamSourceTeam ), new PropDescription("Target Team", "") },
            { RelicEffectFieldNamesHelper.GetFieldName( RelicEffectFieldNames.ParamCharacters ), new PropDescription("Characters", "") },
        };
    }
    
    public override void Initialize( RelicState relicState, RelicData relicData, RelicEffectData relicEffectData ) {
        base.Initialize( relicState, relicData, relicEffectData );
        roomIndex = relicEffectData.GetParamInt();
        targetTeam = relicEffectData.GetParamSourceTeam();
        paramCharacters = relicEffectData.GetParamCharacters();
    }
    
    public bool TestEffectStartOfBattle( RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers ) {
        // roomIndex starts at -1, so an instance that was never initialized fails this test; with
        // 4 rooms only indices 0 to 3 pass.
        return roomIndex >= 0 && roomIndex < coreGameManagers.GetRoomManager().GetNumRooms();
    }

    public IEnumerator ApplyEffectStartOfBattle( RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers ) {
        // The room must be selected so that any resulting AOE/group targeting creates spell effect overlays etc correctly
        yield return coreGameManagers.GetRoomManager().GetRoomUI().SetSelectedRoom(roomIndex, false);

        // Duplicate sound suppression is held through every spawn and released only after the
        // final pause.
        var ignoreDuplicateHandle = coreGameManagers.GetCombatManager().IgnoreDuplicateSounds( false );
       
        // Team.Type is read as flags, so the hero pass and the monster pass are independent, and
        // heroes spawn first when both are set.
        if ( targetTeam.HasFlag(Team.Type.Heroes) ) {
            foreach ( CharacterData charData in paramCharacters ) {
                CharacterState wasSummoned = null;
                yield return coreGameManagers.GetHeroManager().SpawnHeroInRoom( charData, roomIndex, (CharacterState spawnedCharacter) => {
                    wasSummoned = spawnedCharacter;
                });
                
                
                if (wasSummoned != null) {
                    // Hero spawn points in the room are repositioned after each successful spawn,
                    // before the notification and the delay.
                    coreGameManagers.GetRoomManager().GetRoom( roomIndex ).UpdateSpawnPointPositions( Team.Type.Heroes, -1, false, true );

                    //Do some minor UI notifications
                    wasSummoned.ShowNotification(string.Empty, PopupNotificationUI.Source.General, _srcRelicState);

                    // The delay follows only a successful spawn, so a failed spawn does not slow
                    // the sequence.
                    yield return CoreUtil.WaitForSecondsOrBreak( coreGameManagers.GetCombatManager().ActiveTiming.RelicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay );
                }
            }
        }

        if ( targetTeam.HasFlag(Team.Type.Monsters) ) {
            foreach ( CharacterData charData in paramCharacters ) {
                CharacterState characterState = null;
                // Monsters are created with no source card and placed in the front slot.
                yield return coreGameManagers.GetMonsterManager().CreateMonsterState( charData, null, roomIndex, (CharacterState spawnedCharacter) => {
                    characterState = spawnedCharacter;
                }, SpawnMode.FrontSlot );

                if (characterState != null) {
                    //Do some minor UI notifications
                    characterState.ShowNotification(string.Empty, PopupNotificationUI.Source.General, _srcRelicState);

                    yield return CoreUtil.WaitForSecondsOrBreak( coreGameManagers.GetCombatManager().ActiveTiming.RelicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay );
                }
            }
        }
        
        yield return CoreUtil.WaitForSecondsOrBreak( coreGameManagers.GetCombatManager().ActiveTiming.RelicEffectPostUnitSpawnPause );
        coreGameManagers.GetCombatManager().ReleaseIgnoreDuplicateCuesHandle( ignoreDuplicateHandle );
    }
    
    override public string GetActivatedDescription() { return string.Empty; }
    
    public CharacterData GetGeneratedCharacterDataForTooltip() {
        // The first configured character represents the relic in tooltips, or the default value if
        // the list is empty.
        return paramCharacters.GetValueOrDefault( 0 );
    }
    
    public void CollectAllPossibleCharactersGivenByRelicForLoading( List<CharacterData> characterDatas ) {
        characterDatas.AddRange(paramCharacters);
    }

    private Team.Type targetTeam;
    private List<CharacterData> paramCharacters;
    private int roomIndex = -1;
}
