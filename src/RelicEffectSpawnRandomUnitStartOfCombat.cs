/*
 * At the start of battle, spawns one random unit in a configured room for the configured team.
 * TestEffectStartOfBattle reads and checks the room index and stores it in a field that
 * ApplyEffectStartOfBattle then uses, so the test must run first. For heroes, a character is drawn
 * from the character parameter list and spawned through the hero manager. For monsters, a spawner
 * card is drawn from the card pool, and its character is spawned in the front slot with one stack
 * of cardless. Both branches end with the same post-spawn pause.
 */
using System.Collections;
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectSpawnRandomUnitStartOfCombat : RelicEffectBase, ITurnPhaseStartOfBattleRelicEffect
{
    private int roomIndex;
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Room Index", "") },
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam), new PropDescription("Team", "Must specify either Heroes or Monsters.")},
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardPool), new PropDescription("Monster Card Pool", "If team is Monsters, chooses a random card from this list. All cards must be monster cards.")},
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacters), new PropDescription("Hero Characters", "If team is Heroes, chooses a random character from this list.")}
        };
    }

    public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Reread on each test so roomIndex reflects the current data.
        roomIndex = _srcRelicEffectData.GetParamInt();
        
        // Indices outside 0 to GetNumRooms() − 1 log an error and block the effect instead of
        // spawning. Example: with 4 rooms, index 4 fails.
        if (roomIndex < 0 || roomIndex >= coreGameManagers.GetRoomManager().GetNumRooms())
        {
            Log.Error(LogGroups.Gameplay,$"Invalid room index for spawning units - {_srcRelicData.GetName()}");
            return false;
        }

        return true;
    }

    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        yield return coreGameManagers.GetRoomManager().GetRoomUI().SetSelectedRoom(roomIndex);
        
        // Heroes is checked first, so a team value with both flags spawns only a hero.
        if(_srcRelicEffectData.GetParamSourceTeam().HasFlag(Team.Type.Heroes))
        {
            CharacterData characterData = GetRandomCharacterFromParams();
            CharacterState characterState = null;
            yield return coreGameManagers.GetHeroManager().SpawnHeroInRoom(characterData, roomIndex, character =>
            {
                characterState = character;
            });
            if (characterState != null)
            {
                coreGameManagers.GetRoomManager().GetRoom(roomIndex).UpdateSpawnPointPositions(Team.Type.Heroes, -1, false, true);
                characterState.ShowNotification(string.Empty, PopupNotificationUI.Source.General, _srcRelicState);
                yield return CoreUtil.WaitForSecondsOrBreak(coreGameManagers.GetCombatManager().ActiveTiming.RelicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay);
            }
        }
        else if(_srcRelicEffectData.GetParamSourceTeam().HasFlag(Team.Type.Monsters))
        {
            CardData cardData = GetRandomCharacterCardFromCardPool();
            if (cardData == null)
                yield break;
            CharacterData characterData = cardData.GetSpawnCharacterData();
            CharacterState characterState = null;
            yield return coreGameManagers.GetMonsterManager().CreateMonsterState(characterData, null, roomIndex, character =>
            {
                characterState = character;
            }, SpawnMode.FrontSlot);
            if (characterState != null)
            {
                characterState.AddStatusEffect("cardless", 1, null, true, false);
                
                characterState.ShowNotification(string.Empty, PopupNotificationUI.Source.General, _srcRelicState);
                yield return CoreUtil.WaitForSecondsOrBreak(coreGameManagers.GetCombatManager().ActiveTiming.RelicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay);
            }
        }
        
        // Reached by both branches and when no team flag matches, but not after the monster card
        // check fails.
        yield return CoreUtil.WaitForSecondsOrBreak(coreGameManagers.GetCombatManager().ActiveTiming.RelicEffectPostUnitSpawnPause);
    }

    /// <summary>
    /// Returns an empty description for this effect regardless of state.
    /// </summary>
    public override string GetActivatedDescription()
    {
        return string.Empty;
    }

    private CardData GetRandomCharacterCardFromCardPool()
    {
        CardPool cardPool = _srcRelicEffectData.GetParamCardPool();
        // Uniform index from 0 to GetNumCards() − 1, drawn from the battle RNG stream like the
        // other random choices here.
        int cardIndex = RandomManager.Range(0, cardPool.GetNumCards(), RngId.Battle);
        
        CardData cardData = cardPool.GetCardAtIndex(cardIndex);
        // Only spawner cards carry character data; any other card logs an error and returns null,
        // which the caller treats as no spawn.
        if (!cardData.IsSpawnerCard())
        {
            Log.Error(LogGroups.Gameplay, $"RelicEffectSpawnRandomUnitStartOfCombat - Trying to grab CharacterData for non-character card: {cardData}");
            return null;
        }

        return cardData;
    }
    
    private CharacterData GetRandomCharacterFromParams()
    {
        // Uniform pick from the character parameters, using the battle RNG stream.
        int charIndex = RandomManager.Range(0, _srcRelicEffectData.GetParamCharacters().Count, RngId.Battle);
        return _srcRelicEffectData.GetParamCharacters()[charIndex];
    }
}
