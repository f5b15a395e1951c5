/*
 * Works out how incoming damage, healing, max-HP changes and death play out for one character, and
 * answers queries about its triggers, subtypes and status stacks. Damage runs through a fixed
 * chain of status-effect stages and relic adjustments that all mutate one shared output struct,
 * and the caller reads the result through a callback. Healing first sizes the amount in
 * GetHealToTarget, then clamps it, updates HP and UI, and fires heal triggers. Death handling
 * plays the kill cam and animation, records stats, then awaits the death signal and the removed
 * signal in that order. Most members first assert that the character is not being destroyed.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public sealed partial class CharacterState : MonoBehaviour, IHasWeakRef<CharacterState>
{
    #region StatusEffects

    /// <summary>
    /// Coroutine, so the result cannot be returned; it is handed to the callback as (visual damage,
    /// final damage, blocked, titan-skin soak, life-link prevented). With a null callback the
    /// stages still run for their side effects and the numbers are discarded.
    /// </summary>
    private IEnumerator DoCalcAttackedDamage(int damage, CharacterState attacker, CardState damageSourceCard, RelicState damageSourceRelic, bool damageSourceCardFinishingResolution, Damage.Type damageType, Action<int, int, int, int, int> getVisualAndResultingDamage = null)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        // create some structs to pass to the status effects
        var inputParams = new StatusEffectState.InputTriggerParams() { damage = damage, attacker = attacker, damageSourceCard = damageSourceCard, damageSourceCardFinishingResolution = damageSourceCardFinishingResolution, damageSourceRelic = damageSourceRelic, damageType = damageType, attacked = this };
        // Stages write into the output copy while the input keeps the raw incoming damage, so
        // every stage can see both the original value and the running value.
        var outputParams = new StatusEffectState.OutputTriggerParams() { damage = damage };

        //first flat damage changes 
        var calculations = statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPreFlatDamageIncrease, this, inputParams, outputParams);
        // Each stage is yielded to completion before the next starts, because the next stage reads
        // the outputParams this one just changed.
        yield return calculations;
        // This relic pass runs after the flat-increase stage and before any shield stage, so the
        // shields, armor and later stages all see the relic-adjusted damage.
        relicManager.ApplyDamageAdjustmentBeforeStatusEffects(inputParams, outputParams);

        // make sure the order of status effect calculations is in the correct sequence
        calculations = statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPreAttackedSpellShield, this, inputParams, outputParams);
        yield return calculations;

        calculations = statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPreAttackedDamageShield, this, inputParams, outputParams);
        yield return calculations;

        calculations = statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPreAttacked, this, inputParams, outputParams);
        yield return calculations;

        calculations = statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPreAttackedTitanSkin, this, inputParams, outputParams);
        yield return calculations;

        calculations = statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPreAttackedArmor, this, inputParams, outputParams);
        yield return calculations;
        
        calculations = statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPreAttackedFragile, this, inputParams, outputParams);
        yield return calculations;

        calculations = statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPreAttackedLifeLink, this, inputParams, outputParams);
        yield return calculations;

        // This second relic pass sees damage after every status stage, life link included.
        relicManager.ApplyDamageAdjustmentAfterStatusEffects(inputParams, outputParams);

        // Runs last so that untouchable overrides every earlier stage and both relic passes.
        HandleUntouchableDamagePrevention(outputParams);

        getVisualAndResultingDamage?.Invoke(outputParams.GetVisualDamage(), outputParams.damage, outputParams.damageBlocked, outputParams.titanSkinDamageSoak, outputParams.damagePreventedByLifeLink);
    }

    /// <summary>
    /// Zeroes damage, blocked, visual damage and titan-skin soak when the character has
    /// untouchable. damagePreventedByLifeLink is left as the stages set it.
    /// </summary>
    private void HandleUntouchableDamagePrevention(StatusEffectState.OutputTriggerParams outputTriggerParams)
    {
        if (HasStatusEffect("untouchable"))
        {
            outputTriggerParams.damage = 0;
            outputTriggerParams.damageBlocked = 0;
            outputTriggerParams.visualDamage = 0;
            outputTriggerParams.titanSkinDamageSoak = 0;
        }
    }

    /// <summary>
    /// Asks up front whether regen or poison would fire, so the room is focused only when something
    /// will actually happen. When both would fire, regen resolves before poison.
    /// </summary>
    private IEnumerator RunPostCombatStatusEffects(BalanceData.TimingData timingData, RoomUI roomUI)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        var inputParams = new StatusEffectState.InputTriggerParams() { associatedCharacter = this };
        var outputParams = new StatusEffectState.OutputTriggerParams();


        bool willTriggerRegen = statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnPostCombatRegen, this, inputParams, outputParams);
        // Fresh output for the second test, so nothing the regen test wrote carries into the
        // poison test.
        outputParams = new StatusEffectState.OutputTriggerParams();
        bool willTriggerPoison = statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnPostCombatPoison, this, inputParams, outputParams);


        // When neither effect would fire, the method returns without focusing the room or waiting.
        if (!willTriggerRegen && !willTriggerPoison)
            yield break;


        if (!IsRoomInFocus())
        {
            yield return FocusRoom();
        }
        // Checked again after the yield, because other coroutines run while the room is being
        // focused.
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (willTriggerRegen)
        {
            outputParams = new StatusEffectState.OutputTriggerParams();
            yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPostCombatRegen, this, inputParams, outputParams, true);
            // Waits the status-effect delay only when an effect actually fired, so a stage that
            // turns out empty costs no time.
            if (outputParams.statusTriggered)
            {
                yield return CoreUtil.WaitForSecondsOrBreak(timingData.StatusEffectTriggered);
            }
        }

        // Re-checked after the regen yields, since regen and its pause give other code a chance to
        // run before poison.
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (willTriggerPoison)
        {
            outputParams = new StatusEffectState.OutputTriggerParams();
            yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPostCombatPoison, this, inputParams, outputParams, true);
            if (outputParams.statusTriggered)
            {
                yield return CoreUtil.WaitForSecondsOrBreak(timingData.StatusEffectTriggered);
            }
        }
    }

    /// <summary>
    /// Single-stage version of the post-combat run: it neither tests first nor focuses the room,
    /// and it pauses only if something triggered.
    /// </summary>
    private IEnumerator RunAlmostPostRoomCombatStatusEffects(BalanceData.TimingData timingData)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        var inputParams = new StatusEffectState.InputTriggerParams() { associatedCharacter = this };
        var outputParams = new StatusEffectState.OutputTriggerParams();
        yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnAlmostPostRoomCombat, this, inputParams, outputParams, true);
        if (outputParams.statusTriggered)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(timingData.StatusEffectTriggered);
        }
    }

    /// <summary>
    /// Same pattern as the almost-post-room stage, but for the post-room-combat stage.
    /// </summary>
    private IEnumerator RunPostRoomCombatStatusEffects(BalanceData.TimingData timingData)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        var inputParams = new StatusEffectState.InputTriggerParams() { associatedCharacter = this };
        var outputParams = new StatusEffectState.OutputTriggerParams();
        yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPostRoomCombat, this, inputParams, outputParams, true);
        if (outputParams.statusTriggered)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(timingData.StatusEffectTriggered);
        }
    }

    public void SetOverrideTimingAndBalanceData(BalanceData overrideBalanceData, BalanceData.TimingData overrideTimingData)
    {
        this.overrideBalanceData = overrideBalanceData;
        this.overrideTimingData = overrideTimingData;
    }
    #endregion

    /// <summary>
    /// Starts the Character's 'Death' animation and returns a struct that can be waited on for when the animation finishes if no duration value is specified.
    /// In cases where a custom duration is set, the return token becomes obsolete and you will still need to uses a WaitForSeconds with that custom value.
    /// </summary>
    public MovementDoneToken PlayDeathAnimation(bool wasEaten = false)
    {
        // A linked character takes over the whole call, so the animation plays on the linked state
        // and the caller gets that state's token.
        if (_primaryStateInformation.linkedCharacterState != null)
        {
            return _primaryStateInformation.linkedCharacterState.PlayDeathAnimation(wasEaten);
        }
        // Preview mode and a repeat call both return an empty token without playing anything.
        if (PreviewMode)
        {
            return new MovementDoneToken();
        }

        if (hasPlayedDeathAnimation)
        {
            return new MovementDoneToken();
        }

        // The flag is set before any work, so a later call from CheckForDeath or elsewhere returns
        // at once instead of playing the animation twice.
        hasPlayedDeathAnimation = true;

        UpdateRoomRelentlessVfx(null);
        var movementDone = DoMovementDying();

        UpdateCharacterStateUI();

        // A character that was eaten dies without the death sound.
        if (!wasEaten)
        {
            PlayCharacterSound("Combat_Death");
        }
        CoreSignals.AdaptiveMusicBoardUpdated.Dispatch();

        return movementDone;
    }

    /// <summary>
    /// Counts a kill only when the dead character is on the Heroes team. A pyre-heart attacker
    /// takes priority over the floor stats. Otherwise room 0 counts as first floor and room 2 as
    /// top floor, so a kill in room 1 adds to neither floor stat.
    /// </summary>
    private void UpdateEnemiesKilledRunStats(CharacterState attacker)
    {
        if (GetTeamType() == Team.Type.Heroes)
        {
            if (attacker != null && attacker.IsPyreHeart())
            {
                saveManager.IncrementRunStat(RunStat.StatType.EnemiesKilledByPyre, 1); 
            }
            else if (GetCurrentRoomIndex() == 0)
            {
                saveManager.IncrementRunStat(RunStat.StatType.EnemiesKilledFirstFloor, 1);
            }
            else if (GetCurrentRoomIndex() == 2)
            {
                saveManager.IncrementRunStat(RunStat.StatType.EnemiesKilledTopFloor, 1);
            }
            
            // Walks the attacker's equipment for copies of the bloodthirsty blade, then each
            // effect's upgrade, its OnKill trigger upgrades, and their effects' upgrade data. Each
            // bonus damage found is added to the run stat; a blade whose OnKill grants +2 adds 2
            // per kill.
            if (attacker != null && attacker.GetHasEquipment())
            {
                CardData bloodThristyBladeData = allGameManagers.GetAllGameData().GetRunStatsData().GetBloodThirstyBladeEquipment();
                foreach (CardState equipment in attacker.GetEquipment())
                {
                    if (equipment.GetCardDataID() != bloodThristyBladeData.GetID()) continue;

                    foreach (var equipEffect in equipment.GetEffects())
                    {
                        CardUpgradeData paramCardUpgradeData = equipEffect.GetParamCardUpgradeData();

                        if (paramCardUpgradeData == null) continue;
                        foreach (var characterTriggerUpgrade in paramCardUpgradeData.GetCharacterTriggerUpgrades())
                        {
                            if (characterTriggerUpgrade.GetTrigger() == CharacterTriggerData.Trigger.OnKill)
                            {
                                foreach (CardEffectData triggerEffect in characterTriggerUpgrade.GetEffects())
                                {
                                    CardUpgradeData triggerUpgradeData = triggerEffect.GetParamCardUpgradeData();
                                    if (triggerUpgradeData == null)
                                    {
                                        continue;
                                    }
                                    saveManager.IncrementRunStat(RunStat.StatType.BloodthirstyBladeAttackGain, triggerUpgradeData.GetBonusDamage());
                                }
                            }
                        }

                    }
                }
            }
        }
    }

    /// <summary>
    /// Does nothing unless the character is dead. The undying check is read before any death
    /// handling runs, and it decides at the end whether signals and tweens are torn down.
    /// </summary>
    private IEnumerator CheckForDeath(CardState damageSourceCard, CharacterState attacker, bool forSacrifice)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        var undying = GetStatusEffectStacks("undying") > 0;

        // Only logs a second death pass; it does not stop the handling that follows.
        if (!forSacrifice && HasFinishedDying)
        {
            Log.Error(LogGroups.Engine, $"Character is playing death anim/vfx/sfx twice: [DDI] {this}");
        }

        if (IsDead)
        {
            if (!PreviewMode)
            {
                var heroManager = allGameManagers.GetHeroManager();
                // The kill cam plays for the last outer-train boss (no next boss), a miniboss or
                // the pyre heart, and only when FindPairedCompanionBoss returns null. Chatter on
                // both the attacker and the victim is cleared first, so no speech bubble sits over
                // the kill cam.
                if ((IsOuterTrainBoss() && !heroManager.HasNextBoss()) || (IsMiniboss() || IsPyreHeart()))
                {
                    if (heroManager.FindPairedCompanionBoss(this) == null)
                    {
                        if (attacker != null)
                        {
                            combatManager.Chatter.ClearCharacterChatter(attacker);
                            attacker.ChatterClearedSignal.Dispatch(false);
                        }

                        combatManager.Chatter.ClearCharacterChatter(this);
                        ChatterClearedSignal.Dispatch(false);

                        yield return combatManager.ShowKillCam(this);
                    }
                }

                // The returned token is ignored, so death handling continues without waiting for
                // the animation to finish.
                PlayDeathAnimation();

                UpdateEnemiesKilledRunStats(attacker);

                saveManager.IncrementTrackedValueUnitDeath(damageSourceCard, attacker, this);
            }
            
            // Set even in preview mode, and before the signals fire, so death listeners already
            // see the character as finished dying.
            PrimaryStateInformation.hasFinishedDying = true;

            var characterDeathParams = new CharacterDeathParams()
            {
                deadCharacter = this,
                attackingCharacter = attacker,
                attackingCard = damageSourceCard,
                coreGameManagers = allGameManagers.GetCoreManagers(),
                popupNotificationManager = popupNotificationManager
            };

            // Every death-signal listener is awaited before the removed signal fires, so removal
            // listeners run after all death reactions.
            yield return PrimaryStateInformation.deathSignal.Invoke(characterDeathParams);

            yield return PrimaryStateInformation.characterRemovedSignal.Invoke();

            // An undying character keeps its listeners and its running tweens.
            if (!undying)
            {
                RemoveSignals();

                // DOKill(false) stops the transform's tweens where they are instead of jumping
                // them to their end values.
                transform.DOKill(false);
            }
        }
    }
    /// <summary>
    /// With addOnce the callback is dropped after it fires once; otherwise it stays registered for
    /// later death passes.
    /// </summary>
    public void AddDeathSignal(CoroutineSignal<CharacterDeathParams>.SignalCallback callback, bool addOnce = false)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        if (addOnce)
        {
            PrimaryStateInformation.deathSignal.AddOnce(callback);
        }
        else
        {
            PrimaryStateInformation.deathSignal.AddListener(callback);
        }
    }

    public void AddCharacterRemovedSignal(CoroutineSignal.SignalCallback callback, bool addOnce = false)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        if (addOnce)
        {
            PrimaryStateInformation.characterRemovedSignal.AddOnce(callback);
        }
        else
        {
            PrimaryStateInformation.characterRemovedSignal.AddListener(callback);
        }
    }

    public void AddHpChangedListener(Action<CharacterState, int> callback)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        PrimaryStateInformation.hpChangedSignal.AddListener(callback);
    }

    public void AddStatusEffectChangedListener(Action<string, int> callback)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        PrimaryStateInformation.statusEffectChangedSignal.AddListener(callback);
    }

    /// <summary>
    /// Each trait on the responsible card rewrites the amount in turn, feeding the previous result
    /// forward. Then the heal multiplier and heal immunity scale it, the latter skipped for max-HP
    /// changes, and regen adds the room's regen. Example: 5 with a multiplier of 2 gives 10; at
    /// 18/20 HP the clamp returns 2.
    /// </summary>
    public int GetHealToTarget(int amount, CardState responsibleCard, bool fromMaxHPChange, bool limitByHp = true)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (responsibleCard != null)
        {
            var healingParam = new CardTraitState.ApplyingHealParameters();
            var traits = responsibleCard.GetTraitStates();
            foreach (CardTraitState traitState in traits)
            {
                // The parameter object is reused, so healAmount is reset to the running amount
                // before each trait sees it.
                healingParam.healAmount = amount;
                amount = traitState.OnApplyingHeal(healingParam, allGameManagers.GetCoreManagers());
            }
        }

        if (HasStatusEffect("heal multiplier") || HasStatusEffect("heal immunity"))
        {
            if (GetStatusEffect("heal multiplier") is StatusEffectHealMultiplierState healMultiplier)
            {
                amount *= healMultiplier.GetHealMultiplier();
            }
            if (!fromMaxHPChange && GetStatusEffect("heal immunity") is StatusEffectHealImmunityState healImmunity)
            {
                amount *= healImmunity.GetHealMultiplier();
            }
        }

        // Regen counts only when the character has a spawn point, because the regen value comes
        // from the room it stands in.
        if (HasStatusEffect("regen") && GetSpawnPoint(false) != null)
        {
            var roomForCharacter = GetCurrentRoom(false);
            var regenAmount = roomForCharacter.GetRoomStateModifiedRegen(this, allGameManagers.GetHeroManager(), allGameManagers.GetMonsterManager(), roomManager, relicManager);
            amount += regenAmount;
        }

        // Callers that pass false get the unclamped amount and do their own clamping; ApplyHeal
        // does this so it can reject negative amounts first.
        return limitByHp
            ? Mathf.Min(amount, GetMaxHP() - PrimaryStateInformation.Hp)
            : amount;
    }

    public void PreviewHpOnPyreHeart(int previewHp)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        // Takes effect in preview mode, or on the pyre heart outside a game preview (to sync it
        // with the tower HP), so a previewed value never lands in the real state.
        if (!PreviewMode && (!IsPyreHeart() || saveManager.PreviewMode)) return;
        PrimaryStateInformation.Hp = previewHp;
    }

    public IEnumerator ApplyHeal(int amount, bool triggerOnHeal = true, CardState responsibleCard = null, RelicState relicState = null, bool fromMaxHPChange = false, VfxAtLoc appliedVfx = null, int appliedVfxId = 0)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        // Sized without clamping, so the sign check below still sees a negative result; a negative
        // amount skips the heal, its UI and its triggers.
        amount = GetHealToTarget(amount, responsibleCard, fromMaxHPChange, false);

        if (IsAlive && PrimaryStateInformation.canBeHealed && amount >= 0)
        {
            // Clamped to missing HP, e.g. 15/20 healed for 8 becomes 5. The clamped value is what
            // the popup, the stats and the OnHeal trigger receive.
            amount = Mathf.Min(amount, GetMaxHP() - PrimaryStateInformation.Hp);

            Log.Info(LogGroups.Gameplay, $"Healing {this} for {amount}");
            UpdateHp(PrimaryStateInformation.Hp + amount);

            if (!PreviewMode)
            {
                // The heal sound is skipped for heals from covenant relics and while the
                // compendium screen is open.
                if (!(relicState?.FromCovenant ?? false) && !allGameManagers.GetScreenManager().GetScreenActive(ScreenName.Compendium)) soundManager.PlaySfx("Combat_Heal");
                // Under heal immunity the popup and VFX are replaced by a notification, except for
                // max-HP heals, which bypass immunity in GetHealToTarget.
                if (!HasStatusEffect("heal immunity") || fromMaxHPChange)
                {
                    charUI.ApplyStateToUI(this, popupNotificationManager, amount, false, triggerOnHeal && !fromMaxHPChange, relicState);
                    if(appliedVfx != null)
                    {
                        charUI.ShowEffectVFX(this, appliedVfx, appliedVfxId, CharacterUI.EffectVfxReason.None);
                    }
                }
                else ShowNotification("StatusEffect_HealImmunity_NotificationText".Localize());

                // The healing stats count only heals on Monsters-team characters that do not come
                // from a max-HP buff.
                if (GetTeamType() == Team.Type.Monsters && !fromMaxHPChange)
                {
                    saveManager.IncrementRunStat(RunStat.StatType.HealingDone, amount);
                    saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.HealingDoneAfterCrewUnlocked, amount, true);                    
                }
            }

            // Healed status effects and the triggers below also run in preview mode; only the
            // sound, UI and stats are skipped there.
            yield return DoHealedStatusEffects(amount, triggerOnHeal, responsibleCard);

            if (triggerOnHeal)
            {
                // Card triggers fire on the spawner card first, then the character's own OnHeal
                // trigger runs with the healed amount.
                yield return combatManager.ApplyCardTriggers(CardTriggerType.OnHealed, spawnerCard);
                yield return combatManager.QueueAndRunTrigger(this, CharacterTriggerData.Trigger.OnHeal, null, true,
                    true, new FireTriggersData { paramInt = amount });
            }
        }
    }

    /// <summary>
    /// Amounts of zero or less are ignored. Status-effect buffs go in their own bucket, apart from
    /// card and relic buffs, so the two can be changed separately.
    /// </summary>
    public void BuffDamage(int amount, RelicState relicState = null, bool fromStatusEffect = false)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (amount > 0)
        {
            if (!(relicState?.FromCovenant == true))
            {
                if (!allGameManagers.GetScreenManager().GetScreenActive(ScreenName.Compendium)) soundManager.PlaySfx("Combat_Buff");
            }

            if (fromStatusEffect)
            { 
                PrimaryStateInformation.DamageBuffFromStatusEffects += amount;
            }
            else
            {
                PrimaryStateInformation.DamageBuff += amount;
            }

            UpdateCharacterStateUI();
        }
    }

    /// <summary>
    /// Mirrors BuffDamage: a positive amount is subtracted from the same bucket that BuffDamage
    /// would add to.
    /// </summary>
    public void DebuffDamage(int amount, RelicState relicState = null, bool fromStatusEffect = false)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (amount > 0)
        {
            if (!(relicState?.FromCovenant == true))
            {
                if (!allGameManagers.GetScreenManager().GetScreenActive(ScreenName.Compendium)) soundManager.PlaySfx("Combat_Debuff");
            }

            if (fromStatusEffect)
            {
                PrimaryStateInformation.DamageBuffFromStatusEffects -= amount;
            }
            else
            {
                PrimaryStateInformation.DamageBuff -= amount;
            }

            UpdateCharacterStateUI();
        }
    }

    public IEnumerator BuffMaxHP(int amount, bool triggerOnHeal = true, RelicState relicState = null, bool heal = true)
    {
        return BuffMaxHPImpl(amount, triggerOnHeal, relicState, heal);
    }

    /// <summary>
    /// Drains the iterator in one call. With heal false nothing nested is yielded, so every step
    /// runs before this returns.
    /// </summary>
    public void BuffMaxHPNoHeal(int amount, RelicState relicState = null)
    {
        var itr = BuffMaxHPImpl(amount, false, relicState, false);
        while (itr.MoveNext()) {}
    }

    private IEnumerator BuffMaxHPImpl(int amount, bool triggerOnHeal, RelicState relicState, bool heal)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (amount > 0)
        {
            if (!(relicState?.FromCovenant ?? false) && !allGameManagers.GetScreenManager().GetScreenActive(ScreenName.Compendium)) soundManager.PlaySfx("Combat_Buff");

            // Max HP is raised before healing so the heal's clamp uses the new maximum: at 10/10 a
            // +5 buff gives max 15, then heals 5 to reach 15/15.
            PrimaryStateInformation.MaxHp += amount;

            if (heal)
            {
                // Passing fromMaxHPChange lets the heal bypass heal immunity, suppresses its
                // OnHeal popup trigger and keeps it out of the healing stats.
                yield return ApplyHeal(amount, triggerOnHeal, relicState: relicState, fromMaxHPChange: true);
            }

            UpdateCharacterStateUI();
        }
    }

    public IEnumerator DebuffMaxHP(int amount, int floor = 1, bool decreaseHp = true)
    {
        return DebuffMaxHPImpl(amount, floor, decreaseHp, false);
    }

    /// <summary>
    /// The assert applies only on this synchronous path. noSacrifice means the Sacrifice coroutine
    /// is never yielded, so draining with MoveNext runs everything.
    /// </summary>
    public void DebuffMaxHPNoSacrifice(int amount, int floor = 1, bool decreaseHp = true)
    {
        Log.Assert(floor > 0, LogGroups.Gameplay, "DebuffMaxHPNoSacrifice requires a floor value greater than zero");
        var itr = DebuffMaxHPImpl(amount, floor, decreaseHp, true);
        while (itr.MoveNext()) { }
    }

    private IEnumerator DebuffMaxHPImpl(int amount, int floor, bool decreaseHp, bool noSacrifice)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (amount > 0)
        {
            // Recorded so that only a transition from alive to dead, caused by this call, leads to
            // a sacrifice.
            var hadHpPriorToChange = IsAlive;

            var heroManager = allGameManagers.GetCoreManagers().GetHeroManager();
            var monsterManager = allGameManagers.GetCoreManagers().GetMonsterManager();
            var hasLifeLink = StatusEffectLifeLinkState.ProtectedByLifeLink(this, heroManager, monsterManager, combatManager);

            // Life link caps the reduction at MaxHp - 1: with max 6 and amount 9 the amount
            // becomes 5, leaving max 1.
            if (hasLifeLink && amount >= PrimaryStateInformation.MaxHp)
            {
                amount = PrimaryStateInformation.MaxHp - 1;
            }

            if (!allGameManagers.GetScreenManager().GetScreenActive(ScreenName.Compendium)) soundManager.PlaySfx("Combat_Debuff");

            // The new maximum never drops below floor, which defaults to 1.
            PrimaryStateInformation.MaxHp = Mathf.Max(PrimaryStateInformation.MaxHp - amount, floor);
            
            if (decreaseHp)
            {
                var amountAdjusted = amount;

                // Life link also keeps current HP at 1 or more: at 4 HP an amount of 5 becomes 3,
                // leaving 1 HP.
                if (hasLifeLink && amountAdjusted >= PrimaryStateInformation.Hp)
                {
                    amountAdjusted = PrimaryStateInformation.Hp - 1;
                }

                UpdateHp(Math.Max(0, PrimaryStateInformation.Hp - amountAdjusted));
            }
            else
            {
                // Without decreaseHp, current HP is only trimmed to the new maximum: at 8/10 a
                // debuff of 5 leaves 5/5.
                UpdateHp(Mathf.Min(PrimaryStateInformation.Hp, PrimaryStateInformation.MaxHp));
            }
            UpdateCharacterStateUI();

            // The sacrifice runs only when the character died from this call and noSacrifice is
            // off. Horde is notified only when no sacrifice runs, including a death on the
            // noSacrifice path.
            if (!noSacrifice && hadHpPriorToChange && !IsAlive)
            {
                yield return Sacrifice(null);
            }
            else if (HasStatusEffect("horde"))
            {
                StatusEffectHordeState.OnMaxHpDebuffed(this);
            }
        }
    }

    /// <summary>
    /// Only lowers HP, never below 0; unlike DebuffMaxHP it runs no death or sacrifice handling.
    /// </summary>
    public void DebuffHP(int amount)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (amount > 0)
        {
            UpdateHp(Math.Max(0, PrimaryStateInformation.Hp - amount));
        }
    }

    public Sprite GetSprite()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        return sprite;
    }

    public RuntimeAnimatorController GetAnimatorController()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        return animationController;
    }

    /// <summary>
    /// Returns the first heal effect found under a PostCombatHealing trigger. IsHealer relies on
    /// this, so a character with PostCombatHealing but no heal effect is not a healer.
    /// </summary>
    public CardEffectState GetHealerEffect()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        foreach (var trigger in triggers)
        {
            if (trigger.GetTrigger() == CharacterTriggerData.Trigger.PostCombatHealing)
            {
                var effects = trigger.GetEffects();
                foreach (CardEffectState effect in effects)
                {
                    if (effect.GetCardEffect() is CardEffectHeal)
                    {
                        return effect;
                    }
                }
            }
        }

        return null;
    }

    public bool HasEffectTrigger(CharacterTriggerData.Trigger triggerType)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        foreach (var trigger in triggers)
        {
            if (trigger.GetTrigger() == triggerType)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An empty or null triggerId matches the first trigger of the given type; otherwise the id
    /// must match too. Only the first match is returned, even if later triggers would also match.
    /// </summary>
    public bool TryGetCharacterTriggerEffectStates(CharacterTriggerData.Trigger triggerType, out IReadOnlyList<CardEffectState> effectStates, string triggerId = "")
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        foreach (var trigger in triggers)
        {
            if (trigger.GetTrigger() == triggerType)
            {
                var isTriggerIdMatching = string.IsNullOrEmpty(triggerId) ? true : trigger.triggerId == triggerId;
                if (isTriggerIdMatching)
                {
                    effectStates = trigger.GetEffectStates();
                    return true;
                }
            }
        }

        effectStates = null;
        return false;
    }

    /// <summary>
    /// Only the effects of the first matching trigger are checked, because
    /// TryGetCharacterTriggerEffectStates stops at the first match.
    /// </summary>
    public bool HasRoomTargetingEffectForTrigger(CharacterTriggerData.Trigger triggerType)
    {
        if (TryGetCharacterTriggerEffectStates(triggerType, out var effectStates))
        {
            foreach (var effectState in effectStates)
            {
                if (effectState.GetTargetMode().GetIsRoomTargeting())
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool HasAnyVisibleTriggers()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        foreach (var trigger in triggers)
        {
            if (trigger.ShouldDisplayOnCharacter())
            {
                return true;
            }
        }

        return false;
    }

    public bool IsHealer()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        return GetHealerEffect() != null;
    }

    public bool IsChampion()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        foreach (SubtypeData subtypeData in subtypes)
        {
            if (subtypeData.IsChampion)
            {
                return true;
            }
        }

        return false;
    }

    public bool IsTreasureCollector()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        foreach (SubtypeData subtypeData in subtypes)
        {
            if (subtypeData.IsTreasureCollector)
            {
                return true;
            }
        }

        return false;
    }

    public List<CharacterTriggerState> GetTriggers()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        return triggers;
    }

    /// <summary>
    /// Subtypes are compared by Key, so two different SubtypeData objects with the same key still
    /// count as a match. A null list returns false.
    /// </summary>
    public bool GetHasSubtype(SubtypeData subtypeData)
    {
        AssertNotDestroyed(DestroyedState.Destroyed);
        if (subtypes == null)
        {
            return false;
        }

        var key = subtypeData.Key;
        foreach (var subtype in subtypes)
        {
            if (subtype.Key == key)
            {
                return true;
            }
        }
        
        return false;
    }

    public List<SubtypeData> GetSubtypes()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        return subtypes;
    }

    public CharacterChatterData GetCharacterChatterData()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        return characterChatterData;
    }

    public List<string> GetCharacterLoreTooltipKeys()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        return characterLoreTooltipKeys;
    }

    public void TryUpdateEnchantments()
    {
        // Non-enchanters return before the destroyed assert.
        if (!IsEnchanter) return;

        AssertNotDestroyed(DestroyedState.InRemoveList);
        for (int i = 0; i < triggers.Count; i++)
        {
            foreach (var effect in triggers[i].GetEffects())
            {
                if (effect.GetCardEffect() is ICardEffectEnchant enchantEffect)
                {
                    enchantEffect.OnUpdateEnchantments();
                }
            }
        }
    }

    /// <summary>
    /// deathWishSources records which deathwish triggers have already fired OnDeathwish. Reaching
    /// the front queues OnDeathwish once per trigger, and leaving queues OnDeathwishLost and
    /// forgets it. exclusiveTrigger limits each queued fire to that one trigger, so a trigger fires
    /// once per front/not-front transition.
    /// </summary>
    public void TryUpdateDeathwish()
    {
        var isInFront = IsInFrontOfRoom();

        for (int i = 0; i < triggers.Count; i++)
        {
            var characterTrigger = triggers[i];

            if (characterTrigger.GetTrigger() == CharacterTriggerData.Trigger.OnDeathwish || characterTrigger.GetTrigger() == CharacterTriggerData.Trigger.OnDeathwishLost)
            {
                if (isInFront && !PrimaryStateInformation.deathWishSources.Contains(characterTrigger))
                {
                    combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnDeathwish, exclusiveTrigger: characterTrigger);
                    PrimaryStateInformation.deathWishSources.Add(characterTrigger);
                }
                else if (!isInFront && PrimaryStateInformation.deathWishSources.Contains(characterTrigger))
                {
                    combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnDeathwishLost, exclusiveTrigger: characterTrigger);
                    PrimaryStateInformation.deathWishSources.Remove(characterTrigger);
                }
            }
        }
    }

    /// <summary>
    /// Fill a list with all of the status effect stacks active on the character
    /// </summary>
    /// <param name="statusEffectStacks">List to fill</param>
    /// <param name="includeZeroStacks">Determines whether to include status effects with no stacks</param>
    public void GetStatusEffects(ref List<StatusEffectStack> statusEffectStacks, bool includeZeroStacks = false)
    {
        // A null list is logged and the method returns without throwing.
        if (statusEffectStacks == null)
        {
            Log.Error(LogGroups.Engine, $"[{nameof(CharacterState)}.{nameof(GetStatusEffects)}] Expected valid 'statusEffectStacks' param");
            return;
        }

        AssertNotDestroyed(DestroyedState.Destroyed);
        // Cleared first, so the list holds only this character's current stacks.
        statusEffectStacks.Clear();

        foreach (var statusEffectStack in PrimaryStateInformation.statusEffects)
        {
            if (includeZeroStacks || statusEffectStack.Value.Count > 0)
            {
                statusEffectStacks.Add(statusEffectStack.Value);
            }
        }
    }

    /// <summary>
    /// Case-insensitive; the count of the first matching starting entry is returned, and 0 if none
    /// matches.
    /// </summary>
    public int GetStartingStatusEffectStacks(string statusId)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        foreach (var startingStatusEffect in allStartingStatusEffects)
        {
            if (statusId.Equals(startingStatusEffect.statusId, StringComparison.OrdinalIgnoreCase))
            {
                return startingStatusEffect.count;
            }
        }

        return 0;
    }

    /// <summary>
    /// Scans the dictionary with a case-insensitive compare instead of a key lookup, so ids that
    /// differ only in case still match; unknown ids give 0.
    /// </summary>
    public int GetStatusEffectStacks(string statusId)
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        foreach (var kvp in PrimaryStateInformation.statusEffects)
        {
            if (statusId.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase))
            {
                return kvp.Value.Count;
            }
        }

        return 0;
    }

    public ICharacterManager GetCharacterManager()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        return characterManager;
    }

    public Team.Type GetTeamType()
    {
        AssertNotDestroyed(DestroyedState.Destroyed);
        return teamType;
    }

    /// <summary>
    /// Monsters face 1; every other team faces -1.
    /// </summary>
    public float GetFacing()
    {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        if (GetTeamType() != Team.Type.Monsters)
        {
            return -1f;
        }
        return 1f;
    }
}
