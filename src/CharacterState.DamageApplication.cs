/*
 * Attaches equipment cards to a unit and resolves incoming damage, both as coroutines that yield
 * to other game coroutines in a fixed order. Equipping first makes room, records the card, and
 * applies its upgrades while enchantment updates are paused. It then queues the equipment triggers
 * and runs the trigger queue. Applying damage may first redirect the hit to an attract-damage
 * unit, adds room bonuses, and gets the final numbers from DoGetDamageToTarget through a callback.
 * It then lowers HP, updates UI and run statistics, and runs attacker, attacked, on-hit and death
 * processing, stopping early once the unit has finished dying.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LansaLix;
using LansaLix.Logging;

public sealed partial class CharacterState : MonoBehaviour, IHasWeakRef<CharacterState>
{
    public partial struct ComparableStats
    {
        /// <summary>
        /// Shows attack as attack times number of attacks, or "0" when the unit cannot attack. For
        /// example, attack 5, 2 attacks, hp 10 of 12 and armor 3 gives "[5x2] [10/12 +3]".
        /// </summary>
        public override string ToString()
        {
            return String.Format("[{0}] [{1}/{2} +{3}]", canAttack ? $"{attack}x{numAttacks}" : "0", hp, maxHp, armor);
        }
    }

    /// <summary>
    /// Scoped permission to read a destroyed unit, meant for a using block: the constructor turns
    /// access on and Dispose turns it back off. Because it is a struct, a default instance has
    /// hasAllowed false, so disposing it does nothing.
    /// </summary>
    public struct SetAllowDestroyedAccessHelper : IDisposable
    {
        CharacterState characterState;
        /// <summary>
        /// True only when this instance is the one that switched access on, so only it switches
        /// access back off.
        /// </summary>
        bool hasAllowed;
        
        public SetAllowDestroyedAccessHelper(CharacterState setCharacterState, bool onlyIfDestroyed)
        {
            this.characterState = setCharacterState;
            this.hasAllowed = false;

            // With onlyIfDestroyed set, access is granted only when the unit is in some destroyed
            // state; otherwise it is always granted.
            if (!onlyIfDestroyed || this.characterState.destroyedState != DestroyedState.None)
            {
                var wasAlreadyOverridden = this.characterState.SetAllowDestroyedAccess(true);
                // If an outer scope had already enabled access, this helper leaves ownership
                // there, so disposing a nested helper does not cut off the outer one.
                this.hasAllowed = !wasAlreadyOverridden;
            }
        }

        public void Dispose()
        {
            if (this.hasAllowed && this.characterState != null)
            {
                this.characterState.SetAllowDestroyedAccess(false);
            }
        }
    }
    
    private IEnumerator EquipmentCardEffectsCoroutine(CardState equipmentCard, ICoreGameManagers coreGameManagers, bool grafted)
    {
        this.AssertNotDestroyed(DestroyedState.InRemoveList);

        // Room is made before the new card is added to the equipment list, so the removal step
        // works on the previously equipped cards.
        yield return this.RemoveEquipmentToMakeRoomForNewEquipment(equipmentCard, coreGameManagers);
        
        this.PrimaryStateInformation.equipment.Add(equipmentCard);
        // Enchantment updates stay off while every upgrade from this card is applied, and are
        // turned back on only after the last ApplyCardUpgrade below.
        this.roomManager.AllowEnchantmentUpdates = false;

        TargetHelper.SetLastEquippedCharacter(this);
        
        // Only effects that carry card upgrade data change the unit; each such upgrade is applied
        // and then also listed on the character's UI.
        foreach (CardEffectData effect in equipmentCard.GetEffects())
        {
            CardUpgradeData equipmentUpgradeData = effect.GetParamCardUpgradeData();
            if (equipmentUpgradeData != null)
            {
                CardUpgradeState cardUpgradeState = new CardUpgradeState();
                cardUpgradeState.Setup(equipmentUpgradeData);
                yield return this.ApplyCardUpgrade(cardUpgradeState, false, equipmentCard.GetID(), true, false, equipmentCard);
            
                this.charUI.AddEquipment(this, equipmentUpgradeData);
            }
        }
        
        CardStateModifiers cardModifiers = equipmentCard.GetCardStateModifiers();
        // Upgrades that were attached to the card itself through its modifiers are applied after
        // the effect upgrades.
        foreach (CardUpgradeState itemUpgrade in cardModifiers.GetCardUpgrades())
        {
            yield return this.ApplyCardUpgrade(itemUpgrade, false, equipmentCard.GetID(), true, false, equipmentCard);
        }

        // Status notifications whose popups the modifiers skip are shown here instead, but only in
        // real play with a UI and a save manager, never in preview.
        if (this.charUI != null && !PreviewMode && this.saveManager != null && !this.saveManager.PreviewMode)
        {
            List<StatusEffectStackData> skippedNotifStatusList = this.GetUpgradeStateForSkippedStatusEffectNotifsFromModifiers(cardModifiers).GetStatusEffectUpgrades();
            foreach (StatusEffectStackData skippedNotifStatus in skippedNotifStatusList)
            {
                PopupNotificationUI.NotificationData data = new PopupNotificationUI.NotificationData
                {
                    text = this.charUI.GetStatusNotificationString(skippedNotifStatus.statusId, skippedNotifStatus.count),
                    colorType = this.statusEffectManager.GetIconDisplayData(skippedNotifStatus.statusId).colorType,
                    source = PopupNotificationUI.Source.General
                };
                this.popupNotificationManager.ShowNotification(data, this.charUI);
            }
        }

        // Temporary modifiers on the card are applied last, as a single upgrade state.
        yield return this.ApplyCardUpgrade(this.GetUpgradeStateFromTemporaryModifiers(equipmentCard), false, equipmentCard.GetID(), true, false, equipmentCard);

        this.roomManager.AllowEnchantmentUpdates = true;
        
        RoomState room = this.GetCurrentRoom();
        // A selected room recomputes its room state modifiers so the new equipment is reflected in
        // them.
        if (room != null && room.GetSelected())
        {
            room.UpdateRoomSelectedRoomStateModifiers(true, coreGameManagers);
        }

        if (equipmentCard.HasTrait(typeof(CardTraitGraftedEquipment)))
        {
            this.combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnGraftEquipmentAdded);
        }
        
        // Every unit in the room, on both teams, gets the any-equipment trigger queued; the
        // triggers run later, in RunTriggerQueue.
        if (room != null)
        {
            using UsingGenericPoolObject<List<CharacterState>> allCharacterListObject = GenericPools.GetList(out List<CharacterState> allCharacters);
            room.AddCharactersToList(allCharacters, Team.Type.Heroes, false, true);
            room.AddCharactersToList(allCharacters, Team.Type.Monsters, false, true);
            foreach (CharacterState character in allCharacters)
            {
                this.combatManager.QueueTrigger(character, CharacterTriggerData.Trigger.OnEquipmentAddedToAny);
            }
        }
        
        this.combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnEquipmentAdded);

        // apply grafted-equipment-only stuff
        if (grafted && !this.HasStatusEffect("unit_grafted_equipment"))
        {
            this.AddStatusEffect("unit_grafted_equipment", 1);
        }
        
        // The card is marked as equipped and its in-hand view is refreshed before the queued
        // triggers run.
        equipmentCard.SetEquippedCharacter(this);
        coreGameManagers.GetCardManager().RefreshCardInHand(equipmentCard);

        yield return this.combatManager.RunTriggerQueue();

        MonsterManager monsterManager = this.allGameManagers.GetMonsterManager();
        monsterManager?.RefreshCharacterAbilityUI();
        monsterManager?.RefreshEquipmentUI();
    }

    // Apply damage should be and is paired with the DoGetDamageToTarget, the call modifies local vars
    public IEnumerator ApplyDamage(int damage, ApplyDamageParams damageParams, PlayerManager playerManager, CardStatistics cardStatistics)
    {
        // These locals hold the results that DoGetDamageToTarget reports through the
        // OnGotDamageToApply callback. A visualDamage of -1 means no separate display value was
        // given, and the applied damage is shown instead.
        int visualDamage = -1;
        int damageToApply = damage;
        int damageBlocked = 0;
        int titanSkinSoaked = 0;
        int damagePreventedByLifeLink = 0;
        
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        // The Pyre Heart is never recorded as the last attacker; its attacks leave the field null.
        this.PrimaryStateInformation.lastAttackerCharacter = damageParams.attacker != null && !damageParams.attacker.IsPyreHeart() ? damageParams.attacker : null;

        RoomState room = this.GetCurrentRoom();
        if (room == null)
        {
            // A unit outside any room takes no damage and nothing else below runs.
            yield break;
        }

        // When the team has an attract-damage unit, the full incoming damage goes to that unit and
        // this unit is left untouched.
        if (!damageParams.fromAttractDamageTrigger && room.HasAttractDamageUnit(this.GetTeamType(), out CharacterState attractDamageUnit))
        {
            // we should attract the damage to the attract damage unit, and never apply to this unit
            var updatedDamageParams = damageParams;
            // The redirected call has the flag set, so it skips the attract check and cannot
            // redirect again, which would otherwise recurse.
            updatedDamageParams.fromAttractDamageTrigger = true;
            yield return attractDamageUnit.ApplyDamage(damage, updatedDamageParams, playerManager, cardStatistics);
            yield break;
        }
        
        // The unit that received redirected damage fires its OnAttractDamage status effects before
        // the damage is calculated.
        if (damageParams.fromAttractDamageTrigger)
        {
            StatusEffectState.InputTriggerParams inputParams = new StatusEffectState.InputTriggerParams();
            StatusEffectState.OutputTriggerParams outputParams = new StatusEffectState.OutputTriggerParams();
            yield return this.statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnAttractDamage, this, inputParams, outputParams);
        }
        
        this.AssertNotDestroyed(DestroyedState.InRemoveList);
        if (damageParams.attacker != null)
        {
            // Room state modifiers can add damage from the attacker, and only when an attacker
            // exists. Here the parameter damage itself is increased, so later uses of damage
            // include the bonus.
            int extraDamage = room.GetRoomStateModifiedDamage(damageParams.attacker, damageParams.damageType, false, this.allGameManagers.GetCoreManagers());
            damage += extraDamage;
        }

        visualDamage = -1;
        damageToApply = damage;
        damageBlocked = 0;
        titanSkinSoaked = 0;
        damagePreventedByLifeLink = 0;
        // Local callback that copies the calculated values into the outer locals, since a
        // coroutine cannot return them directly.
        void OnGotDamageToApply(
            int vDmg, int dmg, int dmgBlocked, int dmgTitanSkinSoaked, int dmgPreventedByLifeLink)
        {
            this.AssertNotDestroyed(DestroyedState.InRemoveList);
            
            visualDamage = vDmg;
            damageToApply = dmg;
            damageBlocked = dmgBlocked;
            titanSkinSoaked = dmgTitanSkinSoaked;
            damagePreventedByLifeLink = dmgPreventedByLifeLink;
        }
        // DoGetDamageToTarget works out the final applied, blocked, soaked and life-link-prevented
        // amounts and reports them through OnGotDamageToApply.
        yield return this.DoGetDamageToTarget(damage, damageParams.attacker, damageParams.damageSourceCard, damageParams.damageSourceRelic, damageParams.damageSourceCardFinishingResolution, damageParams.damageType, OnGotDamageToApply);

        yield return this.DoNotifyDamageWasApplied(damageParams.attacker, damageParams.damageSourceCard, this, damageToApply, damageBlocked, titanSkinSoaked, damagePreventedByLifeLink, damageParams.damageType);

        // Access to a destroyed unit is allowed only if it is already destroyed, which lets
        // logging and the HP update run during death processing.
        using (new SetAllowDestroyedAccessHelper(this, true))
        {
            Log.Info(LogGroups.CharacterManager,
                $"{(PreviewMode ? "[PREVIEW] " : "")}Attacker {(damageParams.attacker != null ? damageParams.attacker.ToString() : (damageParams.damageSourceCard != null ? damageParams.damageSourceCard.GetAssetName() : "NONE"))} dealing {damageToApply} damage to {this} with damage type {damageParams.damageType}");
            
            this.AssertNotDestroyed(DestroyedState.InRemoveList);
            int newResultingHpValue = PrimaryStateInformation.Hp - damageToApply;
            
            int extraHpNotUsedForDamageCalculation = 0;
            
            // A lethal hit on the Pyre Heart can be cancelled by a resurrection relic. The hit is
            // then counted as fully blocked and HP is left unchanged. The heal is held back and
            // applied only after the death checks.
            if (this.IsPyreHeart() && newResultingHpValue <= 0 && relicManager.TryApplyPyreHeartResurrection(out float pyreHeartResurrectHealFactor))
            {
                // For example, max HP 20 and a factor of 0.5 give 10.
                extraHpNotUsedForDamageCalculation = Mathf.CeilToInt(this.GetMaxHP() * pyreHeartResurrectHealFactor);
                damageToApply = 0;
                damageBlocked = this.GetHP();
                newResultingHpValue = this.GetHP();
            }
            
            if (damageParams.attacker != null)
            {
                // Recorded damage includes the blocked part, so armor does not lower the card
                // statistic.
                cardStatistics.SetAttackDamageDealt(damageToApply + damageBlocked);
                
                yield return damageParams.attacker.AttackingBeforeDamage(this, damageParams.damageType);
            }

            // Damage that actually came off HP, capped by remaining HP. For example, with HP 5 and
            // 8 damage, the new HP is -3, so 5 is dealt to HP.
            int damageDealtToHp = newResultingHpValue >= 0 ? damageToApply : damageToApply + newResultingHpValue;

            // HP never goes below zero, while damageToApply keeps any overkill for signals and
            // stats.
            UpdateHp(Math.Max(0, newResultingHpValue));
            combatManager.characterDamageSignal?.Dispatch(damageToApply, damageParams);


            // Marks the unit as damaged by the last action only for Default damage that has a
            // visible amount, and only when it came from a spell card or from the unit hurting
            // itself.
            if (damageParams.damageType == Damage.Type.Default && visualDamage > 0)
            {
                if (damageParams.damageSourceCard != null && damageParams.damageSourceCard.GetCardType() == CardType.Spell)
                {
                    SetWasDamagedByLastAction();
                }
                else if (damageParams.attacker != null && damageParams.attacker == this)
                {
                    SetWasDamagedByLastAction();
                }
            }

            if (PreviewMode == false)
            {
                PlayCharacterSound("Combat_OnHit");
                gameCamera.DoDamageShake(preferencesManager.CameraShakeEnabled, 
                                         GetDamageShake(damageToApply));

                if (visualDamage == -1)
                {
                    visualDamage = damageToApply;
                }

                // The attacker's status effects may rewrite the displayed number. They receive the
                // applied amount, the pre-calculation damage, the HP damage and the combined
                // blocked-plus-soaked amount.
                if (damageParams.attacker != null)
                {
                    using UsingGenericPoolObject<List<StatusEffectStack>> statusEffectListPoolObj = GenericPools.GetList(out List<StatusEffectStack> listOfStatusStacks);
                    damageParams.attacker.GetStatusEffects(ref listOfStatusStacks);
                    foreach (StatusEffectStack sfxStack in listOfStatusStacks)
                    {
                        sfxStack.State.ModifyVisualDamage(ref visualDamage, damageToApply, damage, damageDealtToHp, damageBlocked + titanSkinSoaked, damageParams.attacker, this);
                    }
                }

                charUI.ApplyStateToUI(this, popupNotificationManager, visualDamage, true, true, damageParams.damageSourceRelic);
                if (damageParams.appliedVfx != null)
                {
                    charUI.ShowEffectVFX(this, damageParams.appliedVfx, damageParams.appliedVfxId);
                }
                if (damageParams.affectedVfx != null)
                {
                    charUI.ShowStatusEffectAffectedVFX(this, damageParams.affectedVfx);
                }
                
                // A Monsters-team unit records the hit as damage taken. A Heroes-team unit records
                // it as damage done, with separate maximums for unit attacks and for spells.
                if(GetTeamType() == Team.Type.Monsters)
                {
                    saveManager.IncrementRunStat(RunStat.StatType.DamageTaken, damageToApply);
                    saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulUnitDamageTaken, damageToApply);
                    saveManager.CheckForNewUnlocks();
                }
                else if(GetTeamType() == Team.Type.Heroes)
                {
                    saveManager.IncrementRunStat(RunStat.StatType.DamageDone, damageToApply);
                    saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulUnitDamageDealt, damageToApply);
                    
                    if (damageParams.attacker != null)
                    {
                        saveManager.SetRunStat(RunStat.StatType.MaxUnitDamageDone, damageToApply);
                        saveManager.IncrementTrackedValueDamageDone(damageParams.attacker, damageToApply);
                    }
                    else if (damageParams.damageSourceCard != null && damageParams.damageSourceCard.GetCardType() == CardType.Spell)
                    {
                        saveManager.SetRunStat(RunStat.StatType.MaxSpellDamageDone, damageToApply);
                    }
                    
                    saveManager.CheckForNewUnlocks();
                }
            }

            if (damageParams.attacker != null)
            {
                yield return damageParams.attacker.Attacking(this, damageToApply, damageDealtToHp, damageBlocked + titanSkinSoaked, damage, damagePreventedByLifeLink, damageParams.damageType, damageParams.damageSourceCard, playerManager);
            }

            // Each coroutine yield can kill this unit, so processing stops as soon as it has
            // finished dying.
            if (this.HasFinishedDying) yield break;
            this.AssertNotDestroyed(DestroyedState.InRemoveList);
            if (Damage.CheckTypeTriggersOnAttackedStatuses(damageParams.damageType))
            {
                yield return this.DoAttackedStatusEffects(damageToApply, damageDealtToHp, damage, damageParams.attacker, damageParams.damageSourceCard, damageParams.damageType);
            }

            if (this.HasFinishedDying) yield break;
            this.AssertNotDestroyed(DestroyedState.InRemoveList);
            // OnHit fires when anything landed, blocked or soaked. A hit reduced to nothing in all
            // three skips OnHit and its status effects. paramInt2 carries the damage type cast to
            // an int.
            if (damageToApply > 0 || damageBlocked > 0 || titanSkinSoaked > 0)
            {
                yield return this.combatManager.QueueAndRunTrigger(this, CharacterTriggerData.Trigger.OnHit, null, true, true, new FireTriggersData
                {
                    paramInt = damageToApply,
                    paramInt2 = (int) damageParams.damageType
                });

                if (this.HasFinishedDying) yield break;
                yield return this.DoOnHitStatusEffects(damageToApply, damageDealtToHp, damage, damageParams.attacker, damageParams.damageSourceCard, damageParams.damageSourceRelic, damageParams.damageType);
            }

            // Death card triggers run, then the queued triggers, before the final death check.
            yield return this.CheckDeathCardTriggers(damageParams.damageSourceCard, damageParams.attacker);

            yield return this.combatManager.RunTriggerQueue();

            if (this.HasFinishedDying) yield break;
            yield return this.CheckForDeath(damageParams.damageSourceCard, damageParams.attacker, false);

            // The Pyre Heart's held-back resurrection heal is applied only after the death check.
            if (extraHpNotUsedForDamageCalculation > 0)
            {
                UpdateHp(extraHpNotUsedForDamageCalculation);
            }
        }
    }

}
