/*
 * Runs one unit's combat turn and the card-play preview, along with helpers for damage, VFX
 * choice, tower HP and deciding whether combat continues. RunUnitTurn fires the turn-start status
 * stages and the OnTurnBegin trigger. Then, for each of the unit's attacks, it collects targets,
 * plays movement and projectile animations, applies DirectAttack damage through
 * ApplyDamageCoroutine and removes dead characters; in PreviewMode it skips the animations.
 * PreviewCardPlay snapshots the stats of every preview target, switches into preview mode with
 * SetTemporaryStateEnabled, runs the card's effects through cardPlayPreviewCoroutine, compares the
 * new stats with the snapshot to drive each unit's preview visuals, then switches preview mode
 * off. The field lists unitCombatAttackerCharacters, unitCombatTargetCharacters, killedTargets and
 * toPreviewCharacters are reused across calls, which is why they are cleared around each use.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Audio;
using static LansaLix.CoreSignals;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;

public sealed partial class CombatManager : MonoBehaviour, IProvider, IClient, ICharacterNotifications
{
    #region Resolve Attack

    /// <summary>
    /// Builds the targeting request for the attacker's current attack mode and fills targetsOut
    /// with its targets. Those are the surviving overrideTargets when any remain, otherwise
    /// whatever TargetHelper.CollectTargets finds across the core managers. The request is returned
    /// so the caller can pass it to SetAttackInfo, and the mode is returned so a Room-mode sweep
    /// can be told apart. The override branch appends with AddRange, so callers keep targetsOut
    /// empty between calls.
    /// </summary>
    private TargetHelper.CollectTargetsData CollectTargetDataInRunAttack(CharacterState attackerState, ICharacterManager targetsManager, int roomIndex,
        List<CharacterState> targetsOut, List<CharacterState> overrideTargets, out TargetMode attackTargetMode)
    {
        attackTargetMode = attackerState.GetAttackTargetMode();

        var dataTestTrigger = new TargetHelper.CollectTargetsData
        {
            targetMode = attackTargetMode,
            targetModeHealthFilter = CardEffectData.HealthFilter.Both,
            targetTeamType = targetsManager.GetTeamType(),
            roomIndex = roomIndex,
            selfTarget = attackerState,
            inCombat = true,
            isTesting = saveManager.PreviewMode
        };

        if (overrideTargets != null)
        {
            // Pruning changes the caller's own list. If every override target was dead, the list
            // is now empty and targeting falls back to normal collection below.
            TargetHelper.PruneDeadTargets(overrideTargets);
        }

        if (overrideTargets != null && overrideTargets.Count > 0)
        {
            targetsOut.AddRange(overrideTargets);
        }
        else
        {
            TargetHelper.CollectTargets(dataTestTrigger, allGameManagers.GetCoreManagers(), ref targetsOut);
        }

        return dataTestTrigger;
    }

    // Note override targets should most likely be empty but it WILL prune dead targets if they are not
    public System.Collections.IEnumerator RunUnitTurn(CharacterState attackerState, ICharacterManager attackersManager, ICharacterManager targetsManager,
        int roomIndex, bool allowTheft = false, List<CharacterState> overrideTargets = null, bool ignoreAttackPrevention = false)
    {
        // These shared lists are also read by other combat code during the attack, so the turn
        // starts with both empty.
        unitCombatAttackerCharacters.Clear();
        unitCombatTargetCharacters.Clear();

        // The same input and output objects go through all three turn-start stages. The
        // canAttackOrHeal and canFireTriggers flags read below are whatever output holds after the
        // last stage.
        StatusEffectState.InputTriggerParams input = new StatusEffectState.InputTriggerParams
        {
            associatedCharacter = attackerState
        };
        StatusEffectState.OutputTriggerParams output = new StatusEffectState.OutputTriggerParams();

        // Each stage is followed by the status-triggered pause only when output.statusTriggered is
        // set after it.
        yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnCombatTurnDazed, attackerState, input, output);
        if (output.statusTriggered)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.StatusEffectTriggered);
        }

        yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnCombatTurnInert, attackerState, input, output);
        if (output.statusTriggered)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.StatusEffectTriggered);
        }

        yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnCombatTurnSpark, attackerState, input, output);
        if (output.statusTriggered)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.StatusEffectTriggered);
        }

        // ignoreAttackPrevention overrides a stage that blocked attacking or healing. The unit is
        // recorded as unable only when the combined value is still false.
        bool canAttackOrHeal = output.canAttackOrHeal || ignoreAttackPrevention;
        if (!canAttackOrHeal)
        {
            cannotAttackOrHealCharacters.Add(attackerState);
        }

        if (!output.canFireTriggers)
        {
            cannotFireTriggersCharacters.Add(attackerState);
        }

        // OnTurnBegin runs before CheckAttackConditions, so the condition check sees any changes
        // that turn-begin triggers made.
        yield return QueueAndRunTrigger(attackerState, CharacterTriggerData.Trigger.OnTurnBegin, null, canAttackOrHeal, output.canFireTriggers);

        // When attack conditions fail, targets are collected only to decide whether to show the
        // no-attack notification. A unit with nothing it could hit shows nothing.
        if (!attackerState.CheckAttackConditions())
        {
            if (!attackerState.IsDestroyed)
            {
                CollectTargetDataInRunAttack(attackerState, targetsManager, roomIndex, unitCombatAttackerCharacters, overrideTargets, out _);

                if (unitCombatAttackerCharacters.Count > 0)
                {
                    attackerState.ShowNotification("NoAttack_NotificationText".Localize(), PopupNotificationUI.Source.General);
                    yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.NoAttackPause);
                }
            }
        }
        // Handle testing/collecting targets and testing triggers
        else if (canAttackOrHeal)
        {
            // The attack count is read once, so changes to it during the turn don't change the
            // number of iterations. attackKillsBoss lives outside the loop and stays set once any
            // attack kills a boss.
            int numAttacks = attackerState.GetNumAttacks();
            bool attackKillsBoss = false;
            for (int attackIdx = 0; attackIdx < numAttacks; ++attackIdx)
            {
                // A unit that died from a reaction during an earlier attack stops attacking.
                if (attackerState.IsDead)
                {
                    break;
                }

                // Targets are recollected for every attack, so a later strike of a multi-attack
                // can find a new target after an earlier one died.
                var dataTestTrigger = CollectTargetDataInRunAttack(attackerState, targetsManager, roomIndex, unitCombatAttackerCharacters, overrideTargets, out var attackTargetMode);

                // With no targets, the whole attack is skipped, including the multistrike trigger
                // and any animation.
                if (unitCombatAttackerCharacters.Count > 0)
                {
                    yield return attackerState.TriggerMultistrike(attackIdx);

                    TargetHelper.SetAttackInfo(attackInfo, dataTestTrigger, unitCombatAttackerCharacters,
                        allGameManagers.GetCoreManagers());

                    // Preview mode skips logging, chatter and the pre-attack movement and teleport
                    // animations.
                    if (!saveManager.PreviewMode)
                    {
                        LansaLix.Logging.Log.Info(LogGroups.Gameplay,
                            $"Character {attackerState} attacking in room {roomIndex} - target count: {unitCombatAttackerCharacters.Count}");
                        chatter.CharacterAttacking(attackerState);

                        // Move characters around (and back afterwards). Note that animations and sfx will also play.
                        attackerState.PlayCharacterSound("Combat_AttackPrep");
                        yield return DoBackgroundMoveAnimations(attackInfo, true);

                        // A bunch of movement to prep for the attack
                        yield return DoTeleportAnimation(attackInfo);
                    }

                    // A Room-mode attack is a sweep that strikes every collected target.
                    // IsRunningTriggerQueue is held true through its strikes and cleared only
                    // after the last one, just before RunTriggerQueue.
                    var isSweepAttack = attackTargetMode == TargetMode.Room;
                    if (isSweepAttack)
                    {
                        IsRunningTriggerQueue = true;
                    }

                    // For a sweep, the projectile is spawned once on the first target and the same
                    // reference is passed to FlyProjectile for the rest.
                    GameObject projectile = null;

                    // Reset the tracker for what characters have died during this combat attack
                    killedTargets.Clear();

                    int attackDamage = 0;
                    // Single-target attacks keep the invalid gate id, and the release call after
                    // the target loop still receives it.
                    var soundGateId = SoundManager.INVALID_SOUND_GATE;
                    if (isSweepAttack)
                    {
                        // Prevent repeated hits from causing these cues to play too rapidly
                        soundGateId = soundManager.IgnoreDuplicateSoundCues();
                    }
                    // allAttackDelay spans the whole target loop and attackDelay a single strike.
                    // The Delay each reports is subtracted from the following pause, so the
                    // configured timing counts time already spent. For example, a HitReactTime of
                    // 0.5 with 0.2 already recorded leaves a 0.3 wait.
                    using (var allAttackDelay = new CombatDelayRecorderContext(combatDelayRecorders))
                    {
                        for (int targetIdx = 0; targetIdx < unitCombatAttackerCharacters.Count; ++targetIdx)
                        {
                            CharacterState target = unitCombatAttackerCharacters[targetIdx];
                            RoomState attackRoom = roomManager.GetRoom(roomIndex);

                            using (var attackDelay = new CombatDelayRecorderContext(combatDelayRecorders))
                            {
                                // In preview mode each target just takes the attack damage without
                                // damage VFX, and the dead are removed at once. The loop then
                                // skips the boss check, animations and per-strike pauses.
                                if (saveManager.PreviewMode)
                                {
                                    unitCombatTargetCharacters.Clear();
                                    attackRoom.AddCharactersToList(unitCombatTargetCharacters, Team.Type.Monsters | Team.Type.Heroes);
                                    // A destroyed attacker deals 0, the same rule as the live path
                                    // below.
                                    attackDamage = attackerState.IsDestroyed ? 0 : attackerState.GetAttackDamage();
                                    yield return ApplyDamageCoroutine(target, null, false, null, targetsManager, attackerState, attackersManager, attackDamage, Damage.Type.DirectAttack, null, null, 0, false);
                                    yield return RemoveDeadCharacters(null, false, false);

                                    continue;
                                }

                                // initial run preview trigger
                                yield return ApplyDamageToBossIfPlayerControl(attackRoom, target, targetsManager, attackerState, attackersManager, () =>
                                {
                                    // this frames boss kill detection as true
                                    attackKillsBoss = true;
                                });

                                // Single-target attacks animate and spawn a projectile on every
                                // strike. A sweep does so only for its first target.
                                if (!isSweepAttack || targetIdx == 0)
                                {
                                    // Animation and sfx will happen due to prepareMovement being true
                                    attackerState.DoMovementAttacking(
                                        beforeStrikeTime: ActiveTiming.UnitAttackWindUpDuration,
                                        afterStrikeTime: ActiveTiming.UnitAttackDuration,
                                        CharacterState.MovementActionType.Attack, null, CharacterUI.Anim.Attack);

                                    // spawn projectile after target/atk info and backgrounds anims are setup
                                    projectile = SpawnAttackerProjectile(attackerState);
                                }

                                // FlyProjectile gets the target index and the full target list,
                                // which lets it handle a sweep's shared projectile per target.
                                yield return FlyProjectile(projectile, attackerState, targetIdx, unitCombatAttackerCharacters, isSweepAttack);

                                // Reget target chars after run preview
                                unitCombatTargetCharacters.Clear();
                                attackRoom.AddCharactersToList(unitCombatTargetCharacters, Team.Type.Monsters | Team.Type.Heroes);

                                // Damage is read per target after the projectile flies, so a
                                // change to attack damage from an earlier hit applies to later
                                // targets of the same sweep.
                                attackDamage = attackerState.IsDestroyed ? 0 : attackerState.GetAttackDamage(); //IsDestroyed for attack re-roll redirect state
                                // The final argument enables damage VFX here, unlike the
                                // preview-mode call above.
                                yield return ApplyDamageCoroutine(
                                    target,
                                    null,
                                    false,
                                    null,
                                    targetsManager,
                                    attackerState,
                                    attackersManager,
                                    attackDamage,
                                    Damage.Type.DirectAttack,
                                    null,
                                    null,
                                    0,
                                    true);

                                // Hold on frame to sell kill to player
                                if (attackKillsBoss)
                                {
                                    yield return CoreUtil.WaitForSecondsOrBreak(GetBalanceData().GetAnimationTimingData().bossKillDeathPause);
                                }

                                // Remove dead targets after each strike to sell an abrupt ending. Sweeping attack for... loops will call at end of list
                                if (!isSweepAttack)
                                {
                                    yield return RemoveDeadCharacters(null, false, false);
                                }

                                // Handle pausing before next strike
                                if (!isSweepAttack || !AllScenarioBossesDead || !heroManager.IsTrueFinalBoss)
                                {
                                    // No pause follows a strike that killed its target. Otherwise
                                    // the last or only attack waits HitReactTime and earlier
                                    // attacks of a multi-attack wait MultiAttackDelay, each minus
                                    // this strike's recorded delay. A sweep reaches this block
                                    // without pausing per target.
                                    if (!isSweepAttack && !killedTargets.Contains(target))
                                    {
                                        if (numAttacks <= 1 || attackIdx == numAttacks - 1)
                                        {
                                            yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.HitReactTime - attackDelay.Delay);
                                        }
                                        else
                                        {
                                            yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.MultiAttackDelay - attackDelay.Delay);
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached only by a sweep once all scenario bosses are dead
                                    // and the true final boss is in play; the remaining targets
                                    // are not struck.
                                    break;
                                }
                            }
                        }
                        // Released once after all strikes, whether or not a sweep acquired the
                        // gate.
                        soundManager.ReleaseIgnoreDuplicateCuesHandle(soundGateId);

                        // Handle sweeping attack pause
                        if (isSweepAttack)
                        {
                            // A sweep pauses once for all its targets, using the delay recorded
                            // across the whole loop instead of per strike.
                            if (numAttacks <= 1 || attackIdx == numAttacks - 1)
                            {
                                yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.HitReactTime - allAttackDelay.Delay);
                            }
                            else
                            {
                                yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.MultiAttackDelay - allAttackDelay.Delay);
                            }

                            // The flag is cleared before the queue runs, so triggers raised by
                            // every hit of the sweep run in one pass. The dead are then removed
                            // together.
                            IsRunningTriggerQueue = false;
                            yield return RunTriggerQueue();
                            yield return RemoveDeadCharacters(null, false, false);
                        }

                        if (!saveManager.PreviewMode)
                        {
                            // wait for reacts before moving back
                            yield return new WaitUntil((() => HitReactAnimsAreDone(attackInfo)));

                            // After a boss kill the attacker stays where it is. Otherwise it moves
                            // back after the last attack, or as soon as this attack killed
                            // someone, with an extra HitReactTime pause in that case.
                            if (!attackKillsBoss)
                            {
                                // Only run backgrounds back after last attack, or if target has died
                                if (attackIdx == numAttacks - 1 || killedTargets.Count > 0)
                                {
                                    if (killedTargets.Count > 0)
                                    {
                                        yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.HitReactTime);
                                    }

                                    // A bunch of movement to back off after attack connects
                                    yield return DoUnTeleportAnimation(attackInfo);
                                }
                            }

                            // unitCombatTargetCharacters holds the room's characters gathered
                            // before the last strike. If any of them is now dead, the remaining
                            // units move to their current positions.
                            if (CheckAnyCharactersAreDead(unitCombatTargetCharacters))
                            {
                                // Run characters to curr position after someone died
                                yield return DoForegroundMoveAnimations(attackInfo);
                            }
                        }

                        // Cleared after each attack so the next attack recollects targets and kill
                        // tracking starts empty.
                        killedTargets.Clear();
                        unitCombatAttackerCharacters.Clear();
                        // note: we don't want to clear targets here, this has to occur during the combat attack action
                        // processing, as some status effects, such as "disarm" and relics like "Thief's Dagger", need
                        // the targets of the attacker during the combat attack action to proceed.
                    }

                    projectile = null; // projectiles have their own movement that should take them off screen
                }
            }
        }

        // This runs even when the unit didn't attack, so deaths caused by turn-begin triggers or
        // status stages are still processed.
        yield return RemoveDeadCharacters(null, false, false);

        unitCombatAttackerCharacters.Clear();
        unitCombatTargetCharacters.Clear();

        // The turn is expected to finish with no triggers left queued.
        VerifyTriggerQueueEmpty();
    }

    /// <summary>
    /// True while PreviewCardPlay runs. A call made during that time returns immediately without
    /// touching any preview state.
    /// </summary>
    public bool IsRunningCardPlayPreview { get; private set; }

    // Preview the firing of a card's effects
    public void PreviewCardPlay(bool setEnabled, CardState card, RoomState room, CharacterState selfTarget, SpawnPoint dropLocation,
        CharacterState characterThatActivatedAbility, RoomState roomThatActivatedAbility)
    {
        // Guard against nested preview calls
        if (IsRunningCardPlayPreview)
        {
            return;
        }
        IsRunningCardPlayPreview = true;

        previewCardPlayStats.Clear();
        toPreviewCharacters.Clear();

        // The activating character is recorded before targets are collected and effects are
        // simulated.
        SetLastAbilityActivatorCharacter(characterThatActivatedAbility, true);

        // Copy main queue to preview queue
        CopyBattleTriggerEventsToPreview();

        // Collect all possible preview targets across managers
        TargetHelper.CollectPreviewTargets(card, roomManager, room, ref toPreviewCharacters);

        // store stats for preview comparison
        foreach (var character in toPreviewCharacters)
        {
            // The pyre heart is given the tower HP for preview before its stats are snapshotted,
            // so its before-values match the tower.
            if (character.IsPyreHeart())
            {
                character.PreviewHpOnPyreHeart(saveManager.GetTowerHP());
            }
            // store stats for preview comparison
            previewCardPlayStats.Add(character, new CharacterState.ComparableStats()
            {
                hp = character.GetHP(),
                maxHp = character.GetMaxHP(),
                armor = character.GetStatusEffectStacks("armor"),
                canAttack = character.GetCanAttack(),
                attack = character.GetAttackDamage(),
                numAttacks = character.GetNumAttacks(),
                unmodifiedAttack = character.GetAttackDamageWithoutStatusEffectBuffs(),
                bumpAmount = character.GetPreviewBumpAmount()

            });
        }

        // Effects are shown only with a card, a room, and either a targetless card or a drop
        // location. wantsEnabled keeps this result and chooses the branch. setEnabled may still be
        // turned off by random targeting, in which case the simulation runs with allowEffects
        // false. For example, a dropped card with a random-target effect gives wantsEnabled true
        // and setEnabled false.
        setEnabled = setEnabled && card != null && room != null && (card.GetTargetless() || dropLocation != null);
        var wantsEnabled = setEnabled;
        if (card != null)
        {
            // check for random targeting status effects that modify card's target mode
            foreach (CardEffectState cardEffectState in card.GetEffectStates())
            {
                if (cardEffectState.HasRandomTarget(this))
                {
                    setEnabled = false;
                    break;
                }
            }

            // check if spawned unit has random targeting status effects that cause errors
            CharacterData spawnCharacterData = card.GetSpawnCharacterData();
            // Only non-purified spawner cards are checked. Any OnSpawn effect of the spawned unit
            // with random targeting disables effects; the break leaves only the innermost loop, so
            // the remaining triggers are still scanned.
            if (setEnabled && card.IsSpawnerCard() && spawnCharacterData != null && card.IsPurified == false)
            {
                foreach (CharacterTriggerData triggerData in spawnCharacterData.GetTriggers())
                {
                    if (triggerData.GetTrigger() == CharacterTriggerData.Trigger.OnSpawn)
                    {
                        foreach (CardEffectData effectData in triggerData.GetEffects())
                        {
                            if (effectData.GetTargetMode().GetIsRandomTargeting())
                            {
                                setEnabled = false;
                                break;
                            }
                        }
                    }
                }
            }
        }

        if (wantsEnabled)
        {
            // Begin list protections, list should not be used for anything else at this time
            monsterManager.ClearPreviewList();
            heroManager.ClearPreviewList();
            roomManager.ResetRoomCorruptionPreviews();

            // Enabling copies the primary trigger queue into the temporary one, then sets
            // PreviewMode on the save, player and room managers and on every preview target before
            // effects are simulated.
            SetTemporaryStateEnabled(true, toPreviewCharacters, true);

            // Dead characters are ignored in targeting, and post effects always fire. The
            // callbacks fire unit triggers before and after the card, so their results are part of
            // the compared stats.
            EffectQueueData queueData = new EffectQueueData
            {
                effects = card.GetEffectStates(),
                selectedRoom = room.GetRoomIndex(),
                playedCard = card,
                fromPlayedCard = true,
                dropLocation = dropLocation,
                selfTarget = selfTarget,
                ignoreDeadInTargeting = true, //absolutely use this in card preview
                alwaysFirePostEffects = true,
                characterThatActivatedAbility = characterThatActivatedAbility,
                roomThatActivatedAbility = roomThatActivatedAbility,
                onPreEffectsFired = () => OnBeforeCardPreviewPlayed(card, room.GetRoomIndex(), characterThatActivatedAbility),
                onEffectsFired = (_, _) => OnCardPreviewPlayed(card, room, dropLocation, characterThatActivatedAbility)
            };
            // The stats read in the loop below are taken right after Run returns, while preview
            // mode is still on.
            cardPlayPreviewCoroutine.Push(CardPlayPreviewStack(queueData, card, room, setEnabled));
            cardPlayPreviewCoroutine.Run();

            ResetCombatManagerStateAfterPreview();

            foreach (CharacterState character in toPreviewCharacters)
            {
                // Max HP is shown only when ShouldShowMaxHPOnUnit finds that the card heals this
                // unit.
                var showMaxHP = ShouldShowMaxHPOnUnit(character, card, dropLocation);

                // The before-values come from the snapshot taken before preview mode was enabled,
                // and the after-values are read now. Their difference drives the preview visuals.
                character.UpdateCardPlayPreviewVisuals(setEnabled, showMaxHP, previewCardPlayStats[character],
                    new CharacterState.ComparableStats()
                    {
                        hp = character.GetHP(),
                        maxHp = character.GetMaxHP(),
                        armor = character.GetStatusEffectStacks("armor"),
                        canAttack = character.GetCanAttack(),
                        attack = character.GetAttackDamage(),
                        numAttacks = character.GetNumAttacks(),
                        unmodifiedAttack = character.GetAttackDamageWithoutStatusEffectBuffs(),
                        bumpAmount = character.GetPreviewBumpAmount()
                    }
                );

                character.GetCharacterUI().UpdatePreviewState(character);
            }

            roomManager.ShowRoomUIDisplay();

            // Preview mode is switched off only after every unit's visuals are updated. Passing
            // true skips RefreshCharacterUIVisuals so those preview visuals stay.
            SetTemporaryStateEnabled(false, toPreviewCharacters, true);
        }
        else
        {
            // With nothing to preview, the snapshot is passed as both before and after so no
            // change is shown. Monster preview states and room attachment previews are cleared
            // instead.
            monsterManager.ClearPreviewCharacterStates();
            handUI.UpdateAllCardUIs();

            foreach (CharacterState character in toPreviewCharacters)
            {
                var showMaxHP = ShouldShowMaxHPOnUnit(character, card, dropLocation);

                character.UpdateCardPlayPreviewVisuals(setEnabled, showMaxHP, previewCardPlayStats[character], previewCardPlayStats[character]);
                character.GetCharacterUI().UpdatePreviewState(character);
            }

            roomManager.ClearCurrentlyPreviewedTrainRoomAttachments();

            // card can be null on this branch, hence the conditional call.
            card?.RemoveEquippedCharacterState();
            cardManager.RefreshCardInHand(card, cleanupTweens: true);
            roomManager.ShowRoomUIDisplay();
        }

        toPreviewCharacters.Clear();

        if (room != null)
        {
            // Runs on both branches whenever a room was given, so preview attachments are put back
            // in line with the real ones.
            room.SyncPreviewTrainRoomAttachmentsToRealAttachments();
        }

        IsRunningCardPlayPreview = false;
    }

    /// <summary>
    /// Unlike PreviewCardPlay, it doesn't snapshot stats or switch preview mode; it only recollects
    /// targets into toPreviewCharacters and runs the recast card's effects with allowEffects true.
    /// It yields to its caller, and its callbacks pass no activating character.
    /// </summary>
    public System.Collections.IEnumerator PreviewCardRecast(CardState cardRecast, RoomState roomRecast, SpawnPoint dropLocationRecast, CharacterState selfTargetRecast)
    {
        toPreviewCharacters.Clear();
        TargetHelper.CollectPreviewTargets(cardRecast, roomManager, roomRecast, ref toPreviewCharacters);
        EffectQueueData queueData = new EffectQueueData
        {
            effects = cardRecast.GetEffectStates(),
            selectedRoom = roomRecast.GetRoomIndex(),
            playedCard = cardRecast,
            fromPlayedCard = true,
            selfTarget = selfTargetRecast,
            dropLocation = dropLocationRecast,
            ignoreDeadInTargeting = true,
            onPreEffectsFiredVfx = null, //don't want VFX during preview
            onPreEffectsFired = () => OnBeforeCardPreviewPlayed(cardRecast, roomRecast.GetRoomIndex(), null),
            onEffectsFired = (_, _) => OnCardPreviewPlayed(cardRecast, roomRecast, dropLocationRecast),
            alwaysFirePostEffects = true
        };

        yield return CardPlayPreviewStack(queueData, cardRecast, roomRecast, true);

        toPreviewCharacters.Clear();
    }

    private System.Collections.IEnumerator CardPlayPreviewStack(EffectQueueData queueData, CardState card, RoomState room, bool allowEffects)
    {
        // allowEffects comes from setEnabled in PreviewCardPlay, or true for a recast.
        return ApplyPreviewEffects(queueData, card, room, allowEffects);
    }

    private System.Collections.IEnumerator OnBeforeCardPreviewPlayed(CardState card, int roomIndex, CharacterState characterThatActivatedAbility)
    {
        // Only units in toPreviewCharacters are considered for the before-card-played triggers.
        yield return cardManager.FireUnitTriggersBeforeCardPlayed(card, roomIndex, toPreviewCharacters, characterThatActivatedAbility);
    }

    private System.Collections.IEnumerator OnCardPreviewPlayed(CardState card, RoomState room, SpawnPoint dropLocation = null, CharacterState characterThatActivatedAbility = null)
    {
        // Handle any special preview-only effects
        yield return ApplyCardTriggers(CardTriggerType.OnCast, card, false, -1, true, null, dropLocation: dropLocation);
        // Monster units get their card-played triggers before hero units, both limited to
        // toPreviewCharacters.
        yield return cardManager.FireUnitTriggersForCardPlayed(monsterManager, card, room.GetRoomIndex(), toPreviewCharacters, characterThatActivatedAbility);
        yield return cardManager.FireUnitTriggersForCardPlayed(heroManager, card, room.GetRoomIndex(), toPreviewCharacters, characterThatActivatedAbility);
    }

    /// <summary>
    /// Decides whether the card will heal this unit, so its preview should show max HP. Tested
    /// effects are scanned in order: a train heal stops the scan as a heal when the unit is the
    /// pyre heart; an effect whose team flags exclude the unit's team rejects it at once; a plain
    /// heal counts as a heal, except for the pyre heart, which is rejected.
    /// </summary>
    private bool ShouldShowMaxHPOnUnit(CharacterState unit, CardState card, SpawnPoint dropLocation)
    {
        if (card == null)
        {
            return false;
        }
        var willHeal = false;

        var willRoomHeal = false;
        foreach (var cardEffectState in card.GetEffectStates())
        {
            var effect = cardEffectState.GetCardEffect();

            // Effects not marked for testing are skipped and don't change willRoomHeal.
            if (!cardEffectState.GetShouldTest())
            {
                continue;
            }

            // Overwritten on every tested effect reached, so only the last one decides whether the
            // drop location is ignored.
            willRoomHeal = cardEffectState.GetTargetMode() == TargetMode.Room;
            if (effect is CardEffectHealTrain && unit.IsPyreHeart())
            {
                willHeal = true;
                break;
            }

            //filter wrong team
            if (!cardEffectState.GetTargetTeamType().HasFlag(unit.GetTeamType()))
            {
                return false;
            }

            if (effect is CardEffectHeal)
            {
                willHeal = true;
                if (unit.IsPyreHeart())
                {
                    return false;
                }
                continue;
            }
        }

        if (!willHeal)
        {
            return false;
        }

        //If card targets entire room, ignore drop location
        if (!willRoomHeal)
        {
            // A single-target heal only shows on the unit at the drop location; without a drop
            // location, every healed unit qualifies. For example, a heal dropped on another spawn
            // point returns false for this unit.
            if (dropLocation != null && unit.GetSpawnPoint() != dropLocation)
            {
                return false;
            }
        }

        return true;
    }

    private void SetTemporaryStateEnabled(bool enable, List<CharacterState> characters, bool isCardPreview = false)
    {
        if (enable)
        {
            // The temporary queue is rebuilt as a copy of the primary queue each time preview mode
            // is enabled, so it starts from the current pending triggers.
            _temporaryTriggerQueue.Clear();

            foreach (TriggerQueueData trigger in _primaryTriggerQueue)
            {
                _temporaryTriggerQueue.Enqueue(trigger);
            }

            CopyBattleTriggerEventsToPreview();
        }

        // Disabling only flips these flags back; the temporary queue keeps its contents until the
        // next enable.
        temporaryTriggerQueueEnabled = enable;
        saveManager.PreviewMode = enable;
        playerManager.PreviewMode = enable;
        roomManager.SetPreviewState(enable ? CharacterState.CombatPreviewState.On : CharacterState.CombatPreviewState.Off);
        // Only the listed characters get the flag; other characters keep their current value.
        characters.ForEach(character => character.TemporaryPreviewsEnabled = enable);

        // Outside a card preview, turning preview off also refreshes character visuals.
        if (!enable && !isCardPreview)
        {
            RefreshCharacterUIVisuals();
        }
    }
    #endregion

    #region Unit Combat

    private System.Collections.IEnumerator RunActionPhase(
        CharacterTriggerData.Trigger trigger, CharacterState attackerState, bool canAttackOrHeal = true, bool canFireTriggers = true)
    {
        // Dead characters are removed right after the trigger finishes.
        yield return QueueAndRunTrigger(attackerState, trigger, null, canAttackOrHeal, canFireTriggers);
        yield return RemoveDeadCharacters();
    }

    /// <summary>
    /// Applies one hit to a target. A target that is already dead or destroyed takes nothing. The
    /// target is recorded as lastAttackedCharacter and the TakeDamage anim event goes to the
    /// character that owns the mesh before the damage itself is applied.
    /// </summary>
    private System.Collections.IEnumerator ApplyDamageCoroutine(
        CharacterState target,
        CardState damageSourceCard,
        bool finalEffectInSequence,
        RelicState sourceRelicState,
        ICharacterManager targetsManager,
        CharacterState attacker,
        ICharacterManager attackersManager,
        int damage,
        Damage.Type damageType = Damage.Type.Default,
        VfxAtLoc affectedVfx = null,
        VfxAtLoc appliedVfx = null,
        int appliedVfxId = 0,
        bool showDamageVFX = true)
    {
        // if target is already dead, early exit
        if (target.IsDead || target.IsDestroyed)
        {
            yield break;
        }

        // Wrap up params for apply damage
        CharacterState.ApplyDamageParams applyDamageParams = new CharacterState.ApplyDamageParams()
        {
            attacker = attacker,
            damageSourceCard = damageSourceCard,
            damageSourceCardFinishingResolution = finalEffectInSequence,
            damageSourceRelic = sourceRelicState,
            damageType = damageType,
            affectedVfx = affectedVfx,
            appliedVfx = showDamageVFX ? GetAppledVfxUsingDefault(attacker, target, affectedVfx, appliedVfx, combatReactVFXPrefab) : null,
            appliedVfxId = appliedVfxId
        };

        lastAttackedCharacter = target;
        target.GetCharacterStateThatHasMesh().GetCharacterUI().OnAnimEvent(CharacterUI.AnimNote.TakeDamage);

        yield return target.ApplyDamage(damage, applyDamageParams, playerManager, cardStatistics);

    }

    /// <summary>
    /// Picks the hit VFX by priority: an applied VFX that spawns at the character; otherwise none
    /// if an affected VFX is given; otherwise the attacker's impact VFX if it has one; otherwise
    /// the default. For example, an applied VFX not at the character, no affected VFX, and an
    /// attacker with no impact VFX yields the default.
    /// </summary>
    private static VfxAtLoc GetAppledVfxUsingDefault(CharacterState attacker, CharacterState target, VfxAtLoc affectedVfx, VfxAtLoc appliedVfx, VfxAtLoc appliedVfxDefault)
    {
        if (appliedVfx != null && appliedVfx.GetSpawnLocation().HasAttributes(VfxAtLoc.LocAttr.Character))
        {
            return appliedVfx;
        }
        else if (affectedVfx != null)
        {
            return null;
        }

        if (attacker != null && !attacker.GetSourceCharacterData().GetImpactVfx().IsEmpty())
        {
            return attacker.GetSourceCharacterData().GetImpactVfx();
        }
        return appliedVfxDefault;
    }

    private bool CheckAnyCharactersAreDead(List<CharacterState> characters)
    {
        foreach (var character in characters)
        {
            // Returns at the first dead character; an empty list gives false.
            if (character.IsDead)
            {
                return true;
            }
        }

        return false;
    }

    private System.Collections.IEnumerator CheckTriggerRelentless(RoomState room, System.Action<bool> hasRelentless)
    {
        // Rooms with no relentless character exit at once and the callback isn't invoked.
        room.GetCharactersWithStatus(Team.Type.Monsters | Team.Type.Heroes, "relentless", out var relentlessStackChars);
        if (relentlessStackChars.Count == 0)
        {
            yield break;
        }

        // If we have at least one enemy and one hero, check for relentless triggers
        if (room.HasCharacters(Team.Type.Monsters))
        {
            // The callback is invoked only when the room has monsters plus heroes or an outer
            // train boss. It receives true if any relentless character's OnRelentless stage
            // triggered. In every other case it isn't called, so the caller's default stands.
            if (room.HasCharacters(Team.Type.Heroes) || room.HasOuterTrainBoss())
            {
                var anyEffectTriggered = false;
                foreach (var character in relentlessStackChars)
                {
                    StatusEffectState.InputTriggerParams input = new StatusEffectState.InputTriggerParams();
                    StatusEffectState.OutputTriggerParams output = new StatusEffectState.OutputTriggerParams();
                    yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnRelentless, character, input, output);
                    anyEffectTriggered |= output.statusTriggered;
                }
                hasRelentless(anyEffectTriggered);
            }
        }
    }

    /// <summary>
    /// Combat continues only for a relentless room that still has a targetable monster and a
    /// targetable hero, meaning alive, not destroyed, untouchable or lifelinked. The kill cam ends
    /// combat before any check. spawnNextBoss requires a relentless pyre room, a pending next boss
    /// and room 0 disabled.
    /// </summary>
    private bool CheckIfUnitCombatShouldContinue(RoomState room, bool relentlessRoom, out bool shouldSpawnNextBoss)
    {
        shouldSpawnNextBoss = false;
        var spawnNextBoss = relentlessRoom && room.GetIsPyreRoom() && heroManager.HasNextBoss() && roomManager.GetRoom(0).IsRoomEnabled() == false;

        if (isKillCamActivated)
        {
            return false;
        }

        // If we have at least one enemy and one hero check for any that AREN'T ethereal or can't be targeted
        if (room.HasCharacters(Team.Type.Monsters))
        {
            if (room.HasCharacters(Team.Type.Heroes) || room.HasOuterTrainBoss())
            {
                bool monstersToTarget = false;
                bool heroesToTarget = false;
                // A new list is built on each call, so this check doesn't disturb the shared
                // combat lists.
                List<CharacterState> allCharacters = new List<CharacterState>();
                room.AddCharactersToList(allCharacters, Team.Type.Heroes | Team.Type.Monsters);

                foreach (CharacterState character in allCharacters)
                {
                    if (character.GetTeamType() == Team.Type.Monsters)
                    {
                        // monster to target?
                        monstersToTarget |= character.IsAlive && !character.IsDestroyed && !character.HasStatusEffect("untouchable") &&
                        !character.HasStatusEffect("lifelink") ;
                    }
                    else if (character.GetTeamType() == Team.Type.Heroes)
                    {
                        //hero to target?
                        heroesToTarget |= character.IsAlive && !character.IsDestroyed && !character.HasStatusEffect("untouchable") &&
                        !character.HasStatusEffect("lifelink");
                    }
                }

                // edge case to spawn boss even if last counts of room are insufficient to continue
                if (!heroesToTarget && spawnNextBoss)
                {
                    heroesToTarget = true;
                    shouldSpawnNextBoss = true;
                }

                // continue combat with additional relentless properties
                return relentlessRoom && monstersToTarget && heroesToTarget;
            }
        }

        // edge case to spawn boss at end of fight
        if (spawnNextBoss)
        {
            shouldSpawnNextBoss = true;
            return true;
        }

        return false;
    }

    public void AttackTower(CharacterState character, int newHP)
    {
        // newHP is the tower's new value. The drop from current HP picks the shake and is applied
        // as a negative adjustment; for example, 30 HP with newHP 24 gives a delta of 6 and
        // AdjustTowerHP(-6). A newHP above current gives a negative delta, which picks the small
        // shake and raises HP.
        var deltaHP = saveManager.GetTowerHP() - newHP;

        gameCamera.DoDamageShake(saveManager.GetCameraShakeEnabled(), GetTowerAttackShake(deltaHP));
        playerManager.AdjustTowerHP(-deltaHP, true);
    }

    /// <summary>
    /// Returns the appropriate screenShake severity based on predetermined bucket values for small, medium, and large magnitudes.
    /// </summary>
    /// <param name="damage">classically the amount of damage applied during the attack</param>
    /// <returns>ScreenShake used for the camera reaction when the tower gets attacked</returns>
    private CharacterState.DamageShake GetTowerAttackShake(int damage)
    {
        CharacterState.DamageShake shake = CharacterState.DamageShake.Small;

        // Large is tested first, so damage at or above both minimums gets Large; anything below
        // the medium minimum, including zero or negative damage, stays Small.
        if (damage >= GetBalanceData().GetAnimationTimingData().damageShakeLargeBucketMin)
        {
            shake = CharacterState.DamageShake.Large;
        }
        else if (damage >= GetBalanceData().GetAnimationTimingData().damageShakeMediumBucketMin)
        {
            shake = CharacterState.DamageShake.Medium;
        }

        return shake;
    }

    private void CopyDeadCharactersToListForRemoval(ICharacterManager characterManager, ref List<CharacterState> list)
    {
        // A null list is ignored. Characters are appended without clearing the list.
        if (list == null) { return; }

        for (int i = 0; i < characterManager.GetNumCharacters(); ++i)
        {
            CharacterState character = characterManager.GetCharacter(i);
            // Only initialized characters that are dead, have finished dying and aren't already
            // being removed are collected.
            if (character.Initialized && character.IsDead && character.HasFinishedDying && !character.IsBeingRemoved())
            {
                list.Add(character);
            }
        }
    }

    /******** Card Player Health Handling *********/

    /******** Spawning And Upgrading Units *********/

    public static CardState GetResponsibleCard(CharacterState attacker, CardState damageSourceCard)
    {
        // A unit ability card is credited directly. Otherwise a sacrificed attacker credits its
        // sacrifice card and any other attacker its spawner card, replacing damageSourceCard; with
        // no attacker, the given card, possibly null, is returned.
        if (damageSourceCard != null && damageSourceCard.IsUnitAbility())
        {
            return damageSourceCard;
        }

        CardState responsibleCard = damageSourceCard;
        if (attacker != null)
        {
            if (attacker.IsSacrifice && attacker.SacrificeCard != null)
            {
                responsibleCard = attacker.SacrificeCard;
            }
            else
            {
                responsibleCard = attacker.GetSpawnerCard();
            }
        }

        return responsibleCard;
    }

    public bool TryGetPyreAttack(out int pyreAttack)
    {
        pyreAttack = 0;
        // A missing room manager or pyre room yields false with pyreAttack left at 0.
        return roomManager?.GetPyreRoom()?.TryGetPyreAttack(out pyreAttack) ?? false;
    }

    public int GetModifiedPyreDamage(bool notifyRelicsTriggered = false)
    {
        int damage = saveManager.GetBasePyreAttack(notifyRelicsTriggered);

        CharacterState pyreHeart = roomManager?.GetPyreRoom()?.GetPyreHeart();
        if (pyreHeart != null)
        {
            // The pyre heart's upgrade damage is added only when the pyre room and its heart
            // exist; otherwise the base attack is returned.
            damage += pyreHeart.GetAttackDamageAddedFromUpgrades();
        }

        return damage;
    }

    #endregion

    #region AbilityActivatedEffects
    public void HandleTowerHPChanged(SaveManager.PyreHPChangedSignalData data)
    {
        // The value is reduced, play the damage sound
        if (data.newHP < data.prevHP)
        {
            // The music board update and the damage sound happen only when HP went down.
            AdaptiveMusicBoardUpdated.Dispatch();
            this.soundManager.PlaySfx("Combat_TrainTakeDamage");
        }

        // If tower is destroyed, end combat asap
        if (data.newHP <= 0)
        {
            // Any notification at or below 0 starts StopCombat, even if HP was already at 0
            // before.
            StartCoroutine(StopCombat());
        }

    }
    #endregion
}
