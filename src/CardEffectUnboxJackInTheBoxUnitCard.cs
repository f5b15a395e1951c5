/*
 * Spawns monsters one at a time from the unit cards boxed inside the played card, placing each in
 * the slot of the unit that carries the effect. The first application shuffles the boxed card
 * states and caches them as (character data, card state) pairs. Each later application pops a
 * random pair from that same cached list, so the cache is shared state across applications.
 * TestEffect blocks play once the cache exists and is empty. After a spawn, the boxed card's
 * replay-trigger effects run for the new monster, followed by a short delay.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

[SearchWindowPath("Misc")]
public sealed class CardEffectUnboxJackInTheBoxUnitCard : CardEffectBase
{
    public override bool CanPlayAfterBossDead => false;
    
    public override bool CanApplyInPreviewMode => false;
    
    /// <summary>
    /// Null until the first ApplyEffect that finds card state modifiers; after that it holds the
    /// boxed units not yet spawned, and TestEffect and GetBoxedCharacterDatas read it.
    /// </summary>
    private List<(CharacterData, CardState)> _boxedCharacterDatas;
    
    public IReadOnlyList<(CharacterData, CardState)> GetBoxedCharacterDatas() => _boxedCharacterDatas;
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers)
    {
        // A null list means nothing has been unboxed yet, so the check defers to the base rule;
        // only an initialized but empty list blocks play, for example after both units of a
        // two-unit box have spawned.
        if (_boxedCharacterDatas != null && _boxedCharacterDatas.Count == 0)
        {
            return false;
        }
        return base.TestEffect(cardEffectState, cardEffectParams, coreGameManagers);
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState,
        CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var cardManager = coreGameManagers.GetCardManager();
        var roomManager = coreGameManagers.GetRoomManager();
        var monsterManager = coreGameManagers.GetMonsterManager();
        var relicManager = coreGameManagers.GetRelicManager();
        var combatManager = coreGameManagers.GetCombatManager();

        var cardStateModifiers = cardEffectParams.playedCard?.GetCardStateModifiers();
        if (cardStateModifiers != null)
        {
            // ??= builds the pool only once, so later applications keep drawing from what remains
            // rather than reshuffling the full box.
            _boxedCharacterDatas ??= InitializeBoxedCharacterDatas(cardStateModifiers);
            
            var thisCharacterState = cardEffectParams.selfTarget;
            var thisSpawnPoint = thisCharacterState.GetSpawnPoint();
            if (thisSpawnPoint == null)
            {
                yield break;
            }

            var currentRoom = thisSpawnPoint.GetRoomOwner();
            if (currentRoom == null)
            {
                yield break;
            }
            
            var currentRoomIndex = currentRoom.GetRoomIndex();
            // The room is selected in the UI and the coroutine waits for that before the room's
            // slots are rearranged.
            yield return roomManager.GetRoomUI().SetSelectedRoom(currentRoomIndex);
            
            // Repositioning the monster spawn points can move this unit, so its spawn point is
            // read again afterwards and the spawn uses the current one.
            currentRoom.UpdateSpawnPointPositions(Team.Type.Monsters, -1, false);
            thisSpawnPoint = thisCharacterState.GetSpawnPoint();
            var remainingMonsterSpawnPointCount = currentRoom.GetRemainingSpawnPointCount(Team.Type.Monsters);
            // With no free monster slot the pop is skipped by short-circuit, so no boxed unit is
            // used up and it stays available for a later application.
            if (remainingMonsterSpawnPointCount > 0 &&
                _boxedCharacterDatas.TryPopRandomElement(RngId.Battle, out var unboxedCard))
            {
                // Relic modifiers go onto the boxed card state before the monster is created from
                // it.
                relicManager.ApplyCardStateModifiers(unboxedCard.Item2, true);
                
                var monsterSpawnState = default(CharacterState);
                // The new monster arrives through the callback; if creation fails the local stays
                // null and both the replay step and the delay are skipped.
                yield return monsterManager.CreateMonsterState(unboxedCard.Item1, unboxedCard.Item2, currentRoomIndex, 
                    MonsterSpawnStateValue => monsterSpawnState = MonsterSpawnStateValue, SpawnMode.SelectedSlot, 
                    thisSpawnPoint, null, false, null, null, null, true, null, true, cardEffectParams.playedCard);
                if (monsterSpawnState != null)
                {
                    using (LansaLix.GenericPools.GetList<CardEffectState>(out var cardEffectStateToReplay))
                    {
                        // Only CardEffectReplayTrigger effects of the boxed card are collected;
                        // they are applied with the new monster and this spawn point passed in.
                        foreach (var boxedCardEffectState in unboxedCard.Item2.GetEffectStates())
                        {
                            if (boxedCardEffectState.GetCardEffect() is CardEffectReplayTrigger)
                            {
                                cardEffectStateToReplay.Add(boxedCardEffectState);
                            }
                        }
                    
                        if (cardEffectStateToReplay.Count > 0)
                        {
                            yield return combatManager.ApplyEffects(cardEffectStateToReplay, currentRoomIndex, null, false, null, monsterSpawnState, thisSpawnPoint);
                        }
                    
                        // Delay a bit after spawning each monster to prevent them all from popping into existence with no delay between them
                        yield return CoreUtil.WaitForSecondsOrBreak(combatManager.ActiveTiming.RelicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies the boxed states into a pooled list and shuffles them with the battle RNG. It keeps
    /// only cards that return spawn character data, so a box of three with one null result yields
    /// two pairs. The returned list is newly allocated, so it outlives the pooled list released at
    /// the end of the using block.
    /// </summary>
    private static List<(CharacterData, CardState)> InitializeBoxedCharacterDatas(CardStateModifiers cardStateModifiers)
    {
        using (LansaLix.GenericPools.GetList<CardState>(out var boxedCardStates, cardStateModifiers.BoxedCardStates))
        {
            boxedCardStates.Shuffle(RngId.Battle);
            
            var charactersToSpawn = new List<(CharacterData, CardState)>(boxedCardStates.Count);
            foreach (var boxedCardState in boxedCardStates)
            {
                var characterData = boxedCardState.GetSpawnCharacterData();
                if (characterData != null)
                {
                    charactersToSpawn.Add((characterData, boxedCardState));
                }
            }

            return charactersToSpawn;
        }
    }

    public override string GetCardText(CardEffectState cardEffectState,
        RelicManager relicManager = null)
    {
        // The text comes from the effect's parameter character; with none set the effect
        // contributes empty text.
        var paramCharacterData = cardEffectState.GetParamCharacterData();
        if (paramCharacterData != null)
        {
            paramCharacterData.GetCharacterCardText(out var cardText,
                cardEffectState.GetParentCardState(), relicManager, cardEffectState.SaveManager);
            return cardText;
        }
        else
        {
            return string.Empty;
        }
    }
}
