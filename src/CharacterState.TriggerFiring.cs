/*
 * Runs a character's combat triggers and a few related hooks for spawning, relentless room attacks
 * and boss anchors. FireTriggers either queues the request on the combat manager or, when it runs
 * from that queue, works in stages. It first runs pre-trigger status effects. It then filters the
 * character's trigger list and fires each matching trigger's effects fireCount times through
 * ApplyEffects, which forwards them to the combat manager with a caster room index and a VFX
 * callback. PostEffectFired runs after each successful firing. After the loop, relic and room
 * trigger modifications run unless the character is a dead boss. GetTriggerFireCount supplies the
 * repeat count from room and relic modifiers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Loading;
using UnityEngine;

public sealed partial class CharacterState : MonoBehaviour, IHasWeakRef<CharacterState>
{
    /// <summary>
    /// Coroutine, so callers must yield it for anything to happen. fireTriggersData carries the
    /// threshold parameter, the replay flag and an override target. triggerCount multiplies each
    /// trigger's fire count. A non-null exclusiveTrigger limits firing to that one trigger state.
    /// </summary>
    public IEnumerator FireTriggers(CharacterTriggerData.Trigger trigger, CharacterState dyingCharacter = null, bool canAttackOrHeal = true, bool canFireTriggers = true, FireTriggersData fireTriggersData = null, int triggerCount = 1, bool fromRunningTriggerQueue = false, CharacterTriggerState exclusiveTrigger = null)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        // While the combat manager is draining its trigger queue, a call that did not come from
        // the queue is appended to it with the same arguments, so it runs after the triggers
        // already queued. exclusiveTrigger is not forwarded and is passed as null.
        if (this.combatManager.IsRunningTriggerQueue && !fromRunningTriggerQueue)
        {
            this.combatManager.QueueTrigger(this, trigger, dyingCharacter, canAttackOrHeal, canFireTriggers, fireTriggersData, triggerCount, null);
        }
        else
        {
            // A dead miniboss or outer-train boss still runs its OnDeath triggers, but every other
            // trigger is skipped for it. The relic and room step after the loop is skipped for it
            // even on OnDeath.
            bool isDeadBoss = this.IsDead && (this.IsMiniboss() || this.IsOuterTrainBoss());
            if (!isDeadBoss || trigger == CharacterTriggerData.Trigger.OnDeath)
            {
                // Without fireTriggersData these default to paramInt 0, paramInt2 0, replayable
                // true and no override target. paramInt is checked against trigger thresholds
                // below, while paramInt2 only reaches the relic call.
                int paramInt = ((fireTriggersData != null) ? fireTriggersData.paramInt : 0);
                int paramInt2 = ((fireTriggersData != null) ? fireTriggersData.paramInt2 : 0);
                bool isReplayable = fireTriggersData == null || fireTriggersData.isReplayable;
                CharacterState overrideTargetCharacter = ((fireTriggersData != null) ? fireTriggersData.overrideTargetCharacter : null);
                StatusEffectState.InputTriggerParams inputTriggerEffectParams = new StatusEffectState.InputTriggerParams
                {
                    triggerType = trigger,
                    canAttackOrHeal = canAttackOrHeal,
                    canFireTriggers = canFireTriggers
                };
                // The output flags start equal to the inputs, and the pre-trigger status effects
                // may change them. The loop below reads only these output values.
                StatusEffectState.OutputTriggerParams outputTriggerEffectParams = new StatusEffectState.OutputTriggerParams
                {
                    canAttackOrHeal = canAttackOrHeal,
                    canFireTriggers = canFireTriggers
                };
                // Pre-trigger status effects run only when the character has an effect tied to
                // this trigger, or when the status manager reports one for the
                // OnPreCharacterTrigger stage.
                if (this.HasEffectTrigger(trigger) || this.statusEffectManager.ShouldTriggerStatusEffectOnUnit(trigger, StatusEffectData.TriggerStage.OnPreCharacterTrigger))
                {
                    yield return this.statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPreCharacterTrigger, this, inputTriggerEffectParams, outputTriggerEffectParams, true);
                }
                // Checked again because the yielded status effects could have run other game logic
                // in the meantime.
                this.AssertNotDestroyed(DestroyedState.InRemoveList);
                // Keeps the post-combat attack animation and sound to at most one per call, even
                // when several triggers match.
                bool hasFiredPostCombatTriggerAnimation = false;
                // PostCombatHealing is skipped entirely once a status effect has turned
                // attacking/healing off. Other triggers still run the loop.
                if (trigger != CharacterTriggerData.Trigger.PostCombatHealing || outputTriggerEffectParams.canAttackOrHeal)
                {
                    for (int i = 0; i < this.triggers.Count; i++)
                    {
                        CharacterTriggerState triggerState = this.triggers[i];
                        // When a status effect has cleared canFireTriggers, only trigger states
                        // whose GetHideVisualAndIgnoreSilence returns true go on.
                        if (outputTriggerEffectParams.canFireTriggers || triggerState.GetHideVisualAndIgnoreSilence())
                        {
                            if (exclusiveTrigger == null || triggerState == exclusiveTrigger)
                            {
                                if (triggerState.GetTrigger() == trigger)
                                {
                                    CharacterTriggerData triggerData = triggerState.GetTriggerData();
                                    // A threshold of 0 or less means no threshold. Otherwise
                                    // paramInt must reach it: with threshold 3, paramInt 2 skips
                                    // the trigger and paramInt 3 lets it fire.
                                    if (triggerData.GetTriggerAtThreshold() <= 0 || paramInt >= triggerState.GetTriggerData().GetTriggerAtThreshold())
                                    {
                                        // Trigger-once entries are skipped after their first
                                        // firing. The has-fired flag is read and written with the
                                        // preview-mode flag, so preview and real firing are
                                        // tracked separately.
                                        if (!triggerData.GetTriggerOnce() || !triggerState.GetHasTriggeredOnce(this.PreviewMode))
                                        {
                                            if (!triggerData.GetOnlyTriggerIfEquipped() || this.GetHasEquipment())
                                            {
                                                // Every listed status must be present on this
                                                // character; a single missing one moves on to the
                                                // next trigger state.
                                                if (triggerData.GetRequiredStatusEffects() != null && triggerData.GetRequiredStatusEffects().Count > 0)
                                                {
                                                    bool stillRequiredStatusEffects = true;
                                                    foreach (StatusEffectStackData stackData in triggerState.GetTriggerData().GetRequiredStatusEffects())
                                                    {
                                                        if (!this.HasStatusEffect(stackData.statusId))
                                                        {
                                                            stillRequiredStatusEffects = false;
                                                        }
                                                    }
                                                    if (!stillRequiredStatusEffects)
                                                    {
                                                        continue;
                                                    }
                                                }
                                                // The same all-present rule is applied to the dying
                                                // character's statuses, but only when a dying
                                                // character was passed in.
                                                if (dyingCharacter != null)
                                                {
                                                    List<StatusEffectStackData> requiredStatusEffectsForDyingCharacter = triggerData.GetRequiredStatusEffectsForDyingCharacter();
                                                    if (requiredStatusEffectsForDyingCharacter != null && requiredStatusEffectsForDyingCharacter.Count > 0)
                                                    {
                                                        bool stillRequiredStatusEffects = true;
                                                        foreach (StatusEffectStackData stackData in requiredStatusEffectsForDyingCharacter)
                                                        {
                                                            if (!dyingCharacter.HasStatusEffect(stackData.statusId))
                                                            {
                                                                stillRequiredStatusEffects = false;
                                                            }
                                                        }
                                                        if (!stillRequiredStatusEffects)
                                                        {
                                                            continue;
                                                        }
                                                    }
                                                }
                                                CommonSelectionBehavior.SelectionError selectionError;
                                                // The trigger fires when the character has no spawn
                                                // point, or when TestEffects accepts its effects
                                                // from the current room. The selection error it
                                                // reports is not used here.
                                                if (this.GetSpawnPoint(false) == null || this.combatManager.TestEffects(triggerState.GetEffects(true), this.GetCurrentRoom(false).GetRoomIndex(), null, this, null, null, null, out selectionError, (fireTriggersData != null && fireTriggersData.disableLastSpawnedCharacterTargeting), fireTriggersData != null ? fireTriggersData.overrideLastSpawnedCharacter : null))
                                                {
                                                    // The once-flag is set before the repeat loop, so it
                                                    // stays set even if the loop below ends the
                                                    // coroutine early.
                                                    triggerState.SetHasTriggeredOnce(true, this.PreviewMode);
                                                    if (!hasFiredPostCombatTriggerAnimation && (trigger == CharacterTriggerData.Trigger.PostCombat || trigger == CharacterTriggerData.Trigger.PostCombatHealing))
                                                    {
                                                        if (!this.PreviewMode)
                                                        {
                                                            // Outside preview, the first matching post-combat
                                                            // trigger plays an attack movement and the resolve
                                                            // sound. The flag below is set in preview too, so
                                                            // later triggers skip this block.
                                                            this.DoMovementAttacking(0.0f, this.ActiveTiming.UnitAttackDuration, CharacterState.MovementActionType.ResolvePostCombat, null, CharacterUI.Anim.Attack);
                                                            this.PlayCharacterSound("Combat_Resolve");
                                                        }
                                                        hasFiredPostCombatTriggerAnimation = true;
                                                    }
                                                    // Unlike the post-combat case, OnTurnBegin plays
                                                    // this movement for every matching trigger state.
                                                    if (!this.PreviewMode && trigger == CharacterTriggerData.Trigger.OnTurnBegin)
                                                    {
                                                        this.DoMovementAttacking(0.0f, this.ActiveTiming.UnitAttackDuration, CharacterState.MovementActionType.ResolveTurnBegin, null, CharacterUI.Anim.Attack);
                                                    }
                                                    int currentRoomIndex = this.GetCurrentRoomIndex();
                                                    // The room is selected only when the room index lies
                                                    // in 0 to NumRooms-1 and no suppression applies.
                                                    // Suppression comes from the trigger data, the
                                                    // per-state override, or a moon phase shift trigger.
                                                    if (CoreUtil.INRANGE(currentRoomIndex, 0, this.roomManager.GetNumRooms() - 1) && !triggerState.GetTriggerData().IsSuppressTriggerNotification() && !triggerState.isSuppressTriggerNotificationOverride && !triggerState.GetTrigger().GetIsMoonPhaseShiftTrigger())
                                                    {
                                                        yield return this.roomManager.GetRoomUI().SetSelectedRoom(currentRoomIndex, false);
                                                    }
                                                    string triggerNotificationKey = triggerState.GetNotificationKey();
                                                    string bonusTriggerNotificationKey = triggerState.GetBonusNotificationKey();
                                                    // For example, a fire count of 2 with triggerCount 3
                                                    // gives 6 repetitions of this trigger's effects.
                                                    int fireCount = this.GetTriggerFireCount(trigger, triggerState) * triggerCount;
                                                    // Run stats are counted only for the monster team
                                                    // outside preview. A tracked trigger adds fireCount,
                                                    // while each hatch adds one egg.
                                                    if (!this.PreviewMode && this.GetTeamType() == Team.Type.Monsters)
                                                    {
                                                        if (Array.Exists(this.runStatsTriggersTracked, (CharacterTriggerData.Trigger t) => t == trigger))
                                                        {
                                                            this.saveManager.IncrementRunStat(RunStat.StatType.TriggerFired, fireCount, trigger.ToString());
                                                        }
                                                        if (trigger == CharacterTriggerData.Trigger.OnHatched)
                                                        {
                                                            this.saveManager.IncrementRunStat(RunStat.StatType.WurmkinEggsHatched, 1, null);
                                                        }
                                                    }
                                                    // Unlock tracking counts OnDeath and OnHit firings
                                                    // by fireCount, then checks for new unlocks for
                                                    // every monster-team trigger.
                                                    if (!this.PreviewMode && this.GetTeamType() == Team.Type.Monsters)
                                                    {
                                                        if (trigger == CharacterTriggerData.Trigger.OnDeath)
                                                        {
                                                            this.saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulUnitsExtinguishTriggered, fireCount, false);
                                                        }
                                                        else if (trigger == CharacterTriggerData.Trigger.OnHit)
                                                        {
                                                            this.saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulUnitsRevengeTriggered, fireCount, false);
                                                        }
                                                        this.saveManager.CheckForNewUnlocks();
                                                    }
                                                    int j = 0;
                                                    while (j < fireCount)
                                                    {
                                                        // Once the character is dead, only OnDeath, OnHit,
                                                        // OnEaten and OnKill keep repeating. yield break
                                                        // ends the whole coroutine, so later trigger states
                                                        // and the relic/room step do not run.
                                                        if (this.IsDead && trigger != CharacterTriggerData.Trigger.OnDeath && trigger != CharacterTriggerData.Trigger.OnHit && trigger != CharacterTriggerData.Trigger.OnEaten && trigger != CharacterTriggerData.Trigger.OnKill)
                                                        {
                                                            yield break;
                                                        }
                                                        // A despawned character's OnDeath stops the whole
                                                        // coroutine as well.
                                                        if (trigger == CharacterTriggerData.Trigger.OnDeath && this.PrimaryStateInformation.despawned)
                                                        {
                                                            yield break;
                                                        }
                                                        if (trigger == CharacterTriggerData.Trigger.OnDeath)
                                                        {
                                                            // Set before the effects are applied, so it is
                                                            // already true while the death effects run.
                                                            this.PrimaryStateInformation.firedDeathTrigger = true;
                                                        }
                                                        bool showedNotification = false;
                                                        // Outside preview, a trigger that shows
                                                        // notifications waits the pre-fire delay, unless the
                                                        // trigger is listed in TriggersWithoutDelay.
                                                        if (triggerState.ShouldShowTriggerNotification() && !this.PreviewMode)
                                                        {
                                                            if (!CharacterTriggerData.TriggersWithoutDelay.Contains(trigger))
                                                            {
                                                                yield return CoreUtil.WaitForSecondsOrBreak(this.ActiveTiming.CharacterTriggerPreFire);
                                                            }
                                                            // A notification appears only when the key localizes
                                                            // to a non-empty string. showedNotification decides
                                                            // whether the post-fire delay runs.
                                                            if (!string.IsNullOrEmpty(triggerNotificationKey))
                                                            {
                                                                string notifyString = triggerNotificationKey.Localize(null);
                                                                if (!string.IsNullOrEmpty(notifyString))
                                                                {
                                                                    this.ShowNotification(notifyString, PopupNotificationUI.Source.Trigger, null);
                                                                    showedNotification = true;
                                                                }
                                                            }
                                                            // Bonus text is shown up front unless the data
                                                            // limits it to success. In that case the effects
                                                            // callback below shows it instead.
                                                            if (!string.IsNullOrEmpty(bonusTriggerNotificationKey) && !triggerState.GetTriggerData().GetShowAdditionalTriggerTextOnSuccessOnly())
                                                            {
                                                                string bonusNotifyString = bonusTriggerNotificationKey.Localize(null);
                                                                if (!string.IsNullOrEmpty(bonusNotifyString))
                                                                {
                                                                    this.ShowNotification(bonusNotifyString, PopupNotificationUI.Source.General, null);
                                                                    showedNotification = true;
                                                                }
                                                            }
                                                        }
                                                        // Only the first repetition passes true to
                                                        // GetEffects; every later repetition passes false.
                                                        bool canDisableAttackingAndHealing = j == 0;
                                                        List<CardEffectState> effects = triggerState.GetEffects(canDisableAttackingAndHealing);
                                                        // The combat manager calls this delegate as
                                                        // onEffectsFired. The delegate shows success-only
                                                        // bonus text and sets the captured
                                                        // showedNotification flag. It then returns the
                                                        // PostEffectFired coroutine for the combat manager
                                                        // to run.
                                                        yield return this.ApplyEffects(effects, overrideTargetCharacter, dyingCharacter, triggerState.GetHideVisualAndIgnoreSilence(), delegate (CharacterState target, List<CharacterState> __)
                                                        {
                                                            if (!string.IsNullOrEmpty(bonusTriggerNotificationKey) && triggerState.GetTriggerData().GetShowAdditionalTriggerTextOnSuccessOnly())
                                                            {
                                                                string bonusNotifyString = bonusTriggerNotificationKey.Localize(null);
                                                                if (!string.IsNullOrEmpty(bonusNotifyString))
                                                                {
                                                                    ShowNotification(bonusNotifyString, PopupNotificationUI.Source.General, null);
                                                                    showedNotification = true;
                                                                }
                                                            }
                                                            return PostEffectFired(isReplayable, triggerState, effects);
                                                        }, fireCount, triggerState, (fireTriggersData != null && fireTriggersData.disableLastSpawnedCharacterTargeting), fireTriggersData != null ? fireTriggersData.overrideLastSpawnedCharacter : null);
                                                        // After the effects, the assertion uses the
                                                        // Destroyed level rather than InRemoveList.
                                                        this.AssertNotDestroyed(DestroyedState.Destroyed);
                                                        // The post-fire pause is recorded on the combat
                                                        // delay recorders and then waited out. This happens
                                                        // only outside preview, for triggers not listed as
                                                        // delay-free, and only when a notification was
                                                        // actually shown.
                                                        if (!CharacterTriggerData.TriggersWithoutDelay.Contains(trigger) && !this.PreviewMode && showedNotification)
                                                        {
                                                            this.combatManager.CombatDelayRecorders.AddDelay(this.ActiveTiming.CharacterTriggerPostFire);
                                                            yield return CoreUtil.WaitForSecondsOrBreak(this.ActiveTiming.CharacterTriggerPostFire);
                                                        }
                                                        int num = j;
                                                        j = num + 1;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // This step runs once per call after all trigger states are handled, whether or
                // not any of them fired.
                if (!isDeadBoss)
                {
                    if (!this.IsDead)
                    {
                        // Chatter is sent only for a living character.
                        this.combatManager.Chatter.CharacterTrigger(this, trigger);
                    }
                    // Relic effects and the room's trigger modification run only for replayable
                    // firings. The room is looked up with true, and a null result skips the room
                    // step.
                    if (isReplayable)
                    {
                        yield return this.relicManager.ApplyCharacterTriggerRelicEffect(trigger, this, paramInt, paramInt2, (fireTriggersData != null) ? fireTriggersData.paramString : null);
                        RoomState roomState = this.GetCurrentRoom(true);
                        if (roomState != null)
                        {
                            yield return roomState.OnCharacterTriggerModification(trigger, this, fireTriggersData, this.allGameManagers.GetCoreManagers());
                        }
                    }
                }
            }
        }
        yield break;
    }
    /// <summary>
    /// Runs once per successful firing. Replayable firings are recorded on the combat manager with
    /// team, trigger, effects and spawner card. Outside preview, the trigger VFX plays only while
    /// the character is not destroyed.
    /// </summary>
    private IEnumerator PostEffectFired(bool isReplayable, CharacterTriggerState triggerState, List<CardEffectState> effects)
    {
        this.AssertNotDestroyed(DestroyedState.Destroyed);
        CharacterTriggerData.Trigger trigger = triggerState.GetTrigger();
        if (isReplayable)
        {
            this.combatManager.AddSuccessfulBattleTrigger(this.teamType, trigger, effects, this.GetSpawnerCard());
        }
        if (!this.PreviewMode && !this.IsDestroyed)
        {
            this.charUI.PlayTriggerVFX(triggerState);
        }
        yield break;
    }
    /// <summary>
    /// Coroutine run when this character spawns. It returns at once if the character is destroyed.
    /// Otherwise it yields each room spawn modifier in turn and then runs the OnPostSpawn status
    /// stage with default trigger params.
    /// </summary>
    public IEnumerator OnThisCharacterSpawned(ICoreGameManagers coreGameManagers)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        if (this.IsDestroyed)
        {
            yield break;
        }
        foreach (IRoomStateSpawnModifier roomStateSpawnModifier in this.GetRoomStateModifiers<IRoomStateSpawnModifier>())
        {
            yield return roomStateSpawnModifier.OnThisCharacterSpawned(this, coreGameManagers);
        }
        StatusEffectState.InputTriggerParams inputTriggerEffectParams = new StatusEffectState.InputTriggerParams();
        StatusEffectState.OutputTriggerParams outputTriggerEffectParams = new StatusEffectState.OutputTriggerParams();
        yield return this.statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPostSpawn, this, inputTriggerEffectParams, outputTriggerEffectParams, true);
        yield break;
    }
    /// <summary>
    /// Reacts only when the other character is alive, both characters have spawn points, and both
    /// stand in the same room. A monster-team spawn queues an OnReinforced trigger for this
    /// character instead of firing it directly.
    /// </summary>
    public IEnumerator OnOtherCharacterSpawned(CharacterState otherCharacter, ICoreGameManagers coreGameManagers)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        if (otherCharacter != null && !otherCharacter.IsDestroyed && otherCharacter.GetSpawnPoint(false) != null && this.GetSpawnPoint(false) != null && otherCharacter.GetCurrentRoom(false) == this.GetCurrentRoom(false))
        {
            foreach (IRoomStateSpawnModifier roomStateSpawnModifier in this.GetRoomStateModifiers<IRoomStateSpawnModifier>())
            {
                yield return roomStateSpawnModifier.OnOtherCharacterSpawned(otherCharacter, coreGameManagers);
            }
            if (otherCharacter.GetTeamType() == Team.Type.Monsters)
            {
                this.combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnReinforced, null, true, true, null, 1, null);
            }
        }
        yield break;
    }
    /// <summary>
    /// Only a relentless character with an old spawn point that belongs to a room takes this path.
    /// It selects that old room and plays the full attack animation. The relentless room VFX is
    /// then updated for the new spawn point either way.
    /// </summary>
    public IEnumerator OnCharacterAscend(BalanceData.AnimationTimingData timingData, SpawnPoint oldSpawnPoint, SpawnPoint newSpawnPoint, RoomUI roomUI)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        if (this.CanDestroyRoom() && oldSpawnPoint != null && oldSpawnPoint.GetRoomOwner() != null)
        {
            yield return roomUI.SetSelectedRoom(oldSpawnPoint.GetRoomOwner().GetRoomIndex(), false);
            yield return this.DoAttackAnimation(timingData, true);
        }
        this.UpdateRoomRelentlessVfx(newSpawnPoint);
        yield break;
    }
    /// <summary>
    /// The windup plays, then the wait, then the attack sound and camera shake. The sound is
    /// skipped while the Compendium screen is active. With holdTillAnimCompletes false, the
    /// coroutine returns right after the shake instead of waiting for the attack duration.
    /// </summary>
    public IEnumerator DoAttackAnimation(BalanceData.AnimationTimingData timingData, bool holdTillAnimCompletes = true)
    {
        this.GetCharacterUI().DoAttackAnimation(this.GetFacing(), timingData.relentlessEnemyRoomDestroyWindup, timingData.relentlessEnemyRoomDestroyAttackDuration, CharacterState.MovementActionType.DestroyRoom, null, CharacterUI.Anim.Attack);
        this.PlayCharacterSound("Combat_AttackPrep");
        yield return CoreUtil.WaitForSecondsOrBreak(timingData.relentlessEnemyRoomDestroyWindup);
        if (!this.allGameManagers.GetScreenManager().GetScreenActive(ScreenName.Compendium))
        {
            this.soundManager.PlaySfx("Combat_Attack", AudioSfxPriority.Normal, false, 0f);
        }
        this.gameCamera.DoDamageShake(this.preferencesManager.CameraShakeEnabled, CharacterState.DamageShake.Small);
        if (holdTillAnimCompletes)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(timingData.relentlessEnemyRoomDestroyAttackDuration);
        }
        yield break;
    }
    /// <summary>
    /// Room destruction is tied solely to having the relentless status.
    /// </summary>
    public bool CanDestroyRoom()
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        return this.HasStatusEffect("relentless");
    }
    /// <summary>
    /// Only heroes with relentless update the VFX. With no argument, the character's own spawn
    /// point is used. A dead character, or no spawn point at all, passes null to the room manager.
    /// </summary>
    public void UpdateRoomRelentlessVfx(SpawnPoint spawnPointNext = null)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        if (this.GetTeamType() == Team.Type.Heroes && this.HasStatusEffect("relentless"))
        {
            spawnPointNext = (spawnPointNext ?? this.GetSpawnPoint(false));
            if (this.IsDead)
            {
                spawnPointNext = null;
            }
            this.roomManager.ShowRoomRelentlessVfx((spawnPointNext != null) ? spawnPointNext.GetRoomOwner() : null);
        }
    }
    /// <summary>
    /// The previous anchor is deactivated before the new one is stored, and a null anchor just
    /// clears it. With animate, the character moves over 0.5 s after a 0.2 s delay and the callback
    /// goes to SetWorldPosition. Without animate, the position snaps and the callback runs
    /// immediately. The UI update runs in every case.
    /// </summary>
    public void AttachToAnchor(BossAnchor anchor, bool animate = true, Action characterReachedAnchor = null)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        if (this.anchor != null)
        {
            this.anchor.DeactivateAnchor();
        }
        this.anchor = anchor;
        if (anchor != null)
        {
            if (animate)
            {
                CharacterState.WorldMovementData data = default(CharacterState.WorldMovementData);
                data.Reset(true);
                data.position = anchor.GetAnchorPosition();
                data.animationTime = 0.5f;
                data.delay = 0.2f;
                this.SetWorldPosition(data, characterReachedAnchor, true);
            }
            else
            {
                base.transform.position = anchor.GetAnchorPosition();
                if (characterReachedAnchor != null)
                {
                    characterReachedAnchor();
                }
            }
        }
        this.UpdateCharacterStateUI();
    }
    public int GetTriggerFireCount(CharacterTriggerData.Trigger trigger, CharacterTriggerState triggerStateContext = null)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        // A hero gets 1 unless it has equipment with this trigger's upgrade and a relic also
        // modifies this trigger's count for heroes. Any other case goes on to the checks below.
        if (this.GetTeamType() == Team.Type.Heroes && (!this.GetHasEquipmentWithTriggerUpgrade(trigger) || !this.relicManager.HasTriggerCountModifierRelicEffect(trigger, Team.Type.Heroes)))
        {
            return 1;
        }
        // A context trigger state found in this character's list with isNoCountModifiersAllowed
        // always fires once.
        if (triggerStateContext != null)
        {
            foreach (CharacterTriggerState characterTriggerState in this.triggers)
            {
                if (characterTriggerState == triggerStateContext && characterTriggerState.isNoCountModifiersAllowed)
                {
                    return 1;
                }
            }
        }
        int specialCountModifier = 0;
        if (this.PrimaryStateInformation.spawnPoint != null)
        {
            RoomState roomState = this.PrimaryStateInformation.spawnPoint.GetRoomOwner();
            if (roomState != null)
            {
                specialCountModifier = roomState.GetRoomStateTriggerCountModification(trigger, this);
            }
        }
        // The count is 1 plus the spawn room's modification plus the relic modifier. For example,
        // a room modification of 1 and a relic modifier of 2 gives 4, while no spawn point or no
        // room owner adds 0 from the room.
        return 1 + specialCountModifier + this.relicManager.GetTriggerFireCountModifier(trigger);
    }
    private IEnumerator ApplyEffects(List<CardEffectState> effects, CharacterState overrideTargetCharacter, CharacterState dyingCharacter, bool isFromHiddenTrigger, CombatManager.ApplyEffectsAction onEffectsFired = null, int fireCount = 1, CharacterTriggerState sourceCharacterTriggerState = null, bool disableLastSpawnedCharacterTargeting = false, CharacterState overrideLastSpawnedCharacter = null)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        // The caster room index starts at 0 for an enchanter and -1 otherwise. A current spawn
        // room's index overrides it, and otherwise the last known spawn point's room is used.
        int casterRoomIndex = this.IsEnchanter ? 0 : -1;
        SpawnPoint spawnPoint = this.GetSpawnPoint(false);
        RoomState spawnRoom = (spawnPoint != null) ? spawnPoint.GetRoomOwner() : null;
        if (spawnPoint != null && spawnRoom != null)
        {
            casterRoomIndex = spawnRoom.GetRoomIndex();
        }
        else if (this.PrimaryStateInformation.lastKnownSpawnPoint != null)
        {
            casterRoomIndex = this.PrimaryStateInformation.lastKnownSpawnPoint.GetRoomOwner().GetRoomIndex();
        }
        // Before each effect, this delegate plays the character's action animation and the effect
        // VFX in the spawn room. Both are skipped if the character has been destroyed by then.
        CombatManager.ApplyPreEffectsVfxAction preEffectsVfxAction = delegate (CardEffectState effectState, CardEffectParams cardEffectParams)
        {
            if (!this.IsDestroyed)
            {
                this.charUI.DoExecuteActionAnimation(effectState.GetSourceCardEffectData().GetAnimToPlay());
                effectState.PlayEffectVfx(cardEffectParams, this.allGameManagers.GetCoreManagers(), spawnRoom, this.vfxManager, this.PreviewMode);
            }
        };
        // The effects are forwarded with Spawn as the card trigger type. fireCount, the source
        // trigger state and the hidden-trigger flag are passed through.
        yield return this.combatManager.ApplyEffects(effects, casterRoomIndex, this.GetSpawnerCard(), false, null, this, null, true, preEffectsVfxAction, null, onEffectsFired, false, null, dyingCharacter, fireCount, overrideTargetCharacter, false, CardTriggerType.Spawn, sourceCharacterTriggerState, null, null, isFromHiddenTrigger, disableLastSpawnedCharacterTargeting, overrideLastSpawnedCharacter);
        yield break;
    }
    /// <summary>
    /// Convenience overload: it forwards to the full AddStatusEffect with the default status-effect
    /// params and fixed values for the remaining flags.
    /// </summary>
    public void AddStatusEffect(string statusId, int numStacks = 1, CharacterState triggeredByCharacter = null, bool allowModification = true, bool isFromHiddenTrigger = false)
    {
        this.AddStatusEffect(statusId, numStacks, CharacterState.defaultAddStatusEffectParams, triggeredByCharacter, allowModification, isFromHiddenTrigger, true, false, false);
    }
}
