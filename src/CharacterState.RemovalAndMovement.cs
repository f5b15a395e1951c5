/*
 * Runs a character's removal from combat, its movement animations and its combat preview. Removal
 * is a coroutine chain: InnerCharacterDeath fires the death effects, the dissolve plays, the unit
 * leaves its spawn point, and HideUnit adds it to the caller's remove list and marks it
 * InRemoveList. Movement is a small state machine on the shared movementStateCur: each DoMovement
 * method records a MovementState and starts a UI animation whose callback marks the state done and
 * moves to a resting state, returning a MovementDoneToken. World moves run one coroutine at a time
 * with at most one queued follow-up. Previews compare primary state with a deep-copied preview
 * state to drive the health bar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using LansaLix;
using LansaLix.Audio;

public sealed partial class CharacterState : MonoBehaviour, IHasWeakRef<CharacterState>
{
    /// <summary>
    /// Removes one character as a coroutine. Death effects finish before the state becomes
    /// BeginDestroy, and the pause and room recentering run only when isLastDeathInSet is true, so
    /// a batch of deaths shares one pause and one recenter. removeList is filled by HideUnit,
    /// either from the dissolve's completion callback or directly at the end when visuals are
    /// skipped.
    /// </summary>
    private IEnumerator RemoveCharacterInnerCallback(List<CharacterState> removeList,
        RoomUI roomUI,
        bool death,
        bool isLastDeathInSet,
        bool ignoreTriggers = false,
        bool doNotFullyRemove = false,
        bool fireRemovedSignal = false)
    {
        // HideUnit is what sets InRemoveList, so starting removal twice for the same character
        // fails this assertion.
        this.AssertNotDestroyed(DestroyedState.InRemoveList);

        yield return InnerCharacterDeath(death, ignoreTriggers: ignoreTriggers);

        SetDestroyedState(DestroyedState.BeginDestroy);

        if (fireRemovedSignal)
        {
            // If PrimaryStateInformation is null this yields null, which in a Unity coroutine
            // waits one frame instead of waiting for the signal.
            yield return PrimaryStateInformation?.characterRemovedSignal.Invoke();
        }
        CharacterUI ui = GetCharacterUI();
        CharacterData hd = characterData;
        // Visuals are always skipped for the pyre heart, and for the true final boss unless the
        // balance data allows its dissolve. Example: a true final boss with
        // allowDissolveDuringTfbDeath false gives true; the same flag set to true gives false and
        // the dissolve plays.
        bool ignoreVisuals = isPyreHeart ||
            (IsTrueFinalBoss() && !GetBalanceData().GetAnimationTimingData().allowDissolveDuringTfbDeath);
        if (ignoreVisuals == false)
        {
            // HideUnit is passed as the dissolve's completion callback, so the character joins
            // removeList only after the dissolve, which lasts characterDeathDissolveDuration, has
            // finished.
            ui.DoDeathDissolve(0.0f,
                GetBalanceData().GetAnimationTimingData().characterDeathDissolveDuration,
                10,
                () => HideUnit(removeList));
        }


        if (isLastDeathInSet)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(this.ActiveTiming.UnitCombatDeathPause);
        }
        // With doNotFullyRemove the character keeps its spawn point. The room is read before the
        // spawn point is cleared so the recenter below targets the room the unit was in.
        if (this.GetSpawnPoint() != null && !doNotFullyRemove)
        {
            RoomState currentRoom = this.GetCurrentRoom();
            this.RemoveFromSpawnPoint();
            if (isLastDeathInSet)
            {
                yield return roomUI.CenterCharacters(currentRoom, true);
            }
        }


        // Without a dissolve no callback calls HideUnit, so it is called here. The true final boss
        // is excluded, so when its visuals are skipped this method never adds it to removeList.
        if (ignoreVisuals && IsTrueFinalBoss() == false)
        {
            HideUnit(removeList);
        }


    }

    /// <summary>
    /// Spawns the character manager's effect at the UI's current world position, then shows the
    /// character's own death effect on its UI.
    /// </summary>
    public void PlayDeathVfx()
    {
        CharacterUI characterUi = this.GetCharacterUI();
        float facing = this.GetFacing();
        float num = 0.0f;
        if (this.characterData.IsDeathSlidesBackwards())
            num = this.GetBalanceData().GetCharacterAnimationData().deathSlideDist;
        Vector3 pos = characterUi.transform.position;
        this.GetCharacterManager().SpawnVfxAtPosition(this, pos);
        characterUi.ShowEffectVFX(this, this.characterData.GetDeathVfx());
    }

    /// <summary>
    /// Pyre variant: shows only the death effect on the UI, with no effect spawned at a position.
    /// </summary>
    public void PlayPyreDeath()
    {
        CharacterUI characterUi = this.GetCharacterUI();
        characterUi.ShowEffectVFX(this, this.characterData.GetDeathVfx());
    }

    /// <summary>
    /// Detaches the character from its spawn point; like the other removal steps it refuses
    /// characters already in the remove list.
    /// </summary>
    public void RemoveFromSpawnPoint()
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        this.GetSpawnPoint();
        this.SetSpawnPoint(null, false, false);
    }

    /// <summary>
    /// Last step of removal: stops the component and its transform tweens, appends the character to
    /// removeList and marks it InRemoveList, after which the asserting methods here fail. The
    /// sprite stays shown when the unit has an OnDeath trigger that has not fired and has not
    /// despawned, or is the pyre heart; in every other case it is hidden.
    /// </summary>
    public void HideUnit(List<CharacterState> removeList)
    {
        bool visible = true;
        if (HasEffectTrigger(CharacterTriggerData.Trigger.OnDeath) && !PrimaryStateInformation.firedDeathTrigger && !PrimaryStateInformation.despawned)
            visible = false;

        if (this.isPyreHeart)
            visible = false;
        if (visible)
            this.SetVisible(false);
        // Disabling the MonoBehaviour stops Unity from calling its per-frame methods.
        this.enabled = false;
        this.KillTweens();
        // No duplicate check is made here; the assertion in the removal coroutine keeps each
        // character to one removal.
        removeList.Add(this);
        this.SetDestroyedState(DestroyedState.InRemoveList);
    }

    /// <summary>
    /// Does nothing unless death is true and triggers are not ignored. The steps run in order, each
    /// awaited: room modifier callbacks, relic effects, the OnDeath character trigger, OnDeath
    /// status effects, the card manager notice, harvest triggers on the room, and finally selecting
    /// the unit's room if it is not already selected.
    /// </summary>
    public IEnumerator InnerCharacterDeath(
      bool death,
      List<CharacterState> previewIgnoreCharacters = null,
      bool ignoreTriggers = false)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        if (death && !ignoreTriggers)
        {

            // In preview, previewIgnoreCharacters records who has already died in this preview
            // pass. Example: if a preview simulates the same unit dying twice, the first call adds
            // it and fires everything, the second finds it in the list and ends at once.
            if (PreviewMode && previewIgnoreCharacters != null)
            {
                if (!previewIgnoreCharacters.Contains(this))
                {
                    previewIgnoreCharacters.Add(this);
                }
                else
                {
                    yield break;
                }
            }
            ICoreGameManagers coreManagers = this.allGameManagers.GetCoreManagers();
            // Each modifier returned for this character is told its owner was killed, one after
            // another, before any relic or trigger runs.
            foreach (IRoomStateModifier roomStateModifier in this.GetRoomStateModifiers<IRoomStateModifier>())
            {
                yield return roomStateModifier.OnRoomModifierOwnerKilled(this, coreManagers);
            }
            yield return relicManager.ApplyCharacterKilledRelicEffects(this, coreManagers);

            yield return combatManager.QueueAndRunTrigger(
              this,
              CharacterTriggerData.Trigger.OnDeath,
              null,
              true,
              true,
              null,
              1,
              null);

            // The dying character is both the attacked unit and the associated character for its
            // own OnDeath status effects.
            StatusEffectState.InputTriggerParams inputParams = new StatusEffectState.InputTriggerParams()
            {
                attacked = this,
                associatedCharacter = this,
            };
            StatusEffectState.OutputTriggerParams outputParams = new StatusEffectState.OutputTriggerParams();
            yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnDeath, this, inputParams, outputParams, true);


            // After RemoveFromSpawnPoint the current spawn point is null, so the last known one
            // keeps the card and harvest steps working for already detached units.
            SpawnPoint spawnPoint = this.GetSpawnPoint() ?? this.PrimaryStateInformation.lastKnownSpawnPoint;
            // The card manager is told only outside preview, while harvest triggers below also run
            // in preview whenever the spawn point has a room owner.
            if (!PreviewMode && spawnPoint != null)
            {
                CardManager cardManager = allGameManagers.GetCardManager();
                if (cardManager != null) 
                {
                    cardManager.OnCharacterKilled(this, spawnPoint, coreManagers);
                }
            }
            if (spawnPoint != null && spawnPoint.GetRoomOwner() != null)
            {
                yield return ApplyHarvestTriggers(spawnPoint, runTriggerQueue: true);
            }
            // IsRoomInFocus returns true for a negative room index, so a unit in no room never
            // changes the selected room.
            if (!this.IsRoomInFocus())
                yield return FocusRoom();
            
        }
    }

    /// <summary>
    /// Fires the harvest trigger, OnAnyUnitDeathOnFloor, on the units in the dead unit's room.
    /// </summary>
    private IEnumerator ApplyHarvestTriggers(SpawnPoint spawnPoint,
        bool runTriggerQueue = true)
    {
        // Fires OnAnyUnitDeathOnFloor for the room the spawn point belongs to, naming this
        // character as the dying one; the caller checks that the room owner is not null.
        yield return combatManager.ApplyCharacterEffectsForRoom(
          CharacterTriggerData.Trigger.OnAnyUnitDeathOnFloor,
          spawnPoint.GetRoomOwner().GetRoomIndex(),
          runTriggerQueue,
          dyingCharacter: this);
    }

    /// <summary>
    /// True only for a valid room index equal to the room manager's selected room; a negative index
    /// gives false, unlike IsRoomInFocus which treats it as in focus.
    /// </summary>
    public bool IsInCurrentSelectedRoom()
    {
        int currentRoomIndex = this.GetCurrentRoomIndex();
        return currentRoomIndex >= 0 && this.roomManager.CurrentSelectedRoom == currentRoomIndex;
    }

    /// <summary>
    /// Reads the selection from the room UI, and counts a unit outside any room (index below zero)
    /// as in focus.
    /// </summary>
    private bool IsRoomInFocus()
    {
        int currentRoomIndex = this.GetCurrentRoomIndex();
        return currentRoomIndex < 0 || this.roomManager.GetRoomUI().GetSelectedRoom() == currentRoomIndex;
    }

    /// <summary>
    /// Selects the unit's room on the room UI; does nothing for a negative index.
    /// </summary>
    private IEnumerator FocusRoom()
    {
        int currentRoomIndex = this.GetCurrentRoomIndex();
        if (currentRoomIndex >= 0)
            yield return this.roomManager.GetRoomUI().SetSelectedRoom(currentRoomIndex, false);
    }

    private void KillTweens()
    {
        // DOTween's DOKill with false stops every tween on the transform without jumping them to
        // their end values.
        transform.DOKill(false);
    }

    /// <summary>
    /// Stores a new HP and handles the side effects; an unchanged value does nothing at all,
    /// including no signal.
    /// </summary>
    private void UpdateHp(int newAmount)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        if (PrimaryStateInformation.Hp != newAmount)
        {

            if (this.IsTrueFinalBoss() && this.IsOuterTrainBoss())
                this.combatManager.TrueFinalBossBattlePreviewHpChange += PrimaryStateInformation.Hp - newAmount;
            PrimaryStateInformation.Hp = newAmount;
            if (!this.PreviewMode)
            {
                HeroManager heroManager = this.allGameManagers.GetHeroManager();
                // Boss defeat bookkeeping runs outside preview only when the unit is dead and
                // cannot revive, a hero manager exists and it has no next boss, and then only for
                // an outer train boss or miniboss with no paired companion boss found.
                if (this.IsDeadAndUnrevivable && heroManager != null && heroManager.HasNextBoss() == false)
                {
                    if (this.IsOuterTrainBoss() || this.IsMiniboss())
                    {
                        CharacterState pairedFinalBoss = heroManager.FindPairedCompanionBoss(this);
                        if (pairedFinalBoss == null)
                        {
                            this.combatManager.AllScenarioBossesDead = true;
                            if (this.IsTrueFinalBoss())
                                this.combatManager.MoveAllTFBBossesIntoFinalAnimation(this);
                            if (this.saveManager.IsRegionRun)
                            {
                                // In a region run every subtype key of this character is recorded
                                // as a defeated region boss.
                                foreach (SubtypeData tfbData in this.subtypes)
                                    this.saveManager.SetRegionBossDefeated(tfbData.Key);
                            }
                        }
                    }
                }
                // Dispatched after Hp is stored and only outside preview, carrying the new HP
                // value.
                PrimaryStateInformation.hpChangedSignal.Dispatch(this, PrimaryStateInformation.Hp);
            }
        }
    }

    /// <summary>
    /// Re-entering Idle changes nothing and just returns a token. Otherwise Idle resets the sorting
    /// layer, starts the idle animation and marks the state done at once, so a callback given for
    /// an idle token runs immediately.
    /// </summary>
    public MovementDoneToken DoMovementIdle()
    {
        this.CheckTransitionValidity(MovementState.None | MovementState.Idle | MovementState.BackgroundOut | MovementState.TeleportingOut | MovementState.Attacking | MovementState.HitReact, MovementState.Idle);
        if (this.movementStateCur.State == MovementState.Idle)
            return this.CreateMovementDoneToken();
        this.SetMovementState(MovementState.Idle);
        this.charUI.SetSortingLayer(LansaLix.SortingLayers.Default);
        this.charUI.DoIdleAnimation();
        this.movementStateCur.SetDone(false);
        return this.CreateMovementDoneToken();
    }

    /// <summary>
    /// Resting state reached at the end of BackgroundIn; like Idle it is marked done at once.
    /// </summary>
    private MovementDoneToken DoMovementBackground()
    {
        this.CheckTransitionValidity(MovementState.BackgroundIn | MovementState.HitReact, MovementState.Background);
        if (this.movementStateCur.State == MovementState.Background)
            return this.CreateMovementDoneToken();
        this.SetMovementState(MovementState.Background);
        this.movementStateCur.SetDone(false);
        return this.CreateMovementDoneToken();
    }

    /// <summary>
    /// Fades the character into the background. A repeat call while already in BackgroundIn only
    /// registers its callback and does not restart the fade; the fade's completion marks the state
    /// done and moves on to Background.
    /// </summary>
    public MovementDoneToken DoMovementBackgroundIn(
      float timeFade,
      float fadeAlpha,
      float fadeDetailsAlpha,
      float fadeGrayscale,
      float distFadeZ,
      MovementDoneCallback callback = null)
    {
        this.CheckTransitionValidity(MovementState.Idle | MovementState.Background | MovementState.BackgroundIn, MovementState.BackgroundIn);
        if (this.movementStateCur.State == MovementState.BackgroundIn)
            return this.CreateMovementDoneToken(callback);
        this.SetMovementState(MovementState.BackgroundIn);
        this.charUI.MoveToBackground(timeFade, fadeAlpha, fadeDetailsAlpha, fadeGrayscale, distFadeZ, () =>
        {
            this.AssertNotDestroyed(DestroyedState.InRemoveList);
            this.movementStateCur.SetDone(false);
            this.DoMovementBackground();
        });
        return this.CreateMovementDoneToken(callback);
    }

    /// <summary>
    /// Moves the character back to the foreground; when that finishes the state is marked done and
    /// the unit returns to Idle, which also restores the default sorting layer.
    /// </summary>
    public MovementDoneToken DoMovementBackgroundOut(
      float timeFade,
      int sortingOrder = 0,
      MovementDoneCallback callback = null)
    {
        this.CheckTransitionValidity(MovementState.Idle | MovementState.Background | MovementState.BackgroundOut, MovementState.BackgroundOut);
        if (this.movementStateCur.State == MovementState.BackgroundOut)
            return this.CreateMovementDoneToken(callback);
        this.charUI.MoveToForeground(timeFade, sortingOrder, () =>
        {
            this.AssertNotDestroyed(DestroyedState.InRemoveList);
            this.movementStateCur.SetDone(false);
            this.DoMovementIdle();
        });
        return this.CreateMovementDoneToken(callback);
    }

    /// <summary>
    /// Resting state after a teleport in; reached from TeleportingIn's completion and from attacks
    /// or hit reacts that started from Teleported.
    /// </summary>
    private MovementDoneToken DoMovementTeleported()
    {
        this.CheckTransitionValidity(MovementState.TeleportingIn | MovementState.Attacking | MovementState.HitReact, MovementState.Teleported);
        if (this.movementStateCur.State == MovementState.Teleported)
            return this.CreateMovementDoneToken();
        this.SetMovementState(MovementState.Teleported);
        this.movementStateCur.SetDone(false);
        return this.CreateMovementDoneToken();
    }

    /// <summary>
    /// Slides the character along x only, keeping its y and z. An attacker also gets the effect
    /// lines and the foreground sorting layer, and the lines stop when the move ends.
    /// restartCoroutine is true, so any running or queued world move is dropped.
    /// </summary>
    public MovementDoneToken DoMovementTeleportingIn(
      float teleportTime,
      float destWorldX,
      bool attacker,
      MovementDoneCallback callback = null)
    {
        this.CheckTransitionValidity(MovementState.Idle | MovementState.Teleported | MovementState.TeleportingIn, MovementState.TeleportingIn);
        if (this.movementStateCur.State == MovementState.TeleportingIn)
            return this.CreateMovementDoneToken(callback);
        this.SetMovementState(MovementState.TeleportingIn);
        if (attacker)
        {
            this.charUI.OnAnimEvent(CharacterUI.AnimNote.VfxLinesStart);
            this.charUI.SetSortingLayer(LansaLix.SortingLayers.CharacterForeground);
        }
        WorldMovementData worldMovementData = default(WorldMovementData);
        worldMovementData.Reset(true);
        worldMovementData.position = new Vector3(destWorldX, this.transform.position.y, this.transform.position.z);
        worldMovementData.animationTime = teleportTime;
        // A teleportTime of 0 turns animation off, so the character jumps straight to destWorldX
        // in one step.
        worldMovementData.animate = teleportTime > 0f;
        this.SetWorldPosition(worldMovementData, () =>
        {
            this.AssertNotDestroyed(DestroyedState.InRemoveList);
            this.charUI.OnAnimEvent(CharacterUI.AnimNote.VfxLinesStop);
            this.movementStateCur.SetDone(false);
            this.DoMovementTeleported();
        }, true);
        return this.CreateMovementDoneToken(callback);
    }

    /// <summary>
    /// Same x-only move as TeleportingIn but without the attacker effects, ending in Idle instead
    /// of Teleported.
    /// </summary>
    public MovementDoneToken DoMovementTeleportingOut(
      float teleportBackTime,
      float destWorldX,
      MovementDoneCallback callback = null)
    {
        this.CheckTransitionValidity(MovementState.Idle | MovementState.Teleported | MovementState.TeleportingOut, MovementState.TeleportingOut);
        if (this.movementStateCur.State == MovementState.TeleportingOut)
            return this.CreateMovementDoneToken(callback);
        this.SetMovementState(MovementState.TeleportingOut);
        WorldMovementData worldMovementData = default(WorldMovementData);
        worldMovementData.Reset(true);
        worldMovementData.position = new Vector3(destWorldX, this.transform.position.y, this.transform.position.z);
        worldMovementData.animationTime = teleportBackTime;
        worldMovementData.animate = teleportBackTime > 0f;
        this.SetWorldPosition(worldMovementData, () =>
        {
            this.AssertNotDestroyed(DestroyedState.InRemoveList);
            this.movementStateCur.SetDone(false);
            this.DoMovementIdle();
        }, true);
        return this.CreateMovementDoneToken(callback);
    }

    /// <summary>
    /// When a linked character exists the whole call is forwarded to it and this character's state
    /// is left alone. There is no already-attacking guard, so each call restarts the attack. On
    /// completion the unit returns to the state it was in before attacking, and only Idle and
    /// Teleported are handled.
    /// </summary>
    public MovementDoneToken DoMovementAttacking(
      float beforeStrikeTime,
      float afterStrikeTime,
      CharacterState.MovementActionType movementActionType,
      MovementDoneCallback callback = null,
      CharacterUI.Anim anim = CharacterUI.Anim.Attack)
    {
        if (this._primaryStateInformation.linkedCharacterState != null)
            return this._primaryStateInformation.linkedCharacterState.DoMovementAttacking(beforeStrikeTime, afterStrikeTime, movementActionType, callback, anim);
        this.CheckTransitionValidity(MovementState.Idle | MovementState.Teleported, MovementState.Attacking);
        this.SetMovementState(MovementState.Attacking);
        this.charUI.DoAttackAnimation(this.GetFacing(), beforeStrikeTime, afterStrikeTime, movementActionType, () =>
        {
            this.AssertNotDestroyed(DestroyedState.InRemoveList);
            this.movementStateCur.SetDone(false);
            switch (this.movementStateCur.StatePrev)
            {
                case MovementState.Idle:
                    this.DoMovementIdle();
                    break;
                case MovementState.Teleported:
                    this.DoMovementTeleported();
                    break;
            }
        }, anim);
        return this.CreateMovementDoneToken(callback);
    }

    /// <summary>
    /// Forwarded to the linked character if there is one. A hit during Attacking or Dying starts no
    /// animation and returns a token for the current state.
    /// </summary>
    public MovementDoneToken DoMovementHitReact(
      float timeHitReact,
      float pctTimeMoveBack,
      float distHitReactBack,
      MovementDoneCallback callback = null)
    {
        if (this._primaryStateInformation.linkedCharacterState != null)
            return this._primaryStateInformation.linkedCharacterState.DoMovementHitReact(timeHitReact, pctTimeMoveBack, distHitReactBack, callback);
        this.CheckTransitionValidity(MovementState.Idle | MovementState.Background | MovementState.Teleported | MovementState.Attacking | MovementState.HitReact, MovementState.HitReact, MovementState.Attacking);
        if (this.movementStateCur.State == MovementState.Attacking || this.movementStateCur.State == MovementState.Dying)
            return this.CreateMovementDoneToken();
        this.SetMovementState(MovementState.HitReact);
        // SetMovementState increments the set count even when HitReact is entered again, so each
        // hit has its own id. Example: a hit at count 3, then a second hit sets count 4; the first
        // animation's callback sees 3 not equal to 4 and returns, and only the latest hit finishes
        // the reaction.
        int hitReactInstId = this.movementStateCur.GetSetStateCount();
        this.charUI.DoDamageAnimation(this, this.GetFacing(), timeHitReact, pctTimeMoveBack, distHitReactBack, () =>
        {
            this.AssertNotDestroyed(DestroyedState.InRemoveList);
            if (this.movementStateCur.State == MovementState.HitReact && hitReactInstId != this.movementStateCur.GetSetStateCount())
                return;
            this.movementStateCur.SetDone(false);
            // The resting state to return to is the one movementStateCur recorded for this hit
            // reaction: Idle, Teleported or Background.
            switch (this.movementStateCur.StateHitReactReturn)
            {
                case MovementState.Idle:
                    this.DoMovementIdle();
                    break;
                case MovementState.Teleported:
                    this.DoMovementTeleported();
                    break;
                case MovementState.Background:
                    this.DoMovementBackground();
                    break;
            }
        });
        return this.CreateMovementDoneToken(callback);
    }

    /// <summary>
    /// Forwarded to the linked character if there is one. The death animation starts only once;
    /// later calls just register their callback on the existing Dying state.
    /// </summary>
    public MovementDoneToken DoMovementDying(MovementDoneCallback callback = null)
    {

        if (this._primaryStateInformation.linkedCharacterState != null)
            return this._primaryStateInformation.linkedCharacterState.DoMovementDying(callback);

        this.CheckTransitionValidity(MovementState.Idle | MovementState.Background | MovementState.Teleported | MovementState.Attacking | MovementState.HitReact | MovementState.Dying, MovementState.Dying, MovementState.Attacking | MovementState.HitReact);
        if (this.movementStateCur.State != MovementState.Dying)
        {
            this.SetMovementState(MovementState.Dying);
            float deathSlideTiming = this.GetDeathSlideTiming(this.ActiveTiming);
            // The slide distance stays 0 unless the character data says the unit slides backwards
            // on death.
            float deathSlideDist = 0.0f;
            if (this.characterData.IsDeathSlidesBackwards())
                deathSlideDist = this.GetBalanceData().GetCharacterAnimationData().deathSlideDist;
            float characterDeathDissolve = this.GetBalanceData().GetAnimationTimingData().characterDeathDissolveDuration;
            this.charUI.DoDeathAnimation(this.GetFacing(), deathSlideTiming, deathSlideDist, characterDeathDissolve, this.GetBalanceData(), () =>
            {
                this.AssertNotDestroyed(DestroyedState.InRemoveList);
                this.movementStateCur.SetDone(false);
            });
        }
        return this.CreateMovementDoneToken(callback);
    }

    private bool CheckTransitionValidity(
      MovementState statesCanTransitionFrom,
      MovementState stateDest,
      MovementState statesOkToInterrupt = default(MovementState))
    {
        return true;
    }

    public MovementState GetMovementState()
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        return this.movementStateCur.State;
    }

    /// <summary>
    /// A new state goes through IncrState; setting the same state again only bumps the set count,
    /// which the hit react callback uses to tell reactions apart.
    /// </summary>
    private void SetMovementState(MovementState stateNew)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        if (stateNew != this.movementStateCur.State)
            this.movementStateCur.IncrState(stateNew);
        else
            this.movementStateCur.IncrSetStateCount();
    }

    /// <summary>
    /// If the current state is already done the callback is invoked at once with false; otherwise
    /// it is stored and fired when the state is marked done. The returned token wraps the shared
    /// movementStateCur.
    /// </summary>
    private MovementDoneToken CreateMovementDoneToken(
      MovementDoneCallback callback = null)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        if (this.movementStateCur.IsDone())
        {
            if (callback != null)
                callback.Invoke(false);
        }
        else
            this.movementStateCur.AddCallback(callback);
        return new MovementDoneToken(this.movementStateCur);
    }

    /// <summary>
    /// No sound plays in preview or while the compendium screen is open. A cue the character's own
    /// sound data holds is played from that data; any other cue is played as a normal priority
    /// global effect.
    /// </summary>
    public void PlayCharacterSound(string cueName)
    {
        this.AssertNotDestroyed(DestroyedState.Destroyed);
        if (this.PreviewMode || this.allGameManagers.GetScreenManager().GetScreenActive(ScreenName.Compendium))
            return;
        if (this.soundEffectData && this.soundEffectData.HasCue(cueName))
            this.soundManager.PlaySfx(cueName, this.soundEffectData);
        else
        {
            soundManager.PlaySfx(cueName, AudioSfxPriority.Normal);
        }
    }

    /// <summary>
    /// For a true final boss that is also an outer train boss, returns the outer train boss of room
    /// 0 when there is one; in every other case returns this character.
    /// </summary>
    public CharacterState GetCharacterStateThatHasMesh()
    {
        if (IsTrueFinalBoss() && IsOuterTrainBoss())
        {
            CharacterState firstRoom = roomManager?.GetRoom(0)?.GetOuterTrainBoss();
            if (firstRoom != null)
                return firstRoom;
        }

        return this;
    }

    /// <summary>
    /// For a true final boss, any room whose outer train boss is in preview mode makes this true;
    /// otherwise only this character's own PreviewMode counts.
    /// </summary>
    public bool IsAnyPartInPreviewMode()
    {
        if (IsTrueFinalBoss())
        {
            for (int i = 0; i < roomManager.GetNumRooms(); i++)
            {
                RoomState room = roomManager.GetRoom(i);
                CharacterState supportBossOverride = room.GetOuterTrainBoss();
                if (supportBossOverride != null && supportBossOverride.PreviewMode)
                    return true;
            }
        }

        return PreviewMode;
    }

    /// <summary>
    /// Movement counts as done when no movement coroutine was ever started or the last one has
    /// stopped.
    /// </summary>
    public bool IsMovementDone
    {
        get
        {
            if (movementCoroutineController == null)
                return true;
            return !movementCoroutineController.IsRunning();
        }
    }
    /// <summary>
    /// Moves a unit to a spawn point in another room. Each unit waits delayIndex times 0.133
    /// seconds, so index 3 waits 0.399 seconds. Monsters and card moves go straight to the
    /// destination in one move. Everyone else walks to the exit door's x, fades out, moves to the
    /// door's depth, crosses to the entrance door of the new room, fades in and walks to the spot.
    /// </summary>
    public void MoveUpDownTrain(
      SpawnPoint destinationSpawnPoint,
      int delayIndex,
      int prevRoomIndex,
      Action endAction = null,
      bool fromCard = false)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        Ediface edi = GetCharacterManager().GetEdiface();
        Vector3 destinationPos = destinationSpawnPoint.GetPosition();
        Vector3 exitDoorPos = edi.GetExitDoorPosition(prevRoomIndex);
        Vector3 enterDoorPos = edi.GetEnterDoorPosition(destinationSpawnPoint.GetRoomOwner().GetRoomIndex());
        float waitTime = delayIndex * 0.133f;
        // Card moves use half the duration, so they play twice as fast.
        float speedMultiplier = fromCard ? 0.5f : 1f;


        WorldMovementData worldMovementData = new WorldMovementData();
        worldMovementData.position = new Vector3(exitDoorPos.x, transform.position.y, transform.position.z);
        worldMovementData.animate = true;
        worldMovementData.animationTime = AscensionMoveDuration * speedMultiplier;
        worldMovementData.delay = waitTime;


        if (GetTeamType() == Team.Type.Monsters || fromCard)
        {
            worldMovementData.position = destinationPos;
            // The destination room's spawn point positions are recalculated before the direct move
            // starts.
            destinationSpawnPoint.GetRoomOwner()?.UpdateSpawnPointPositions(GetTeamType(), -1, false, resetPositions: true);
            SetWorldPosition(worldMovementData, endAction, true);
            allGameManagers.GetAchievementManager().CharacterBumped(this);

            return;
        }

        SetWorldPosition(worldMovementData, () =>
        {
            AssertNotDestroyed(DestroyedState.InRemoveList);
            GetCharacterUI().DoSpriteFadeout(AscensionFadeoutDuration * speedMultiplier, true);
            if (!allGameManagers.GetScreenManager().GetScreenActive(ScreenName.Compendium))
                soundManager.PlaySfx("Combat_Ascend", AudioSfxPriority.Normal);
            // The nested callbacks share this captured local, so each leg changes it before the
            // next move; the delay is cleared so only the first leg waits.
            worldMovementData.position.z = exitDoorPos.z;
            worldMovementData.delay = 0f;

            SetWorldPosition(worldMovementData, () =>
            {
                AssertNotDestroyed(DestroyedState.InRemoveList);
                worldMovementData.position = new Vector3(enterDoorPos.x, destinationPos.y, enterDoorPos.z);
                SetWorldPosition(worldMovementData, () =>
                {
                    AssertNotDestroyed(DestroyedState.InRemoveList);
                    GetCharacterUI().DoSpriteFadeout(AscensionFadeoutDuration * speedMultiplier, false);
                    worldMovementData.position = destinationPos;
                    SetWorldPosition(worldMovementData, endAction, true);
                    allGameManagers.GetAchievementManager().CharacterBumped(this);
                }, true);
            }, true);
        }, true);
    }
    /// <summary>
    /// Ignored in preview and for monsters standing in the monster spawn room. A move starts now
    /// when restart is asked, no move is running or it is not animated; otherwise it is queued,
    /// replacing any earlier queued move, so at most one waits.
    /// </summary>
    public void SetWorldPosition(
      WorldMovementData worldMovementData,
      Action onReachedPoint = null,
      bool restartCoroutine = false)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        if (PreviewMode)
            return;
        if (GetTeamType() == Team.Type.Monsters && GetCurrentRoomIndex() == roomManager.GetRoomWithMonsterSpawn())
            return;
        if (restartCoroutine || IsMovementDone || !worldMovementData.animate)
        {
            queuedWorldMovementData = null;
            movementCoroutineController?.Stop();
            movementCoroutineController = this.StartCoroutineController(InnerSetWorldPosition(worldMovementData, onReachedPoint));
        }
        else
            queuedWorldMovementData = new QueuedWorldMovementData
            {
                worldMovementData = worldMovementData,
                onReachedPoint = onReachedPoint
            };
    }

    /// <summary>
    /// A missing save manager counts as normal speed.
    /// </summary>
    public bool IsPlayingAtInstantSpeed()
    {
        SaveManager saveManager = this.saveManager;
        return (saveManager != null ? saveManager.GetActiveGameSpeed() : SaveManager.GameSpeed.Normal) == SaveManager.GameSpeed.Instant;
    }

    /// <summary>
    /// Coroutine behind SetWorldPosition. At instant game speed both the delay and the tween are
    /// skipped and the unit jumps to the target. After arriving it refreshes the UI and then runs
    /// any queued move within the same coroutine.
    /// </summary>
    private IEnumerator InnerSetWorldPosition(
      WorldMovementData data,
      Action onReachedPoint)
    {
        CharacterState charState = this;
        Vector3 setPos = data.position;
        int shouldAnimate = data.animate && !charState.IsPlayingAtInstantSpeed() ? 1 : 0;
        // Adding float.Epsilon keeps time above zero, so a zero animationTime never divides by
        // zero below.
        float time = data.animationTime + float.Epsilon;
        float delay = data.delay;
        if (shouldAnimate != 0)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(delay);
            Vector3 startPosition = charState.transform.position;
            float timeElapsed = 0.0f;
            charState.transform.position = Vector3.Lerp(startPosition, setPos, 0.0f);
            while (timeElapsed < time)
            {
                float progress = Mathf.Clamp(timeElapsed / time, 0.0f, 1f);
                // SmoothStep eases in and out: at progress 0.5 the unit is halfway, at 0.25 it has
                // covered about 16 percent of the way.
                charState.transform.position = Vector3.Lerp(startPosition, setPos, Mathf.SmoothStep(0.0f, 1f, progress));
                yield return null;
                timeElapsed += Time.deltaTime;
            }
            // The loop ends before progress reaches 1, so the position is snapped to the exact
            // target here.
            charState.transform.position = Vector3.Lerp(startPosition, setPos, 1f);
            onReachedPoint?.Invoke();
        }
        else
        {
            charState.transform.position = setPos;
            onReachedPoint?.Invoke();
        }
        charState.UpdateCharacterStateUI();
        if (charState.queuedWorldMovementData != null)
        {
            // The queued move is copied and cleared before it runs, so a move queued during it is
            // kept for the next pass.
            QueuedWorldMovementData queuedWorldMovementData = charState.queuedWorldMovementData.Copy();
            charState.queuedWorldMovementData = null;
            yield return charState.InnerSetWorldPosition(queuedWorldMovementData.worldMovementData, queuedWorldMovementData.onReachedPoint);
        }
    }

    /// <summary>
    /// Leaves preview mode without showing results: hides the health preview, clears the damaged
    /// flag and makes the bars editable.
    /// </summary>
    public void DisableCombatPreviews()
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        this.PreviewMode = false;
        this.charUI.GetHealthBarUI().DisableHealthPreview();
        this.SetWasDamagedByLastAction(false);
        this.SetBarsModifiable();
    }

    /// <summary>
    /// Does nothing if already in preview. The primary state's dirty flags are cleared before the
    /// deep copy, so the preview copy starts with none set.
    /// </summary>
    public void EnableCombatPreviews()
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        if (PreviewMode)
        {
            return;
        }

        PreviewMode = true;
        _primaryStateInformation.hpDirtied = false;
        _primaryStateInformation.statusEffectsDirtied.Clear();
        _previewStateInformation = _primaryStateInformation.DeepCopyForPreview();
        PrepareEnchantmentsForPreview();
        charUI.GetHealthBarUI().ShowDefaultHealthPreview();
        charUI.ApplyStateToUI(this, popupNotificationManager, int.MaxValue, true, true);
    }

    /// <summary>
    /// A status with no stack in either state counts as 0.
    /// </summary>
    private void GetCombatPreviewEffectStacks(string statusId, out int primary, out int temporary)
    {
        _primaryStateInformation.statusEffects.TryGetValue(statusId, out StatusEffectStack primaryStack);
        _previewStateInformation.statusEffects.TryGetValue(statusId, out StatusEffectStack temporaryStack);

        primary = primaryStack?.Count ?? 0;
        temporary = temporaryStack?.Count ?? 0;
    }

    public int PreviewDamageDelta { get; private set; }

    /// <summary>
    /// Shows the preview outcome on the health bar, then leaves preview mode. Example: Hp 20 with
    /// preview 12 and armor 5 with preview 2 gives hpDelta -8 and armorDelta -3, so
    /// PreviewDamageDelta is -11; a negative value is a loss.
    /// </summary>
    public void ShowCombatPreviewResults(bool linkedStateDeath = false, bool pyreWillDieFirst = false)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        if (!this.PreviewMode)
            return;
        this.GetCombatPreviewEffectStacks("armor", out int primaryArmor, out int previewArmor);
        int hpDelta = -(this._primaryStateInformation.Hp - this._previewStateInformation.Hp);
        int armorDelta = -(primaryArmor - previewArmor);
        this.PreviewDamageDelta = hpDelta + armorDelta;
        // Changed when the preview HP was dirtied or the primary state recorded an armor change.
        bool previewHasChanged = this._previewStateInformation.hpDirtied || this._primaryStateInformation.statusEffectsDirtied.Contains("armor");
        int unitWillDie;
        // With a linked death the unit is shown as dying unless the pyre dies first; otherwise it
        // dies when preview HP is 0 or below.
        if (linkedStateDeath)
            unitWillDie = pyreWillDieFirst ? 0 : 1;
        else
        {
            int previewHp = this._previewStateInformation.Hp;
            unitWillDie = previewHp <= 0 ? 1 : 0;
        }
        charUI.GetHealthBarUI().EnableHealthPreview(new HealthBarUI.HealthPreviewParameters()
        {
            damageDealt = this.PreviewDamageDelta,
            willDie = unitWillDie != 0,
            willDespawn = this._previewStateInformation.despawned,
            willBeEaten = this._previewStateInformation.diedFromEaten,
            willBurnout = this._previewStateInformation.burnedOut,
            willBeSacrifice = this._previewStateInformation.isSacrifice,
            stateHasChanged = previewHasChanged
        });
        this.PreviewMode = false;
        // If the preview moved the unit, it is put back on its primary spawn point.
        if (this._primaryStateInformation.spawnPoint != this._previewStateInformation.spawnPoint)
            this.SetSpawnPoint(this._primaryStateInformation.spawnPoint, false, true);
        charUI.ApplyStateToUI(this, popupNotificationManager, int.MaxValue, true, true);
        SetWasDamagedByLastAction(false);
    }

    /// <summary>
    /// Reads the preview state directly, so it needs a preview state to exist; PreviewHP falls back
    /// to the current HP when there is none.
    /// </summary>
    public bool WillDieInPreview()
    {
        return this._previewStateInformation.Hp <= 0;
    }

    public int PreviewHP()
    {
        return this._previewStateInformation == null ? this.GetHP() : this._previewStateInformation.Hp;
    }
}
