/*
 * Runs the player-controlled monster turn of combat, plus a boss-attack helper and a
 * sentry-trigger helper. MonsterTurn is a coroutine that centers each room's characters, grants
 * energy, applies timed relic effects, draws the hand, fires start-of-turn status effects and
 * tutorial steps, then loops while the phase is MonsterTurn or MonsterTurnQueueClear. Each pass of
 * that loop processes queued effects and, when combat state changed, replays every room's combat
 * in preview mode. After the loop it runs the end-of-turn discards and removes energy. The methods
 * reuse instance lists such as unitCombatTargetCharacters and unitsInTower, which are cleared and
 * refilled on each use.
 */
#define LANSALIX_LOGGING_ENABLED

using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed partial class CombatManager : MonoBehaviour, IProvider, IClient, ICharacterNotifications
{
    /// <summary>
    /// A struct of public fields with no constructor, so a default instance has null references,
    /// false bools and an appliedVfxId of zero.
    /// </summary>
    public struct ApplyDamageToTargetParameters
    {
        public CardState playedCard;
        public bool finalEffectInSequence;
        public RelicState relicState;
        public Damage.Type damageType;
        public CharacterState selfTarget;
        public VfxAtLoc affectedVfx;
        public VfxAtLoc appliedVfx;
        public int appliedVfxId;
    }

    public delegate void ApplyPreEffectsVfxAction(CardEffectState effectState, CardEffectParams cardEffectParams);
    /// <summary>
    /// Returns an IEnumerator so a caller can yield it inside a coroutine.
    /// </summary>
    public delegate IEnumerator ApplyPreEffectsAction();
    public delegate IEnumerator ApplyEffectsAction(CharacterState characterState, List<CharacterState> targets);

    /// <summary>
    /// Does nothing unless the room holds a boss. Otherwise it resolves one direct attack from
    /// attackerState on target, using the attacker's attack damage. It shows the kill cam for at
    /// most one qualifying dead boss, and calls ifAttackKillsBoss just before that cam.
    /// </summary>
    public IEnumerator ApplyDamageToBossIfPlayerControl(RoomState attackRoom, CharacterState target, ICharacterManager targetsManager, CharacterState attackerState, ICharacterManager attackersManager, Action ifAttackKillsBoss)
    {
        if (!attackRoom.HasBoss())
            yield break;

        unitCombatTargetCharacters.Clear();
        attackRoom.AddCharactersToList(unitCombatTargetCharacters, Team.Type.Heroes | Team.Type.Monsters, true, true);
        // Count is re-read on each pass, so appended companion bosses are also visited; the
        // Contains check stops a pair from being added twice.
        for (int k = 0; k < unitCombatTargetCharacters.Count; ++k)
        {
            if (unitCombatTargetCharacters[k] != null && unitCombatTargetCharacters[k].IsAnyBoss() && unitCombatTargetCharacters[k].IsCompanionBoss())
            {
                CharacterState otherCompanionBoss = heroManager.FindPairedCompanionBoss(unitCombatTargetCharacters[k]);
                if (otherCompanionBoss != null && !unitCombatTargetCharacters.Contains(otherCompanionBoss))
                    unitCombatTargetCharacters.Add(otherCompanionBoss);
            }
        }

        // Flag all targettable characters in the coroutine so that they don't die and trigger anything
        using (UsingGenericPoolObject<List<CharacterState>> targetableUnitsPoolObject = GenericPools.GetList(out List<CharacterState> targetableUnits, unitCombatTargetCharacters))
        {
            // The attacker is added to the pooled copy only, so it gets the temporary state but is
            // never checked for a kill cam.
            targetableUnits.Add(attackerState);
            SetTemporaryStateEnabled(true, targetableUnits);
            // Queue the damage
            yield return ApplyDamageCoroutine(target, null, false, null, targetsManager, attackerState, attackersManager, attackerState.GetAttackDamage(), Damage.Type.DirectAttack, null, null, 0, false);
            // Handle the damage
            yield return RunTriggerQueue();
            // Dead characters are removed only after the trigger queue has run, so IsDead below
            // reflects every effect of the attack.
            yield return RemoveDeadCharacters();
            // Show the kill cam
            bool killCamShown = false;
            // Every dead character in the list goes into killedTargets. A cam is shown only for a
            // miniboss, an outer train boss when no next boss exists, or the pyre heart, and only
            // when no paired companion is found. With two dead minibosses, both are recorded but
            // only the first gets the cam and the callback.
            foreach (CharacterState boss in unitCombatTargetCharacters)
            {
                if (!boss.IsDead)
                    continue;

                killedTargets.Add(boss);
                if (!(boss.IsMiniboss() || (boss.IsOuterTrainBoss() && !heroManager.HasNextBoss()) || boss.IsPyreHeart()) || heroManager.FindPairedCompanionBoss(boss) != null || killCamShown)
                    continue;

                killCamShown = true;
                ifAttackKillsBoss?.Invoke();
                yield return ShowKillCam(boss);
            }
            // Unflag all targettable characters in the coroutine
            SetTemporaryStateEnabled(false, targetableUnits);
        }
    }

    /// <summary>
    /// isFirstTurn selects the deployment path, while turnCounter == 1 selects the opening-hand
    /// draw on a later call. Control stays in the while loop until some other code moves
    /// combatPhase away from both MonsterTurn values.
    /// </summary>
    public IEnumerator MonsterTurn(bool isFirstTurn)
    {
        Log.Info(LogGroups.Gameplay, $"Running monster turn (first turn: {isFirstTurn})");

        ClearCharacterWasDamagedByLastAction();

        cardManager.SetDrawingDeckCardsDisabledThisTurn(false);

        // Rooms are centered one after another in ascending index, and each waits for its own
        // coroutine.
        for (int roomIndex = 0; roomIndex < roomManager.GetNumRooms(); roomIndex++)
        {
            RoomState room = roomManager.GetRoom(roomIndex);
            if (room != null)
                yield return roomUI.CenterCharacters(room);
        }

        Log.Info(LogGroups.Gameplay, "Adding player energy at start of turn");
        // On the first turn the modified energy is added even when it is zero, followed by the
        // deployment energy relics. Later turns add energy only when the amount is positive.
        if (isFirstTurn)
        {
            playerManager.AddEnergy(GetModifiedEnergyPerTurn(true, true), true);
            yield return relicManager.ApplyTimingRelicEffects<ITurnPhaseDeploymentAdjustEnergyRelicEffect>();
        }
        else
        {
            int energyPerTurn = GetModifiedEnergyPerTurn(true, false);
            if (energyPerTurn > 0)
                playerManager.AddEnergy(energyPerTurn, true);
        }

        // The next-turn modifier is cleared once energy has been granted, and listeners are told
        // of the new value.
        modifiedEnergyNextTurn = 0;
        DispatchEnergyNextTurnSignal();

        FireQueuedActions();
        yield return relicManager.ApplyTimingRelicEffects<ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect>();

        // There are three draw paths. The first turn draws the deployment hand between pre- and
        // post-opening relics. A turnCounter of 1 draws the opening hand and then applies the
        // post-opening relics. Any other turn does a plain hand draw.
        if (isFirstTurn)
        {
            Log.Info(LogGroups.Gameplay, $"Drawing initial hand");
            yield return relicManager.ApplyPreOpeningDrawRelicEffects();
            cardManager.DrawDeploymentPhaseHand();
            yield return relicManager.ApplyPostOpeningDrawRelicEffects();
        }
        else if(turnCounter == 1)
        {
            Log.Info(LogGroups.Gameplay, $"Drawing initial hand");
            yield return cardManager.DrawOpeningHand(GetStartOfTurnCards());
            yield return relicManager.ApplyPostOpeningDrawRelicEffects();
        }
        else
        {
            Log.Info(LogGroups.Gameplay, $"Drawing hand");
            yield return cardManager.DrawHand(GetStartOfTurnCards());
        }
        turnCardsNotYetDrawn = turnCounter + 1;
        DispatchCardDrawNextTurnSignal();
        BalanceData.AnimationTimingData animationTimingData = saveManager.GetBalanceData().GetAnimationTimingData();
        // The wait scales with the larger of the planned draw count and the hand size. For
        // example, a 0.1 delay with 5 start cards and 7 in hand waits 0.7 seconds plus the draw
        // duration.
        yield return CoreUtil.WaitForSecondsOrBreak(animationTimingData.cardDrawAnimationDelay * Mathf.Max(GetStartOfTurnCards(), cardManager.GetNumCardsInHand()) + animationTimingData.cardDrawAnimationDuration);
        // The before-other-relics group is applied first, so it acts before the general after-draw
        // relics.
        yield return relicManager.ApplyTimingRelicEffects<ITurnPhaseStartOfPlayerTurnAfterDrawBeforeOtherRelicsRelicEffect>();
        yield return relicManager.ApplyTimingRelicEffects<ITurnPhaseStartOfPlayerTurnAfterDrawRelicEffect>();

        // The signal is sent again because the relics above may have changed energy.
        playerManager.energyChangedSignal.Dispatch(playerManager.GetEnergy());

        // Apply any statuses that happen at the start of the monster turn.
        StatusEffectState.InputTriggerParams statusEffectInputParams = new StatusEffectState.InputTriggerParams();
        StatusEffectState.OutputTriggerParams statusEffectOutputParams = new StatusEffectState.OutputTriggerParams();
        // Rooms run from the highest index down, and in each room heroes are listed before
        // monsters. The same input and output parameter objects are reused for every unit.
        for (int roomIndex = roomManager.GetNumRooms() - 1; roomIndex >= 0; roomIndex--)
        {
            RoomState room = roomManager.GetRoom(roomIndex);
            if (room != null)
            {
                unitsInTower.Clear();
                room.AddCharactersToList(unitsInTower, Team.Type.Heroes, false, true);
                room.AddCharactersToList(unitsInTower, Team.Type.Monsters, false, true);

                foreach (CharacterState character in unitsInTower)
                {
                    statusEffectInputParams.associatedCharacter = character;
                    yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnMonsterTeamTurnBegin, character, statusEffectInputParams, statusEffectOutputParams, true);

                    // Only a status that reports it triggered refreshes the next-turn energy
                    // signal and adds the status pause.
                    if (statusEffectOutputParams.statusTriggered)
                    {
                        DispatchEnergyNextTurnSignal();
                        yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().StatusEffectTriggered);
                    }
                }
            }
        }

        // Triggers queued by all the start-of-turn statuses are resolved together after every room
        // is done.
        yield return RunTriggerQueue();

        cardManager.RefreshHandCards();
        if (handUI != null)
            handUI.UpdateAllCardUIs();
        DeterminismLogHand("Hand at start of turn:");

        screenManager.SelectDefaultGameObject();
        // The deployment and monster intro tutorials run only until that one-time message is seen.
        // They first wait for blocking screens to close, and they run inside an FtueSequenceActive
        // scope that ends with the using block.
        if(!saveManager.HasSeenOneTimeMessage(OneTimeMessage.FirstMonsterPlayed))
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());

            using(GameStateManager.FtueSequenceActive activeFtuePause = new GameStateManager.FtueSequenceActive().SetActive())
            {
                yield return roomManager.GetRoomUI().SetSelectedRoom(0);

                // FTUE - deployment phase tutorial
                yield return combatFtue.TryDeploymentTutorialCoroutine();
                yield return combatFtue.TryMonsterIntroCoroutine(handUI);
            }
        }

        if (saveManager.GetMainClass().IsWurmkin || saveManager.GetSubClass().IsWurmkin)
        {
            yield return combatFtue.TryChargedEchoesCapacityIntroCoroutine(roomManager);
        }

        yield return combatFtue.TryEquipmentCardCoroutine(handUI);
        yield return combatFtue.TryRoomCardCoroutine(handUI);
        yield return combatFtue.TryMoonPhaseCoroutine();
        yield return combatFtue.TryForgePointsCoroutine();

        // Player control is granted only after the draw, the statuses and the intro tutorials have
        // all finished.
        monsterTurnPlayerHasControl = true;
        monsterTurnPlayerHasControlSignal.Dispatch(monsterTurnPlayerHasControl);

        if (turnCounter == 1)
        {
            yield return combatFtue.TryUndoCoroutine();
        }

        combatStateChangedPreviewSuppressed = false; // make sure nothing is suppressed as we begin calculating the preview

        // Each pass processes queued effects first. In MonsterTurnQueueClear, an empty effects
        // queue moves the phase to HeroTurn, and that change ends the loop.
        while (combatPhase == Phase.MonsterTurn || combatPhase == Phase.MonsterTurnQueueClear)
        {
            // Reset the turn if the moon phase was reset by a relic effect.
            if (playerManager.GetWasMoonPhaseResetMidBattle)
            {
                yield return playerManager.HandleMoonPhaseResetMidBattle();
            }

            yield return ProcessEffectsQueue();

            if (combatPhase == Phase.MonsterTurnQueueClear && IEnumerableUtility.IsNullOrEmpty(effectsQueue))
            {
                SetCombatPhase(Phase.HeroTurn);
            }

            // A recalculation needs previews enabled, a recorded state change, no suppression and
            // a calm game. Otherwise the previews already shown are kept.
            if (combatPhase == Phase.MonsterTurn && saveManager.GetBattlePreviewEnabled())
            {
                if (combatStateChanged && !combatStateChangedPreviewSuppressed && HasGameCalmedDown())
                {
                    Log.Info(LogGroups.Gameplay, $"Game state has changed. Recalculating combat results for battle previews.");
                    VerifyTriggerQueueEmpty();

                    // PreviewMode stays on for the whole simulation and is turned off again after
                    // the outer-boss check.
                    saveManager.PreviewMode = true;

                    CopyBattleTriggerEventsToPreview();

                    SetCharacterPreviewState(CharacterState.CombatPreviewState.Calculating);

                    battlePreviewStopped = false;
                    bool flaggedCalculationBegin = false;
                    // Rooms are simulated from the highest index down. Once battlePreviewStopped
                    // is set, the remaining rooms are skipped.
                    for (int i = roomManager.GetNumRooms() - 1; i >= 0; --i)
                    {
                        RoomState room = roomManager.GetRoom(i);
                        if (room == null || battlePreviewStopped)
                        {
                            continue;
                        }

                        // this coroutine runs all the same calls as the actual combat stack, but in preview mode
                        battlePreviewCoroutine.Push(DoRoomCombat(monsterManager, heroManager, room));
                        // The unplayed-card triggers and the monster end-of-turn step are pushed
                        // only with the first room simulated, so each is simulated once per
                        // recalculation.
                        if (!flaggedCalculationBegin)
                        {
                            battlePreviewCoroutine.Push(cardManager.TriggerOnUnplayedCardsInHand(true));
                            battlePreviewCoroutine.Push(monsterManager.EndTurnPreHandDiscard(saveManager.GetActiveTiming()));
                            flaggedCalculationBegin = true;
                        }

                        // Each room's stack is run on its own, and the manager state is reset
                        // before the next room is pushed.
                        battlePreviewCoroutine.Run();

                        ResetCombatManagerStateAfterPreview();
                    }

                    SetCharacterPreviewState(CharacterState.CombatPreviewState.On);
                    
                    // catch special pyre ftue situation where outer boss while in the hallway would "die", unless protected by life-link
                    if (heroManager.GetOuterTrainBossCharacter() != null && heroManager.GetOuterTrainBossCharacter().IsTrueFinalBoss())
                    {
                        int outerBossDamageTakenThisRun = 0;
                        int outerBossHp = heroManager.GetOuterTrainBossCharacter().GetHP();
                        bool outerTrainBossDied = false;
                        bool isProtectedByLifeLink = false;
                        for (int i = roomManager.GetNumRooms() - 1; i >= 0; --i)
                        {
                            RoomState room = roomManager.GetRoom(i);
                            if (room == null || room.GetIsPyreRoom())
                            {
                                continue;
                            }
                            CharacterState outerBoss = room.GetOuterTrainBoss();
                            if (outerBoss == null)
                            {
                                continue;
                            }
                            // Damage is summed over non-pyre rooms, with a negative preview delta
                            // counting as damage and armor stacks taken off. With 50 HP, a room at
                            // -30 delta and 5 armor gives 25. A second room at -40 delta and 0
                            // armor gives 65, which reaches 50 and stops the loop.
                            outerBossDamageTakenThisRun -= outerBoss.PreviewDamageDelta;
                            outerBossDamageTakenThisRun -= outerBoss.GetStatusEffectStacks("armor");
                            isProtectedByLifeLink = isProtectedByLifeLink || StatusEffectLifeLinkState.ProtectedByLifeLink(outerBoss, heroManager, monsterManager, this, true);
                            if (outerBossDamageTakenThisRun >= outerBossHp)
                                break; // we don't need to loop around the other rooms anymore as we're over the HP threshold
                        }

                        if (outerBossDamageTakenThisRun >= outerBossHp && !isProtectedByLifeLink)
                        {
                            outerTrainBossDied = true;
                        }

                        // The list comes from a pool and goes back in the finally block, even if
                        // the preview code throws.
                        UsingGenericPoolObject<List<CharacterState>> heroesPooledList = GenericPools.GetList(out List<CharacterState> heroUnits);
                        try
                        {
                            heroManager.AddCharactersToList(heroUnits);
                            // HeroSlot entries are removed, so only real hero units are checked
                            // and marked.
                            heroUnits.RemoveAll((CharacterState c) => { return c is HeroSlot; });
                            // Either a boss death or any hero dying in the preview marks every
                            // hero with a linked death. Each hero is told whether the pyre heart
                            // dies first.
                            bool showDeathPreview = outerTrainBossDied;
                            foreach (CharacterState hero in heroUnits)
                            {
                                showDeathPreview = showDeathPreview || hero.WillDieInPreview();
                            }
                            if (showDeathPreview)
                            {
                                CharacterState pyreHeart = roomManager.GetPyreRoom().GetPyreHeart();
                                foreach (CharacterState hero in heroUnits)
                                {
                                    hero.PreviewMode = true;
                                    hero.ShowCombatPreviewResults(linkedStateDeath: true,
                                                                  pyreWillDieFirst: pyreHeart != null ? pyreHeart.WillDieInPreview() : false);
                                }
                            }
                        }
                        finally
                        {
                            heroesPooledList.Dispose();
                        }
                    }

                    // Preview state is cleared before the unit re-sort and the preview tutorials
                    // are yielded.
                    saveManager.PreviewMode = false;
                    combatStateChanged = false;
                    roomManager.ResetRoomCorruptionPreviews();
                    VerifyTriggerQueueEmpty();
                    RefreshCharacterUIVisuals();
                    // re-sort as the preview changed the unit order (to match when battle actually played out; because the last turn
                    // may have had unit deaths)
                    yield return roomManager.HandleRoomUnitOrderPossiblyChanged();

                    yield return combatFtue.TryShowBattlePreviewIntroCoroutine(monsterManager, roomManager, screenManager);
                    yield return combatFtue.TryUnitAbilitiesCoroutine(monsterManager, roomManager, this);
                }
            }
            else
            {
                // make sure battle previews are disabled if they are disabled elsewhere.
                SetCharacterPreviewState(CharacterState.CombatPreviewState.Off);
            }

            // These tutorials are only tried while the phase is still MonsterTurn, not during the
            // queue-clear phase.
            if (combatPhase == Phase.MonsterTurn)
            {
                yield return combatFtue.TryShowFullRoomCoroutine(roomManager);
                yield return combatFtue.TryCardDownCoroutine(handUI, this);
                yield return combatFtue.TryCardRoomTargetingMoveCoroutine(handUI, this);
            }
        }

        // Control is released before any end-of-turn processing starts.
        monsterTurnPlayerHasControl = false;
        monsterTurnPlayerHasControlSignal.Dispatch(monsterTurnPlayerHasControl);

        // Set character combat preview states back to false
        SetCharacterPreviewState(CharacterState.CombatPreviewState.Off);

        // Monsters run their end-of-turn step before heroes, and both finish before the relics and
        // the unplayed-card triggers.
        yield return monsterManager.EndTurnPreHandDiscard(saveManager.GetActiveTiming());
        yield return heroManager.EndTurnPreHandDiscard(saveManager.GetActiveTiming());

        yield return relicManager.ApplyEndOfTurnPreDiscardRelicEffects();
        yield return cardManager.TriggerOnUnplayedCardsInHand(false);
        // The hand is discarded unless a relic effect cleared the flag, and always on turn 0.
        if (relicManager.GetShouldDiscardHand() || turnCounter == 0)
        {
            yield return cardManager.DiscardHand(); // discard hand right before changing turn so unplayed cards see they got played first
        }

        // Ephemeral cards are removed whether or not the hand was discarded.
        cardManager.RemoveEphemeralCardsFromHand();

        // The statistics record energy before removal. For example, 5 energy with 3 to remove
        // records 5 and conserves 2.
        int playerEnergy = playerManager.GetEnergy();
        int energyToRemove = relicManager.GetEnergyToRemoveAtTurnEnd(playerEnergy);
        int energyConserved = playerEnergy - energyToRemove;
        cardStatistics.SetEnergyRemainingEndOfTurn(playerEnergy);

        if (energyToRemove > 0)
        {
            Log.Info(LogGroups.Gameplay, $"Removing player energy at end of turn: {energyToRemove}. Conserving: {energyConserved}");
            playerManager.RemoveEnergy(energyToRemove);
        }

        yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.MonsterTeamTurnEnd);
    }

    /// <summary>
    /// Returns at once if the room index has no room. Otherwise each unit of the team opposite the
    /// moved character queues an OnSentry trigger aimed at that character. Passing false for
    /// runTriggerQueue leaves those triggers queued for the caller to run.
    /// </summary>
    public IEnumerator SentryCharacterTrigger(CharacterState movedCharacter, int roomIndex, bool runTriggerQueue = true)
    {
        RoomState room = roomManager.GetRoom(roomIndex);
        if (room == null)
            yield break;

        CharacterState.FireTriggersData fireTriggerData = new CharacterState.FireTriggersData
        {
            overrideTargetCharacter = movedCharacter
        };
        using (UsingGenericPoolObject<List<CharacterState>> opposingCharactersPoolObject = GenericPools.GetList(out List<CharacterState> opposingCharacters))
        {
            room.AddCharactersToList(opposingCharacters, Team.GetOppositeTeam(movedCharacter.GetTeamType()), false, true);
            foreach (CharacterState character in opposingCharacters)
            {
                QueueTrigger(character, CharacterTriggerData.Trigger.OnSentry, null, true, true, fireTriggerData, 1, null);
            }

            if (runTriggerQueue)
                yield return RunTriggerQueue();
        }
    }
}
