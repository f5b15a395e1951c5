/*
 * Runs the combat side of a turn: a reentrancy-guarded queue of character triggers, preview-time
 * target collection for cards, firing of card triggers with pooled scratch lists, and the per-room
 * combat loop. ResolveCombat walks rooms from the highest index down to 0. For each room,
 * DoRoomCombat applies pre-combat modifiers and then repeats unit combat, feeder rules, hatch
 * removal and post-room hooks while CheckIfUnitCombatShouldContinue allows. After that loop it
 * runs post-combat triggers, end-of-turn relic effects and dead-character removal. Shared scratch
 * collections such as unitCombatHeroes, unitCombatMonsters, skipCharacters and
 * uniqueTargetCharacters are cleared before each refill rather than owned by one method. Triggers
 * added with QueueTrigger fire only when RunTriggerQueue is driven.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed partial class CombatManager : MonoBehaviour, IProvider, IClient, ICharacterNotifications
{
    // -------------------------------------------------------------------------

    public IEnumerator RunTriggerQueue()
    {
        // A call made while a run is already in progress returns at once. Anything it would have
        // handled is still processed, because the running loop keeps going until the queue is
        // empty.
        if (IsRunningTriggerQueue)
        {
            yield break;
        }

        // The flag is set before the first yield, so any nested call made while a trigger's
        // coroutine runs sees it and returns.
        IsRunningTriggerQueue = true;

        // Count is re-read on every pass, so triggers enqueued while an earlier trigger fires run
        // in this same pass, in FIFO order.
        while (TriggerQueue.Count > 0)
        {
            var data = TriggerQueue.Dequeue();

            // Entries whose character is null are dequeued and dropped without firing anything.
            if (data.character != null)
            {
                // Destroyed-character access is enabled only while this trigger fires. The
                // previous setting is kept so that it can be restored afterwards instead of forced
                // to false.
                bool previousAccess = data.character.SetAllowDestroyedAccess(true);
                yield return data.character.FireTriggers(
                    trigger:                data.trigger,
                    dyingCharacter:         data.dyingCharacter,
                    canAttackOrHeal:        data.canAttackOrHeal,
                    canFireTriggers:        data.canFireTriggers,
                    fireTriggersData:       data.fireTriggersData,
                    triggerCount:           data.triggerCount,
                    fromRunningTriggerQueue:  true,
                    exclusiveTrigger:       data.exclusiveTrigger
                );
                // Restoring the saved value, rather than writing false, keeps intact any access an
                // outer caller had already enabled on the same character.
                data.character.SetAllowDestroyedAccess(previousAccess);
            }
        }

        // The flag is cleared before dead characters are removed, so any RunTriggerQueue call made
        // during that removal runs instead of returning at the guard.
        IsRunningTriggerQueue = false;
        yield return RemoveDeadCharacters();
    }

    /// <summary>
    /// Appends to outCharacters every character that the card's effects would target in the room,
    /// with inCombat false and isTesting true. For cards that are neither unit nor room abilities,
    /// it also adds the targets of the effects in the card's triggers. The list is not cleared on
    /// entry, and the final contents are deduplicated.
    /// </summary>
    public void GetTargetCharacters(List<CharacterState> outCharacters, CardState cardState, RoomState room, CharacterState optionalSelfTarget = null)
    {
        // A null list logs an error. A null card or room returns silently and leaves the list
        // untouched.
        if (outCharacters == null)
        {
            Log.Error(LogGroups.Gameplay, $"CombatManager expects a non-NULL list to fill with characters!");
            return;
        }

        if (cardState == null)
        {
            return;
        }

        if (room == null)
        {
            return;
        }

        // skipCharacters collects characters that an earlier damage effect would kill, and it is
        // passed into every later CollectTargets call. It starts empty here and is emptied again
        // at the end.
        skipCharacters.Clear();

        var cardEffects             = cardState.GetEffectStates();
        // Counts effects so that firstEffectInPlayedCard is true only for the effect whose index
        // comes out as 0.
        int firstTargetEffectIndex  = 0;

        bool firstTargetResolved = false;

        for (int i = 0; i < cardEffects.Count; ++i)
        {
            var effectState = cardEffects[i];

            const int kLastTargetIgnoredOffset = -1;
            // Worked example: when effect 0 is a CardEffectNULL that ignores the last target, the
            // index becomes -1 for effect 0. It is then incremented to 0 for effect 1, so effect 1
            // is the one flagged as the first effect.
            if (i == 0 && effectState.GetCardEffect() is CardEffectNULL && ((CardEffectNULL)effectState.GetCardEffect()).ShouldIgnoreLastTarget())
            {
                firstTargetEffectIndex += kLastTargetIgnoredOffset;
            }

            TargetHelper.CollectTargetsData collectData = new TargetHelper.CollectTargetsData
            {
                targetMode = effectState.GetTargetMode(),
                targetModeStatusEffectsFilter = effectState.GetTargetModeStatusEffectsFilter(),
                targetModeStatusEffectsExcludedFilter = effectState.GetTargetModeStatusEffectsExcludedFilter(),
                targetModeHealthFilter = effectState.GetTargetModeHealthFilter(),
                targetTeamType = effectState.GetTargetTeamType(),
                targetSubtype = effectState.GetTargetCharacterSubtype(),
                targetExcludedSubtypesFilter = effectState.GetTargetCharacterExcludedSubtypes(),
                statusId = effectState.GetParamStr(),
                roomIndex = room.GetRoomIndex(),
                inCombat = false,
                skipCharacters = skipCharacters,
                isLimitedRangeCard = cardState.HasTrait(typeof(CardTraitLimitedRange)),
                isTesting = true,
                firstEffectInPlayedCard = firstTargetEffectIndex == 0,
                selfTarget = optionalSelfTarget,
                isCardEffectDamage = effectState != null && effectState.GetCardEffect() is CardEffectDamage
            };

            // Records that some effect has already received the first-effect flag. The trigger
            // pass below reads this to choose between false and null.
            if( firstTargetEffectIndex == 0 )
            {
                firstTargetResolved = true;
            }

            TargetHelper.CollectTargets(collectData, allGameManagers.GetCoreManagers(), ref outCharacters);

            // For a damage effect, every character now in outCharacters that the effect would kill
            // is added to skipCharacters. That includes characters collected by earlier effects.
            // Later CollectTargets calls then receive them.
            CardEffectDamage damageEffect = effectState.GetCardEffect() as CardEffectDamage;
            if (damageEffect != null)
            {
                foreach (CharacterState character in outCharacters)
                {
                    if (damageEffect.WillEffectKillTarget(character, cardState, effectState, out _))
                    {
                        skipCharacters.Add(character);
                    }
                }
            }
            firstTargetEffectIndex++;
        }

        // Pruning runs once, after every main effect has contributed its targets.
        TargetHelper.PruneEffectTargets(cardEffects, outCharacters);

        // Trigger effects are added only for cards that are neither unit abilities nor room
        // abilities.
        if (!cardState.IsUnitAbility() && !cardState.IsRoomAbility())
        {
            foreach( CardTriggerEffectState cardTrigger in cardState.GetTriggers() )
            {
                cardEffects = cardTrigger.GetCardEffectParams();

                for (int i = 0; i < cardEffects.Count; ++i)
                {
                    var effectState = cardEffects[i];

                    // Built like the main-effect data, except for firstEffectInPlayedCard. It is
                    // false when a main effect already took the first-effect flag, and null
                    // otherwise.
                    TargetHelper.CollectTargetsData collectData = new TargetHelper.CollectTargetsData
                    {
                        targetMode                              = effectState.GetTargetMode(),
                        targetModeStatusEffectsFilter           = effectState.GetTargetModeStatusEffectsFilter(),
                        targetModeStatusEffectsExcludedFilter   = effectState.GetTargetModeStatusEffectsExcludedFilter(),
                        targetModeHealthFilter                  = effectState.GetTargetModeHealthFilter(),
                        targetTeamType                          = effectState.GetTargetTeamType(),
                        targetSubtype                           = effectState.GetTargetCharacterSubtype(),
                        targetExcludedSubtypesFilter            = effectState.GetTargetCharacterExcludedSubtypes(),
                        statusId                                = effectState.GetParamStr(),
                        roomIndex                               = room.GetRoomIndex(),
                        inCombat                                = false,
                        skipCharacters                          = skipCharacters,
                        isLimitedRangeCard                      = cardState.HasTrait(typeof(CardTraitLimitedRange)),
                        isTesting                               = true,
                        selfTarget                              = optionalSelfTarget,
                        firstEffectInPlayedCard                 = firstTargetResolved ? false : null,
                        isCardEffectDamage                      = effectState != null && effectState.GetCardEffect() is CardEffectDamage
                    };

                    TargetHelper.CollectTargets(collectData, allGameManagers.GetCoreManagers(), ref outCharacters);

                    CardEffectDamage damageEffect = effectState.GetCardEffect() as CardEffectDamage;
                    if (damageEffect != null)
                    {
                        foreach (CharacterState character in outCharacters)
                        {
                            if (damageEffect.WillEffectKillTarget(character, cardState, effectState, out _))
                            {
                                skipCharacters.Add(character);
                            }
                        }
                    }
                }

                // Pruning here covers only the current trigger's effect list.
                TargetHelper.PruneEffectTargets(cardEffects, outCharacters);
            }
        }

        // Duplicates are removed by passing the list through the set. The result follows the set's
        // enumeration order, not the order in which targets were collected.
        uniqueTargetCharacters.Clear();
        uniqueTargetCharacters.UnionWith(outCharacters);
        outCharacters.Clear();
        outCharacters.AddRange(uniqueTargetCharacters);
        // The set is emptied so that it keeps no references between calls.
        uniqueTargetCharacters.Clear();

        skipCharacters.Clear();
    }

    /// <summary>
    /// Appends every monster and hero in the room to outCharacters, using Room target mode in
    /// testing mode. The list is not cleared first. A null list logs an error, and a null room
    /// returns silently.
    /// </summary>
    public void GetAllCharactersInRoom(List<CharacterState> outCharacters, RoomState room)
    {
        if (outCharacters == null)
        {
            Log.Error(LogGroups.Gameplay, $"CombatManager expects a non-NULL list to fill with characters!");
            return;
        }

        if (room == null)
        {
            return;
        }

        skipCharacters.Clear();

        var collectData = new TargetHelper.CollectTargetsData
        {
            targetMode = TargetMode.Room,
            targetTeamType = Team.Type.Monsters | Team.Type.Heroes,
            roomIndex = room.GetRoomIndex(),
            inCombat = false,
            skipCharacters = skipCharacters,
            isTesting = true,
            firstEffectInPlayedCard = null
        };
        TargetHelper.CollectTargets(collectData, allGameManagers.GetCoreManagers(), ref outCharacters);
    }

    /// <summary>
    /// Drains the one-shot delayed queue completely, including any actions enqueued by actions that
    /// run during the drain. It then runs every entry of everyTurnActionsList without removing any.
    /// An action must not add to or remove from everyTurnActionsList, because List enumeration
    /// throws on modification.
    /// </summary>
    void FireQueuedActions()
    {
        Log.Info(LogGroups.Gameplay, $"Firing delayed effects (count: {delayedActionsQueue.Count})");
        while (delayedActionsQueue.Count > 0)
        {
            Action queuedAction = delayedActionsQueue.Dequeue();
            queuedAction();
        }

        Log.Info(LogGroups.Gameplay, $"Firing every turn effects (count: {everyTurnActionsList.Count})");
        foreach( Action queuedAction in everyTurnActionsList )
        {
            queuedAction();
        }
    }

    /// <summary>
    /// For each of the card's triggers whose type equals triggerType, runs fireCount times: first
    /// the trigger's own card-trigger effects, then its effect list through ApplyEffects, then the
    /// callback. Example: two matching triggers with fireCount 2 give four runs and four callback
    /// calls.
    /// </summary>
    IEnumerator FireCardTriggers(CardTriggerType triggerType, CardState playedCard, int roomIndex, 
                                bool ignoreDeadInTargeting, CharacterState triggeredCharacter, 
                                CharacterState dyingCharacter, int fireCount, System.Action cardTriggerFiredCallback = null,
                                SpawnPoint dropLocation = null, ApplyPreEffectsVfxAction onPreEffectsFiredVfx = null)
    {
        if (playedCard == null)
        {
            yield break;
        }

        var cardTriggers = playedCard.GetTriggers();
        if (cardTriggers.Count == 0)
        {
            yield break;
        }

        // A trigger-modifier trait can change fireCount. A result of 0 ends the coroutine here,
        // and a negative result also fires nothing because the loop body never runs.
        if ( playedCard.TryGetTraitState(out ICardTriggerModifierCardTrait fireCountModifier) )
        {
            fireCount = fireCountModifier.GetModifiedCardTriggerFireCount(triggerType, fireCount, playedCard, triggeredCharacter, dyingCharacter);
            if( fireCount == 0 )
            {
                yield break;
            }
        }
        Log.Info(LogGroups.Gameplay, $"Firing card triggers for {playedCard.GetAssetName()} - count: {cardTriggers.Count}");

        // The shared triggerEffectParams gets this card before any firing. It is not reset
        // afterwards.
        triggerEffectParams.playedCard = playedCard;

        foreach (CardTriggerEffectState triggerState in cardTriggers)
        {
            if (triggerState.GetTrigger() != triggerType)
            {
                continue;
            }

            for( int i = 0; i < fireCount; ++i )
            {
                // Preview mode is passed through, so the trigger's own effects see whether this is
                // a preview.
                yield return GameEffectHelper.ApplyCardTriggerEffects(triggerState, triggerEffectParams, ActiveTiming, saveManager.PreviewMode, allGameManagers.GetCoreManagers());

                yield return ApplyEffects(triggerState.GetCardEffectParams(),
                                          roomIndex,
                                          playedCard,
                                          ignoreDeadInTargeting: ignoreDeadInTargeting,
                                          triggeredCharacter: triggeredCharacter,
                                          dyingCharacter: dyingCharacter,
                                          triggerType: triggerType,
                                          dropLocation: dropLocation,
                                          onPreEffectsFiredVfx: onPreEffectsFiredVfx);

                cardTriggerFiredCallback?.Invoke();
            }
        }
    }

    /// <summary>
    /// Takes a list from the end of the available pool, creating a new one when the pool is empty.
    /// More than one list can be out at a time, so overlapping coroutine runs each get their own
    /// list.
    /// </summary>
    List<CharacterState> GetApplyCardTriggersCharactersFromPool()
    {
        if( applyCardTriggersCharactersPoolAvailable.Count == 0 )
        {
            applyCardTriggersCharactersPoolAvailable.Add( new List<CharacterState>() );
        }

        int freeIndex = applyCardTriggersCharactersPoolAvailable.Count - 1;
        List<CharacterState> elementInUse = applyCardTriggersCharactersPoolAvailable[freeIndex];
        applyCardTriggersCharactersPoolAvailable.RemoveAt( freeIndex );

        return elementInUse;
    }

    /// <summary>
    /// A list is re-added only if it is not already present. A duplicate entry would let two
    /// callers take the same list.
    /// </summary>
    void ReleaseApplyCardTriggersCharactersToPool(List<CharacterState> applyCardTriggersCharacters )
    {
        if( !applyCardTriggersCharactersPoolAvailable.Contains(applyCardTriggersCharacters) )
        {
            applyCardTriggersCharactersPoolAvailable.Add( applyCardTriggersCharacters );
        }
    }

    /// <summary>
    /// Fires the card triggers of type triggerType, either for playedCard or, when
    /// fireAllMonsterTriggersInRoom is set, for the spawner card of every monster in roomIndex.
    /// </summary>
    public IEnumerator ApplyCardTriggers(CardTriggerType triggerType, CardState playedCard, bool fireAllMonsterTriggersInRoom = false, int roomIndex = -1,
                                        bool ignoreDeadInTargeting = true, CharacterState triggeredCharacter = null, CharacterState dyingCharacter = null, System.Action cardTriggerFiredCallback = null,
                                        SpawnPoint dropLocation = null, ApplyPreEffectsVfxAction onPreEffectsFiredVfx = null)
    {
        // On turn 0, trigger types listed in the balance data as disallowed fire nothing.
        if (turnCounter == 0 && allGameData.GetBalanceData().GetDisallowedDeploymentPhaseCardTriggers().Contains(triggerType))
        {
            yield break;
        }

        int fireCount = 1;
        // optionally modify the number of times to fire the trigger based on relic or other effects
        if (triggeredCharacter != null && !relicManager.ShouldIgnoreFireCountModification( triggerType ) )
        {
            // fireCount stays 1 unless triggeredCharacter is set, the relic manager allows
            // modification, and the card trigger maps to a character trigger. In that case it
            // takes the character's fire count for that trigger.
            CharacterTriggerData.Trigger? associatedCardTrigger = triggerType.GetAssociatedCharacterTrigger();
            if(associatedCardTrigger != null)
            { 
                fireCount = triggeredCharacter.GetTriggerFireCount(associatedCardTrigger.Value);
            }
        }

        // In this branch playedCard is not used. Each monster's spawner card fires with the same
        // fireCount, one monster after another.
        if (fireAllMonsterTriggersInRoom)
        {
            List<CharacterState> applyCardTriggersCharacters = GetApplyCardTriggersCharactersFromPool();
            // The pooled list is cleared before it is filled and again before release, so it never
            // carries characters between users.
            applyCardTriggersCharacters.Clear();
            monsterManager.AddCharactersInRoomToList(applyCardTriggersCharacters, roomIndex);
            foreach ( CharacterState monster in applyCardTriggersCharacters )
            {
                yield return FireCardTriggers(triggerType, monster.GetSpawnerCard(), roomIndex,
                                            ignoreDeadInTargeting, triggeredCharacter, dyingCharacter, fireCount,
                                            cardTriggerFiredCallback, dropLocation);
            }
            applyCardTriggersCharacters.Clear();
            ReleaseApplyCardTriggersCharactersToPool( applyCardTriggersCharacters );
        }
        else
        {
            yield return FireCardTriggers(triggerType, playedCard, roomIndex,
                                          ignoreDeadInTargeting, triggeredCharacter, dyingCharacter, fireCount,
                                          cardTriggerFiredCallback, dropLocation, onPreEffectsFiredVfx);
        }
    }

    /// <summary>
    /// Queues triggerType on every monster in the room and, if requested, runs the queue. It then
    /// does the same for the heroes. With runTriggerQueue false, both groups stay queued, monsters
    /// ahead of heroes. roomIndex -1 and indexes at or past the room count return at once.
    /// </summary>
    public IEnumerator ApplyCharacterEffectsForRoom(CharacterTriggerData.Trigger triggerType, int roomIndex, 
                                                    bool runTriggerQueue = true, int triggerCount = 1,
                                                    CharacterState dyingCharacter = null )
    {
        if (roomIndex == -1 || roomIndex >= roomManager.GetNumRooms())
        {
            yield break;
        }

        var room = roomManager.GetRoom(roomIndex);

        List<CharacterState> applyRoomCharacterEffects = new List<CharacterState>();
        room.AddCharactersToList(applyRoomCharacterEffects, Team.Type.Monsters);

        foreach (var character in applyRoomCharacterEffects)
        {
            QueueTrigger(character, triggerType, dyingCharacter, triggerCount: triggerCount);
        }

        if (runTriggerQueue)
        {
            yield return RunTriggerQueue();
        }

        // The hero list is read only after the monsters' triggers have run, so it reflects the
        // room as those triggers left it.
        applyRoomCharacterEffects.Clear();
        room.AddCharactersToList(applyRoomCharacterEffects, Team.Type.Heroes);

        foreach (var character in applyRoomCharacterEffects)
        {
            QueueTrigger(character, triggerType, dyingCharacter, triggerCount: triggerCount);
        }

        if (runTriggerQueue)
        {
            yield return RunTriggerQueue();
        }
    }

    /// <summary>
    /// Hands the boss action to the hero manager, together with this manager's timing, room UI and
    /// combat phase.
    /// </summary>
    IEnumerator PerformBossAction(HeroManager heroManager)
    {
        yield return heroManager.PerformBossAction(ActiveTiming, roomUI, combatPhase);
    }

    /// <summary>
    /// Runs room combat from the last room down to room 0; with 4 rooms the order is 3, 2, 1, 0.
    /// Each room's characters are recentred after its combat. End-of-combat relic effects and the
    /// player manager's end-of-turn call come only after every room is done.
    /// </summary>
    IEnumerator ResolveCombat(MonsterManager monsterManager, HeroManager heroManager)
    {
        Log.Info(LogGroups.Gameplay, $"Entering resolve combat phase");

        {// Doing combat for each room, row N-1 -> 0
            const int kFirstRoomIndex       = 0;
            int       lastRoomIndex         = roomManager.GetNumRooms() - 1;

            const int kIterationOffset      = -1;

            for (int i = lastRoomIndex; i >= kFirstRoomIndex; i += kIterationOffset)
            {
                RoomState room = roomManager.GetRoom(i);
                yield return DoRoomCombat(monsterManager, heroManager, room);
                yield return roomUI.CenterCharactersAfterRoomCombatDone(room);
            }
        }

        yield return relicManager.ApplyEndOfCombatRelicEffects();
        playerManager.OnEndOfCombatTurn();
    }

    public IEnumerator DoRoomCombat(MonsterManager monsterManager, HeroManager heroManager, RoomState room)
    {
        // Room combat expects the trigger queue to be empty on entry.
        VerifyTriggerQueueEmpty();

        // Clears the selected-room flag so that the final check tells whether this call selected
        // the room.
        roomManager.GetRoomUI().ResetSelectedRoomCalled();

        int     roomIndex = room.GetRoomIndex();
        // Starts as the combat-allowed flag. It is recomputed inside when combat is allowed, so a
        // room without combat leaves it false.
        bool           roomHasUnits = room.GetCombatAllowed();

        yield return room.ApplyPreCombatRoomStateModifiers(allGameManagers.GetCoreManagers());

        CharacterState bossCharacter    = heroManager.GetOuterTrainBossCharacter();
        // The outer train boss counts as a unit in this room when it exists, is not dead and
        // stands in this room.
        bool           bossInRoom       = (bossCharacter != null)
                                        && !bossCharacter.IsDead
                                        && bossCharacter.GetCurrentRoomIndex() == roomIndex;

        if (room.GetCombatAllowed())
        {
            roomHasUnits = room.HasCharacters(Team.Type.Heroes | Team.Type.Monsters) || bossInRoom;
            bool relentlessRoom = false;
            yield return CheckTriggerRelentless(room, (bool hasRelentless) => relentlessRoom = hasRelentless);

            // Counts only passes in which unit combat actually ran.
            int numCombats = 0;
            bool spawnTrueFinalBossQueued = false;
            do
            {
                // The spawn is requested by the previous pass's continue check through its out
                // parameter. Preview mode never spawns.
                if (spawnTrueFinalBossQueued && !saveManager.PreviewMode)
                {
                    spawnTrueFinalBossQueued = false;
                    yield return heroManager.SpawnNextTrueFinalBossDuringPyreCombat(ActiveTiming);
                }

                // These sets are read later by DoUnitPostCombat, which therefore sees what the
                // last pass left in them.
                cannotAttackOrHealCharacters.Clear();
                cannotFireTriggersCharacters.Clear();

                // Checked at the start of each pass, so it applies while numCombats equals 2, that
                // is after two unit combats, outside preview mode.
                const int kFirstCombatEncounter = 2;
                if (!saveManager.PreviewMode && numCombats == kFirstCombatEncounter)
                {
                    yield return combatFtue.TrySpeedUpCombatIntroCoroutine();
                }

                // Every N unit combats, where N comes from the balance data, the player is asked
                // whether to continue. For example, with N of 10 the prompt comes at 10, 20 and so
                // on. In preview mode the whole coroutine ends here, which skips all post-combat
                // steps.
                if (numCombats != 0 && numCombats % GetBalanceData().GetRelentlessIterationsUntilNotification() == 0)
                {
                    if (saveManager.PreviewMode)
                    {
                        yield break;
                    }

                    // At the last pyre combat the mainline pyre should stay untouched 
                    if (!room.GetIsPyreRoom())
                    {
                        bool continueBattling = false;
                        // The dialog's callbacks set continueBattling. The second button, mapped
                        // to the Close control, keeps the fight going.
                        yield return screenManager.WaitForDialog(new Dialog.Data()
                        {
                            content = "Combat_Relentless_Description".Localize(),
                            button1Text = "Combat_Relentless_Abandon".Localize(),
                            button2Text = "Combat_Relentless_Continue".Localize(),
                            button2ControlMapping = InputManager.Controls.Close,
                            hideButtonHints = true,
                            callback1 = () => continueBattling = false,
                            callback2 = () => continueBattling = true,
                            anchor = Dialog.Anchor.Top,
                            showOverlay = false
                        });

                        // Abandoning leaves the do/while without running the continue check, and
                        // goes straight on to post-combat.
                        if (!continueBattling)
                        {
                            break;
                        }
                    }
                }

                if (roomHasUnits)
                {
                    // clear effects at the start of each unit combat in relentless rooms (skip clearing at the prologue combat)
                    if (relentlessRoom && numCombats > 0)
                    {
                        yield return ClearStatusEffects(room, true);
                    }

                    yield return DoUnitCombat(room, monsterManager, heroManager);

                    numCombats += 1;
                }

                if (roomHasUnits)
                {
                    // Monster feeder rules run before hero feeder rules. Hatch removal, the hero
                    // and monster post-room hooks and a trigger-queue drain then follow, in that
                    // order.
                    yield return DoFeederRules(room, Team.Type.Monsters);
                    yield return DoFeederRules(room, Team.Type.Heroes);

                    yield return DoRemoveHatch(monsterManager, room);

                    yield return heroManager.PostRoomCombat(roomIndex, ActiveTiming);
                    yield return monsterManager.PostRoomCombat(roomIndex, ActiveTiming);
                    yield return RunTriggerQueue();
                }

                // Runs at the end of every pass with false. The call after post-combat passes true
                // instead.
                yield return ClearStatusEffects(room, false);
            }
            while (CheckIfUnitCombatShouldContinue(room, relentlessRoom, out spawnTrueFinalBossQueued));
        }

        // Post-combat steps run only when characters of either team remain. Hero hooks run before
        // monster hooks at both the almost-complete and complete stages.
        if (room.HasCharacters(Team.Type.Monsters | Team.Type.Heroes))
        {
            yield return heroManager.RoomCombatAlmostComplete(roomIndex, ActiveTiming);
            yield return monsterManager.RoomCombatAlmostComplete(roomIndex, ActiveTiming);

            yield return DoUnitPostCombat(room, monsterManager, heroManager);

            yield return heroManager.RoomCombatComplete(roomIndex, ActiveTiming);
            yield return monsterManager.RoomCombatComplete(roomIndex, ActiveTiming);

            yield return ClearStatusEffects(room, true);
        }

        // Post-combat room modifiers, end-of-turn relic effects and overcharge corruption removal
        // run for every room, then dead characters are removed.
        yield return room.ApplyPostCombatRoomStateModifiers(allGameManagers.GetCoreManagers());
        yield return relicManager.ApplyEndOfTurnRelicEffects(room);
        yield return RemoveOverchargeCorruptionAtEndOfTurn(room);

        yield return RemoveDeadCharacters();

        // Pauses only when the room had units and was selected during this call.
        if (roomHasUnits && roomUI.SetSelectedRoomCalled)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RoomCombatPause);
        }
    }

    /// <summary>
    /// Only pyre rooms can return true. It is true when no living monster in the room lacks the
    /// lifelink status, which also holds when the room has no living monsters. The pooled list is
    /// returned when the using block ends.
    /// </summary>
    public bool IsCombatInRoomDisabledForFinalBoss(RoomState room)
    {
        if (room.GetIsPyreRoom())
        {
            using (LansaLix.GenericPools.GetList(out List<CharacterState> characters))
            {
                room.AddCharactersToList(characters, Team.Type.Monsters);

                bool chainToPyreActive = true;

                foreach(var characterInRoom in characters)
                {
                    // A single living monster without lifelink makes the result false. The loop
                    // continues, but the result cannot change back.
                    if(characterInRoom.IsAlive && !characterInRoom.HasStatusEffect("lifelink"))
                    {
                        chainToPyreActive = false;
                    }
                }

                return chainToPyreActive;
            }
        }

        return false;
    }

    /// <summary>
    /// Turn order is: monsters whose ambush status fires, then the team-begin effects and every
    /// hero, then the team-begin effects and the remaining monsters, then foreground move
    /// animations outside preview mode.
    /// </summary>
    IEnumerator DoUnitCombat(RoomState room, MonsterManager monsterManager, HeroManager heroManager)
    {
        Log.Info(LogGroups.Gameplay, $"Performing unit combat for room {room.GetRoomIndex()}");

        unitCombatHeroes.Clear();
        unitCombatMonsters.Clear();
        room.AddCharactersToList(unitCombatMonsters, Team.Type.Monsters);
        room.AddCharactersToList(unitCombatHeroes, Team.Type.Heroes);

        CharacterState bossCharacter    = heroManager.GetOuterTrainBossCharacter();
        bool           bossInRoom       = (bossCharacter != null)
                                        && bossCharacter.IsAlive
                                        && bossCharacter.GetCurrentRoomIndex() == room.GetRoomIndex();

        // The room is selected only when monsters face heroes or a living boss.
        if ((unitCombatMonsters.Count > 0)
         && (unitCombatHeroes.Count > 0 || bossInRoom) )
        {
            yield return roomUI.SetSelectedRoom(room.GetRoomIndex(), false);
        }

        List<CharacterState> ambushMonsters = new List<CharacterState>();
        // Each monster with the ambush status gets its OnAmbush trigger. Those whose trigger
        // reports statusTriggered act at once and are recorded so that they do not act again. The
        // others take their normal turn.
        room.GetCharactersWithStatus(Team.Type.Monsters, "ambush", out List<CharacterState> ambushChars);
        if (ambushChars.Count > 0)
        {
            foreach (var monster in ambushChars)
            {
                var input = new StatusEffectState.InputTriggerParams();
                var output = new StatusEffectState.OutputTriggerParams();
                yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnAmbush, monster, input, output);
                if (output.statusTriggered)
                {
                    ambushMonsters.Add(monster);
                    // The acting side's manager comes first and the opposing side's second, which
                    // is the reverse of the order used for hero turns.
                    yield return RunUnitTurn(monster, monsterManager, heroManager, room.GetRoomIndex());
                }
            }

            // Update hero list after ambush characters get their turns
            unitCombatHeroes.Clear();
            room.AddCharactersToList(unitCombatHeroes, Team.Type.Heroes);
        }

        // Begin of team turn effects
        yield return heroManager.DoOnTeamTurnBeginEffects(room);
        yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.HeroTeamBeginTurnTrigger);

        for (int i = 0; i < unitCombatHeroes.Count; i++)
        {
            // Only hero turns allow theft.
            yield return RunUnitTurn(unitCombatHeroes[i], heroManager, monsterManager, room.GetRoomIndex(), allowTheft: true);
        }

        // The monster list is refilled after the hero turns, so it reflects the room as they left
        // it. Ambushers are still skipped by reference.
        unitCombatMonsters.Clear();
        room.AddCharactersToList(unitCombatMonsters, Team.Type.Monsters);

        // Begin of team turn effects
        yield return monsterManager.DoOnTeamTurnBeginEffects(room);
        yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.MonsterTeamBeginTurnTrigger);

        for (int j = 0; j < unitCombatMonsters.Count; j++)
        {
            if(!ambushMonsters.Contains(unitCombatMonsters[j]))
                yield return RunUnitTurn(unitCombatMonsters[j], monsterManager, heroManager, room.GetRoomIndex());
        }

        unitCombatMonsters.Clear();
        unitCombatHeroes.Clear();
        room.AddCharactersToList(unitCombatMonsters, Team.Type.Monsters);
        room.AddCharactersToList(unitCombatHeroes, Team.Type.Heroes);

        if (!saveManager.PreviewMode)
        {
            // Move animations are skipped in preview mode.
            yield return DoForegroundMoveAnimations(TargetHelper.SetAttackInfo(attackInfo, heroManager, monsterManager, room.GetRoomIndex()));
        }

        unitCombatHeroes.Clear();
        unitCombatMonsters.Clear();
    }

    /// <summary>
    /// Returns true at the first PostCombatHealing or PostCombat trigger whose effects TestEffects
    /// accepts. On turn 0, triggers on the balance data's disallowed list are skipped. On any other
    /// turn they are all checked.
    /// </summary>
    bool CheckIfAnyUnitWillTriggerInPostCombat(List<CharacterState> units)
    {
        foreach( CharacterState unit in units )
        {
            var triggers = unit.GetTriggers();
            foreach (var trigger in triggers)
            {
                CharacterTriggerData.Trigger triggerType = trigger.GetTrigger();

                if(!GetBalanceData().GetDisallowedDeploymentPhaseCharacterTriggers().Contains(triggerType) || turnCounter != 0)
                {

                    if (triggerType == CharacterTriggerData.Trigger.PostCombatHealing || triggerType == CharacterTriggerData.Trigger.PostCombat)
                    {
                        // Effects are tested against the room the unit currently stands in.
                        if (TestEffects(trigger.GetEffects(), unit.GetCurrentRoom().GetRoomIndex(), null, unit, null, null, null, out _))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps only heroes and monsters that have a PostCombatHealing or PostCombat trigger. It
    /// selects the room and pauses afterwards only when at least one of those triggers would do
    /// something.
    /// </summary>
    IEnumerator DoUnitPostCombat(RoomState room, MonsterManager monsterManager, HeroManager heroManager)
    {
        Log.Info(LogGroups.Gameplay, $"Performing unit combat for room {room.GetRoomIndex()}");

        unitCombatHeroes.Clear();
        unitCombatMonsters.Clear();
        room.AddCharactersToList(unitCombatHeroes, Team.Type.Heroes);
        room.AddCharactersToList(unitCombatMonsters, Team.Type.Monsters);

        unitCombatHeroes.RemoveAll(character => !character.HasEffectTrigger(CharacterTriggerData.Trigger.PostCombatHealing)
                                        && !character.HasEffectTrigger(CharacterTriggerData.Trigger.PostCombat));
        unitCombatMonsters.RemoveAll(character => !character.HasEffectTrigger(CharacterTriggerData.Trigger.PostCombatHealing)
                                        && !character.HasEffectTrigger(CharacterTriggerData.Trigger.PostCombat));

        bool anyUnitWillTrigger = CheckIfAnyUnitWillTriggerInPostCombat(unitCombatMonsters) || CheckIfAnyUnitWillTriggerInPostCombat(unitCombatHeroes);

        if (anyUnitWillTrigger)
        {
            yield return roomUI.SetSelectedRoom(room.GetRoomIndex(), false);
        }

        // A single index covers heroes and then monsters. With 2 heroes and 3 monsters, i of 0 to
        // 1 picks heroes, and i of 2 to 4 picks monsters 0 to 2.
        for (int i = 0; i < unitCombatHeroes.Count + unitCombatMonsters.Count; i++)
        {
            CharacterState unit;
            if(i < unitCombatHeroes.Count)
            {
                unit = unitCombatHeroes[i];
            }
            else
            {
                unit = unitCombatMonsters[i - unitCombatHeroes.Count];
            }

            // The triggers are checked again at the unit's turn instead of relying on the earlier
            // filter.
            if (unit.HasEffectTrigger(CharacterTriggerData.Trigger.PostCombatHealing) 
                || unit.HasEffectTrigger(CharacterTriggerData.Trigger.PostCombat))
            { 
                // Units recorded in the shared sets during the last combat pass run both phases
                // with attacking or healing, or trigger firing, disabled.
                bool canAttackOrHeal = !cannotAttackOrHealCharacters.Contains(unit);
                bool canFireTriggers = !cannotFireTriggersCharacters.Contains(unit);

                // Run post combat healing
                yield return RunActionPhase(CharacterTriggerData.Trigger.PostCombatHealing, unit, canAttackOrHeal, canFireTriggers);

                // Run post combat
                yield return RunActionPhase(CharacterTriggerData.Trigger.PostCombat, unit, canAttackOrHeal, canFireTriggers);
            }
        }

        if (anyUnitWillTrigger)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RoomActionPause);
        }

        unitCombatHeroes.Clear();
        unitCombatMonsters.Clear();
    }

    /// <summary>
    /// Does nothing on turn 0. The scratch list is filled with the given team, whatever that team
    /// is. Food rules run only when that team has both food units and feeder units, and the same
    /// list is passed as both arguments.
    /// </summary>
    public IEnumerator DoFeederRules(RoomState room, Team.Type teamType, RelicState srcRelicState = null)
    {
        if (turnCounter == 0)
        {
            yield break;
        }

        unitCombatMonsters.Clear();
        room.AddCharactersToList(unitCombatMonsters, teamType);

        if (CombatFeederRules.GetAnyFoodUnits(unitCombatMonsters) &&
            CombatFeederRules.GetAnyFeederUnits(unitCombatMonsters))
        {
            yield return roomUI.SetSelectedRoom(room.GetRoomIndex(), false);
            yield return CombatFeederRules.RunFoodRules(saveManager, this, statusEffectManager, unitCombatMonsters, unitCombatMonsters, 1, srcRelicState, null, teamType);
        }
    }

    /// <summary>
    /// Runs OnRemoveHatch for each monster in the room that has that trigger, in list order. The
    /// list is taken once before any phase runs.
    /// </summary>
    IEnumerator DoRemoveHatch(MonsterManager monsterManager, RoomState room)
    {
        unitCombatMonsters.Clear();
        room.AddCharactersToList(unitCombatMonsters, Team.Type.Monsters);
        for (int j = 0; j < unitCombatMonsters.Count; j++)
        {
            var unit = unitCombatMonsters[j];

            if (unit.HasEffectTrigger(CharacterTriggerData.Trigger.OnRemoveHatch))
            {
                yield return RunActionPhase(CharacterTriggerData.Trigger.OnRemoveHatch, unit);
            }
        }
    }
}
