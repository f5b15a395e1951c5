/*
 * Manages a character's single unit ability and computes the damage, death and attack hooks around
 * a hit. The ability lives in PrimaryStateInformation as card data, together with "unit_ability",
 * "cooldown" and sometimes "unit_ability_available" status effects plus the common unit-ability
 * triggers. SetUnitAbility and RemoveUnitAbility wrap an internal add/remove pair and keep a saved
 * previous ability, so one granted by equipment can be undone. Incoming damage is first raised by
 * attacker status effects and the responsible card's traits, clamped at zero, then run through
 * relic adjustments and a fixed chain of defensive status-effect stages. Death handling fires
 * kill, undying, own-death and floor-wide card triggers in that order before draining the trigger
 * queue.
 */
#define LANSALIX_LOGGING_ENABLED

using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed partial class CharacterState : MonoBehaviour, IHasWeakRef<CharacterState> {
    /// <summary>
    /// Builds a fresh CardUpgradeState from the status-effect stacks of only those card upgrades
    /// flagged to skip default status effect notifications. Upgrades without the flag contribute
    /// nothing, so with no flagged upgrade the result carries no stacks. Each stack entry is handed
    /// to AddStatusEffectUpgradeStacks in upgrade order.
    /// </summary>
    private CardUpgradeState GetUpgradeStateForSkippedStatusEffectNotifsFromModifiers(CardStateModifiers equipmentModifiers) {
        var upgradeState = new CardUpgradeState();
        foreach (CardUpgradeState cardUpgradeState in equipmentModifiers.GetCardUpgrades()) {
            if (cardUpgradeState.GetSkipDefaultStatusEffectNotifs()) {
                foreach (StatusEffectStackData statusEffectStackData in cardUpgradeState.GetStatusEffectUpgrades()) {
                    upgradeState.AddStatusEffectUpgradeStacks(statusEffectStackData.statusId, statusEffectStackData.count);
                }
            }
        }
        return upgradeState;
    }

    /// <summary>
    /// Flattens the equipment card's temporary modifiers into one CardUpgradeState. All
    /// additional-HP entries are summed into a single HP value and all additional-damage entries
    /// into attack damage; for example, HP entries 2, -1 and 3 give SetAdditionalHP(4), and an
    /// empty list gives 0. Every status upgrade from every card upgrade is then added by status id.
    /// </summary>
    private CardUpgradeState GetUpgradeStateFromTemporaryModifiers(CardState equipmentCard) {
        CardStateModifiers equipmentModifiers = equipmentCard.GetTemporaryCardStateModifiers();
        var temporaryModifiers = new CardUpgradeState();
        var hpModifierSum = 0;
        foreach (int modifier in equipmentModifiers.GetAdditionalHP()) {
            hpModifierSum += modifier;
        }
        temporaryModifiers.SetAdditionalHP(hpModifierSum);
        var damageModifierSum = 0;
        foreach (int modifier in equipmentModifiers.GetAdditionalDamage()) {
            damageModifierSum += modifier;
        }
        temporaryModifiers.SetAttackDamage(damageModifierSum);
        foreach (CardUpgradeState cardUpgradeState in equipmentModifiers.GetCardUpgrades()) {
            foreach (var statusModifier in cardUpgradeState.GetStatusEffectUpgrades()) {
                temporaryModifiers.AddStatusEffectUpgradeStacks(statusModifier.statusId, statusModifier.count);
            }
        }

        return temporaryModifiers;
    }
    
    /// <summary>
    /// After the destroyed check, charUI goes through GameObjectUtil.OrNull, and the
    /// null-conditional call skips the UI update when that yields null.
    /// </summary>
    public void UpdateCharacterStateUI() {
        AssertNotDestroyed(DestroyedState.Destroyed);

        if (IsDestroyed) {
            return;
        }
        GameObjectUtil.OrNull(charUI)?.ApplyStateToUI(this, popupNotificationManager);
    }

    /// <summary>
    /// Unlike UpdateCharacterStateUI, this calls charUI directly with no null guard, so charUI must
    /// be set while the character is not destroyed.
    /// </summary>
    public void RefreshStatsVisibility() {
        AssertNotDestroyed(DestroyedState.Destroyed);

        if (IsDestroyed) {
            return;
        }

        charUI.RefreshStatsVisibility(this);
    }

    /// <summary>
    /// Outer-train bosses use the boss slide duration; every other character uses the regular
    /// character duration.
    /// </summary>
    public float GetDeathSlideTiming(BalanceData.TimingData timingData) {
        AssertNotDestroyed(DestroyedState.InRemoveList);
        if (IsOuterTrainBoss()) {
            return timingData.BossDeathSlideDuration;
        }
        return timingData.CharacterDeathSlideDuration;
    }

    /// <summary>
    /// Only logs the data error and leaves the field as is; GetUnitAbility already treats such card
    /// data as no ability.
    /// </summary>
    private void ValidateUnitAbility() {
        if (PrimaryStateInformation.unitAbilityCardData != null && !PrimaryStateInformation.unitAbilityCardData.IsUnitAbility()) {
            Log.Error(LogGroups.Gameplay, $"Data error: {PrimaryStateInformation.unitAbilityCardData.name} is assigned to {this} as an ability but its isUnitAbility field wasn't set to true");
        }
    }

    /// <summary>
    /// Goes through GetUnitAbility, so card data not flagged as a unit ability counts as having
    /// none.
    /// </summary>
    public bool HasUnitAbility() { return GetUnitAbility() != null; }
    
    /// <summary>
    /// The equipment flag is reported only while an ability is present; a leftover flag without an
    /// ability reads as false.
    /// </summary>
    public bool GetUnitAbilityIsFromEquipment() {
        if (!HasUnitAbility()) {
            return false;
        }

        return PrimaryStateInformation.isUnitAbilityFromEquipment;
    }

    public CardData GetUnitAbility() {
        if (PrimaryStateInformation.unitAbilityCardData == null || !PrimaryStateInformation.unitAbilityCardData.IsUnitAbility()) {
            return null;
        }

        return PrimaryStateInformation.unitAbilityCardData;
    }

    /// <summary>
    /// The checks run in a fixed priority order and the first match wins. For example, a silenced
    /// character that also has cooldown stacks reports Disabled, not Cooldown.
    /// </summary>
    public UnitAbilityAvailability GetUnitAbilityAvailability(CombatManager combatManager) {
        if (!HasUnitAbility()) {
            return UnitAbilityAvailability.NoAbility;
        }

        if (IsUnitAbilityDisabled()) {
            return UnitAbilityAvailability.Disabled;
        }

        if (HasStatusEffect("cooldown")) {
            return UnitAbilityAvailability.Cooldown;
        }

        // A null combat manager skips the deployment-phase check entirely.
        if (combatManager != null && combatManager.IsPlacementPhase) {
            return UnitAbilityAvailability.DeploymentPhase;
        }

        CardManager cardManager = allGameManagers.GetCardManager();
        // The hand-full block applies only when a card manager exists, the hand is not below its
        // size limit, and the ability card is not allowed to be played with a full hand.
        if (cardManager is { } && !cardManager.GetBelowHandSize() && !GetUnitAbilityCardState().CanBePlayedWhenHandFull()) {
            return UnitAbilityAvailability.HandFull;
        }

        return UnitAbilityAvailability.CanActivate;
    }

    /// <summary>
    /// The UI refreshes only when the flag actually changes. While the flag is true,
    /// IsUnitAbilityDisabled makes availability report Disabled until it is set back to false.
    /// </summary>
    public void SetUnitAbilityResolving(bool isResolving) {
        if (PrimaryStateInformation.isUnitAbilityResolving != isResolving) {
            PrimaryStateInformation.isUnitAbilityResolving = isResolving;
            charUI.RefreshUnitAbilityUI(this);
        }
    }
    
    /// <summary>
    /// Any one of three conditions disables the ability: it is currently resolving, the character
    /// has a silenced or muted status, or any owned relic carries an
    /// IDisableUnitAbilitiesRelicEffect. The relic scan returns at the first match.
    /// </summary>
    private bool IsUnitAbilityDisabled() {
        if (PrimaryStateInformation.isUnitAbilityResolving) {
            return true;
        }

        if (HasStatusEffect("silenced") || HasStatusEffect("muted")) {
            return true;
        }

        foreach (var relicState in saveManager.GetAllRelics()) {
            foreach (var relicEffect in relicState.GetEffects()) {
                if (relicEffect is IDisableUnitAbilitiesRelicEffect) {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Passes the character's own combatManager field, so deployment-phase gating depends on that
    /// field being set.
    /// </summary>
    public bool CanActivateUnitAbility() {
        return GetUnitAbilityAvailability(combatManager) == UnitAbilityAvailability.CanActivate;
    }

    /// <summary>
    /// Returns false only when an ability exists, it cannot target other floors, and the
    /// character's current room differs from roomIndex. With no ability the answer is true.
    /// </summary>
    public bool CanTargetUnitAbilityInRoom(int roomIndex) {
        CardData unitAbility = GetUnitAbility();
        if (unitAbility != null && !unitAbility.CanAbilityTargetOtherFloors()) {
            if (GetCurrentRoomIndex() != roomIndex) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The card state comes from a shared cache keyed on the ability card data along with the relic
    /// and save managers, so callers get the cached instance rather than a new one per call.
    /// </summary>
    public CardState GetUnitAbilityCardState() {
        if (GetUnitAbility() == null) {
            return null;
        }
        return UnitOrRoomAbilityCardStateCache.Instance.Get(GetUnitAbility(), relicManager, saveManager);
    }

    /// <summary>
    /// Short-circuit evaluation means PlayAnyCard is called only after availability passes. The
    /// result is true only when both the check and the play succeed.
    /// </summary>
    public bool ActivateUnitAbility(CardManager cardManager) {
        if (CanActivateUnitAbility() && cardManager.PlayAnyCard(GetUnitAbilityCardState(), out _, this,
                null, false, false, true, this, null, -1)) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// ActivateUnitAbility checks availability again after FocusRoom, so a state change during the
    /// focus still prevents the play; its boolean result is discarded here.
    /// </summary>
    public IEnumerator ActivateUnitAbilityCoroutine(CardManager cardManager) {
        if (CanActivateUnitAbility()) {
            yield return FocusRoom();
            ActivateUnitAbility(cardManager);
        }
    }

    /// <summary>
    /// Null or non-ability data is rejected with a warning. An equipment-granted ability is ignored
    /// when the source character data prevents abilities from equipment.
    /// </summary>
    public IEnumerator SetUnitAbility(CardData unitAbilityToAdd, bool isFromEquipment = false) {
        if (unitAbilityToAdd == null || !unitAbilityToAdd.IsUnitAbility()) {
            Log.Warning(LogGroups.Gameplay, $"CharacterState.SetUnitAbility didn't set ability because it's not marked as an ability [DDI] {unitAbilityToAdd?.name}");
            yield break;
        }

        CharacterData sourceCharacterData = GetSourceCharacterData();
        if (isFromEquipment && sourceCharacterData != null && sourceCharacterData.GetPreventAblitiesFromEquipment()) {
            yield break;
        }

        // Because a second equipment ability does not overwrite the saved one, the base ability
        // survives stacked equipment. For example, with base A, equipping B saves A; equipping C
        // over B keeps A saved; removing C then restores A.
        if (!isFromEquipment) {
            // clear whatever equipment ability was there before
            PrimaryStateInformation.prevUnitAbilityCardData = null;
        } else if(!PrimaryStateInformation.isUnitAbilityFromEquipment) {
            // save the old unit ability
            PrimaryStateInformation.prevUnitAbilityCardData = PrimaryStateInformation.unitAbilityCardData;
        }

        // The old ability must be fully removed first because AddUnitAbilityInternal refuses to
        // add while card data is still stored. The new ability starts at its spawn cooldown.
        if (HasUnitAbility()) {
            yield return RemoveUnitAbilityInternal();
        }
        AddUnitAbilityInternal(unitAbilityToAdd, unitAbilityToAdd.GetCooldownAtSpawn());
        // The equipment flag is set after the add, so RemoveUnitAbility later knows whether to
        // restore the saved ability.
        PrimaryStateInformation.isUnitAbilityFromEquipment = isFromEquipment;
        
        if (!this.PreviewMode) {
            this.combatManager.characterAbilityChangedSignal?.Dispatch(this);
        }
    }
    /// <summary>
    /// Removes the current ability, forwarding permanent so its ID is recorded as disabled in the
    /// save. A saved prior ability is restored only when the removed one came from equipment, and
    /// the restored ability starts at its after-activation cooldown rather than its spawn cooldown.
    /// </summary>
    public IEnumerator RemoveUnitAbility(bool permanent = false) {
        if (!HasUnitAbility()) {
            yield break;
        }
        yield return RemoveUnitAbilityInternal(permanent);
        
        if (PrimaryStateInformation.isUnitAbilityFromEquipment && PrimaryStateInformation.prevUnitAbilityCardData != null) {
            // restore the old one
            AddUnitAbilityInternal(PrimaryStateInformation.prevUnitAbilityCardData,
                PrimaryStateInformation.prevUnitAbilityCardData.GetCooldownAfterActivated());
        }

        // Both fields are cleared even when nothing was restored, so a saved ability cannot
        // resurface on a later removal. A restored ability is then treated as a base ability.
        PrimaryStateInformation.prevUnitAbilityCardData = null;
        PrimaryStateInformation.isUnitAbilityFromEquipment = false;

        if (!PreviewMode) {
            combatManager.characterAbilityChangedSignal?.Dispatch(this);
        }
    }

    /// <summary>
    /// Removes the unit ability only when it is the given one, so an ability that an upgrade did
    /// not replace stays.
    /// </summary>
    public IEnumerator RemoveAbility(CardData unitAbility) {
        // A null argument matches when no ability is stored, and RemoveUnitAbility then returns at
        // once.
        if (PrimaryStateInformation.unitAbilityCardData == unitAbility) {
            yield return RemoveUnitAbility();
        }
    }

    /// <summary>
    /// Starts the non-permanent removal as a coroutine on this MonoBehaviour and returns
    /// immediately, so the removal completes over later frames.
    /// </summary>
    public void RemoveAbilityCard() {
        StartCoroutine(RemoveUnitAbility());
    }

    /// <summary>
    /// Refuses to add when card data is already stored, so callers must remove the old ability
    /// first. Both cooldown lengths are recorded from the card, while the live cooldown stacks use
    /// cooldownToSet, which callers pass as either the spawn or the after-activation value.
    /// </summary>
    private void AddUnitAbilityInternal(CardData unitAbilityToAdd, int cooldownToSet) {
        if (unitAbilityToAdd == null || !unitAbilityToAdd.IsUnitAbility()) {
            Log.Warning(LogGroups.Gameplay, $"CharacterState.AddUnitAbility didn't add ability because it's not marked as an ability [DDI] {unitAbilityToAdd?.name}");
            return;
        }

        if (PrimaryStateInformation.unitAbilityCardData != null) {
            Log.Warning(LogGroups.Gameplay, $"CharacterState.AddUnitAbility didn't add ability because it already has an ablity [DDI] old {PrimaryStateInformation.unitAbilityCardData.name}, new {unitAbilityToAdd.name}");
            return;
        }

        PrimaryStateInformation.cooldown = unitAbilityToAdd.GetCooldownAfterActivated();
        PrimaryStateInformation.cooldownAtSpawn = unitAbilityToAdd.GetCooldownAtSpawn();
        PrimaryStateInformation.unitAbilityCardData = unitAbilityToAdd;

        AddStatusEffect("unit_ability", 1);
        var addStatusEffectParams = new AddStatusEffectParams {
            overrideImmunity = true,
        };
        // The cooldown is added with overrideImmunity set, so it is applied even where the
        // character's immunities would otherwise block it.
        AddStatusEffect("cooldown", cooldownToSet, addStatusEffectParams);
        // With zero cooldown the ability is usable immediately, and one stack of the availability
        // marker is added.
        if (cooldownToSet == 0) {
            AddStatusEffect("unit_ability_available", 1);
        }
        
        // The common unit-ability triggers are registered under the common id, which
        // RemoveUnitAbilityInternal uses to remove the same triggers.
        foreach (var triggerData in combatManager.GetUnitAbilityCommonData().GetCommonTriggers()) {
            AddTrigger(triggerData, combatManager.GetUnitAbilityCommonData().GetCommonId(), false);
        }
        
        charUI.AddAbility(this);
    }
    /// <summary>
    /// Undoes AddUnitAbilityInternal by removing the three ability statuses and the common
    /// triggers, waiting on each trigger removal in turn. The charUI removal runs only when
    /// updateCharacterUI is true.
    /// </summary>
    private IEnumerator RemoveUnitAbilityInternal(bool permanent = false, bool updateCharacterUI = false) {
        RemoveStatusEffect("unit_ability");
        RemoveStatusEffect("unit_ability_available");
        RemoveStatusEffect("cooldown");

        foreach (var triggerData in combatManager.GetUnitAbilityCommonData().GetCommonTriggers()) {
            yield return RemoveTrigger(triggerData, combatManager.GetUnitAbilityCommonData().GetCommonId());
        }

        if (permanent && PrimaryStateInformation.unitAbilityCardData != null) {
            saveManager.SetAbilityPermanentlyDisabled(PrimaryStateInformation.unitAbilityCardData.GetID());
        }
        
        PrimaryStateInformation.cooldown = 0;
        PrimaryStateInformation.cooldownAtSpawn = 0;
        PrimaryStateInformation.unitAbilityCardData = null;
        if (updateCharacterUI) {
            charUI.RemoveAbility(this);
        }
    }

    /// <summary>
    /// Destroyed access is enabled only for the duration of the trigger. Triggers fire only for
    /// damage types compatible with on-attacking triggers and never when a character hits itself.
    /// </summary>
    private IEnumerator AttackingBeforeDamage(CharacterState attackedCharacter, Damage.Type damageType) {
        SetAllowDestroyedAccess(true);

        if (Damage.CheckTypeCompatibleWithOnAttackingTrigger(damageType) && attackedCharacter != this) {
            yield return combatManager.QueueAndRunTrigger(this, CharacterTriggerData.Trigger.OnAttackingBeforeDamage, null, true, true,
                new FireTriggersData { overrideTargetCharacter = attackedCharacter });
        }

        SetAllowDestroyedAccess(false);
    }

    /// <summary>
    /// Plays the attack sound and fires OnAttacking. If the target is then dead, it runs the slay
    /// chatter and OnKill, and finally the post-attacking status effects with the damage figures
    /// the caller computed.
    /// </summary>
    private IEnumerator Attacking(CharacterState attackedCharacter, int damage, int damageSustained, int damageBlocked, int unmodifiedDamage, int damagePreventedByLifeLink, Damage.Type damageType, CardState damageSourceCard, PlayerManager playerManager) {
        Log.Info(LogGroups.Gameplay, $"Character {this} attacking {(attackedCharacter != null ? attackedCharacter.ToString() : "NONE")}");
        AssertNotDestroyed(DestroyedState.Destroyed);

        PlayCharacterSound("Combat_Attack");

        SetAllowDestroyedAccess(true);
        if (Damage.CheckTypeCompatibleWithOnAttackingTrigger(damageType) && attackedCharacter != this) {
            yield return combatManager.QueueAndRunTrigger(this, CharacterTriggerData.Trigger.OnAttacking, null, true, true,
                new FireTriggersData { overrideTargetCharacter = attackedCharacter });
        }
        SetAllowDestroyedAccess(false);
        
        // Checked again because the OnAttacking trigger may have destroyed this character; the
        // IsDestroyed guards below skip the kill and post-attack steps in that case.
        AssertNotDestroyed(DestroyedState.Destroyed);

        if (!IsDestroyed && attackedCharacter != null && attackedCharacter.IsDead) {
            combatManager.Chatter.CharacterSlayed(this);
            yield return combatManager.QueueAndRunTrigger(this, CharacterTriggerData.Trigger.OnKill,
                attackedCharacter);
        }

        if (!IsDestroyed) {
            yield return DoPostAttackingStatusEffects(damage, damageSustained, damageBlocked, unmodifiedDamage, damagePreventedByLifeLink, attackedCharacter, damageType, damageSourceCard, playerManager);
        }
    }

    /// <summary>
    /// Thresholds are checked from largest to smallest. For example, with bucket minimums of, say,
    /// 10, 5 and 2, a hit of 7 gives Medium. The Boss shake applies only to an outer-train boss
    /// whose positive damage falls below the small threshold.
    /// </summary>
    private DamageShake GetDamageShake(int damage) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        DamageShake damageShake = DamageShake.NONE;
        if (damage >= GetBalanceData().GetAnimationTimingData().damageShakeLargeBucketMin) {
            damageShake = DamageShake.Large;
        } else if (damage >= GetBalanceData().GetAnimationTimingData().damageShakeMediumBucketMin) {
            damageShake = DamageShake.Medium;
        } else if (damage >= GetBalanceData().GetAnimationTimingData().damageShakeSmallBucketMin) {
            damageShake = DamageShake.Small;
        } else if (IsOuterTrainBoss() && damage > 0) {
            damageShake = DamageShake.Boss;
        }

        return damageShake;
    }
    
    /// <summary>
    /// Does nothing in preview mode or without a popup manager. The relic icon is attached only
    /// when a relic is given.
    /// </summary>
    public void ShowNotification(string message, PopupNotificationUI.Source source = PopupNotificationUI.Source.General, RelicState sourceRelicState = null) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (PreviewMode) {
            return;
        }
        var notificationData = new PopupNotificationUI.NotificationData {
            text = message,
            source = source,
            colorType = ColorDisplayData.ColorType.Default,
            sprite = sourceRelicState?.GetIcon(),
            outerTrainBoss = IsOuterTrainBoss(),
        };
        if (popupNotificationManager != null) {
            popupNotificationManager.ShowNotification(notificationData, GetCharacterUI());
        }
    }
    
    /// <summary>
    /// Only characters with a boss state pick actions. For others this and DecideNextAction do
    /// nothing, GetNextBossAction returns null, and PerformBossAction ends at once.
    /// </summary>
    public void DecideInitialAction(RoomManager roomManager) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (bossState != null) {
            bossState.DecideInitialAction(roomManager);
        }
    }

    public void DecideNextAction(RoomManager roomManager) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (bossState != null) {
            bossState.DecideNextAction(roomManager);
        }
    }

    public BossActionState GetNextBossAction() {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (bossState == null) {
            return null;
        }
        
        return bossState.GetNextBossAction();
    }

    public IEnumerator PerformBossAction() {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (bossState == null) {
            yield break;
        }

        yield return bossState.PerformBossAction(this, combatManager, GetSpawnerCard());
    }
    
    /// <summary>
    /// Marks the character as sacrificed and sets HP to 0 before any trigger, so the death checks
    /// below see it at zero HP. The attacker's OnKill runs before the death card triggers, then the
    /// death check, then removal of dead characters, with ignoreTriggers and doNotFullyRemove
    /// forwarded.
    /// </summary>
    public IEnumerator Sacrifice(CardState damageSourceCard = null, bool ignoreTriggers = false, bool doNotFullyRemove = false, CharacterState attacker = null) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        IsSacrifice = true;

        UpdateHp(0);

        SacrificeCard = damageSourceCard;
        TargetHelper.SetLastSacrificedCharacter(this);

        if (attacker != null) {
            yield return combatManager.QueueAndRunTrigger(attacker, CharacterTriggerData.Trigger.OnKill, this);
        }

        yield return CheckDeathCardTriggers(damageSourceCard, attacker, ignoreTriggers);
        yield return CheckForDeath(damageSourceCard, attacker, true);

        AssertNotDestroyed(DestroyedState.Destroyed);

        yield return combatManager.RemoveDeadCharacters(ignoreTriggers: ignoreTriggers, doNotFullyRemove: doNotFullyRemove);
    }

    /// <summary>
    /// Synchronous version of the damage pipeline: bonus damage, a clamp at zero, then the
    /// defensive stages. For example, 5 base damage with an attacker effect of -7 becomes -2, is
    /// clamped to 0, and only then meets the defensive stages.
    /// </summary>
    public int GetDamageToTarget(int damage, CharacterState attacker, CardState damageSourceCard, out int visualDamage, Damage.Type damageType = Damage.Type.Default) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        int resultingDamage = CalcBonusDamage(attacker, damageSourceCard, damage, damageType);
        resultingDamage = Mathf.Max(0, resultingDamage);

        resultingDamage = CalcAttackedDamage(resultingDamage, attacker, damageSourceCard, damageType, out visualDamage);

        return resultingDamage;
    }
    
    /// <summary>
    /// Coroutine version that also carries the source relic and the resolution flag. Because a
    /// coroutine cannot return values, results reach the caller through the optional callback as
    /// visual damage, resulting damage, blocked, titan-skin soaked, and prevented by life link.
    /// </summary>
    public IEnumerator DoGetDamageToTarget(int damage, CharacterState attacker, CardState damageSourceCard,
        RelicState damageSourceRelic, bool damageSourceCardFinishingResolution, Damage.Type damageType = Damage.Type.Default,
          System.Action<int, int, int, int, int> getVisualAndResultingDamage = null) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        int resultingDamage = CalcBonusDamage(attacker, damageSourceCard, damage, damageType);
        resultingDamage = Mathf.Max(0, resultingDamage);

        int visualDamage = 0;
        int blockedDamage = 0;
        int titanSkinSoaked = 0;
        int damagePreventedByLifeLink = 0;

        // The lambda copies all five results into the locals so the pyre heart step and the final
        // callback can use them.
        yield return DoCalcAttackedDamage(resultingDamage, attacker, damageSourceCard, damageSourceRelic,
            damageSourceCardFinishingResolution, damageType, (vDmg, dmg, dmgBlocked, dmgTitanSkinSoaked, dmgPreventedByLifeLink) => {
                    AssertNotDestroyed(DestroyedState.InRemoveList);
                                    visualDamage = vDmg;
                                    resultingDamage = dmg;
                                    blockedDamage = dmgBlocked;
                                    titanSkinSoaked = dmgTitanSkinSoaked;
                                    damagePreventedByLifeLink = dmgPreventedByLifeLink;
                });

        // For the pyre heart, tower damage-taken relic effects rewrite the result and the visual
        // damage is forced to match it, replacing any separate visual value from the defensive
        // stages.
        if (IsPyreHeart()) {
            RelicEffectParams damageTakenParams = new RelicEffectParams {
                relicManager = relicManager,
                saveManager = saveManager
            };
            resultingDamage = relicManager.ApplyTowerDamageTakenModifiedRelicEffects(resultingDamage, damageTakenParams);
            visualDamage = resultingDamage;
        }

        getVisualAndResultingDamage?.Invoke(visualDamage, resultingDamage, blockedDamage, titanSkinSoaked, damagePreventedByLifeLink);
    }

    /// <summary>
    /// Applies the attacker's pre-attacking status effects only when there is an attacker, then
    /// passes the damage through each trait of the responsible card in order. For example, 4 damage
    /// raised to 6 by a status, then doubled by a trait, yields 12.
    /// </summary>
    private int CalcBonusDamage(CharacterState attacker, CardState damageSourceCard, int damage, Damage.Type damageType) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if(attacker != null) {
            damage = CalcAttackerDamage(damage, attacker, damageType);
        }

        CardState responsibleCard = CombatManager.GetResponsibleCard(attacker, damageSourceCard);
        if (responsibleCard != null) {
            IEnumerable<CardTraitState> traits = responsibleCard.GetTraitStates();
            if (traits != null) {
                var applyingDamageParams = new CardTraitState.ApplyingDamageParameters {
                    damage = damage, damageType = damageType, attacker = attacker, targetCharacter = this,
                    damageSourceCard = damageSourceCard
                };

                foreach (var traitState in traits) {
                    // The one parameter object is reused, so damage is refreshed before each trait
                    // and every trait sees the previous trait's output.
                    applyingDamageParams.damage = damage;
                    damage = traitState.OnApplyingDamage(applyingDamageParams, allGameManagers.GetCoreManagers());
                }
            }
        }

        return damage;
    }

    /// <summary>
    /// Notifies each trait of the responsible card after damage lands, waiting for each in turn.
    /// The target is passed in explicitly. Nothing happens when there is no responsible card or its
    /// traits are null.
    /// </summary>
    private IEnumerator DoNotifyDamageWasApplied(CharacterState attacker, CardState damageSourceCard, CharacterState attacked, int damage,
        int damageBlocked, int titanSkinSoaked, int damagePreventedByLifeLink, Damage.Type damageType) {
        CardState responsibleCard = CombatManager.GetResponsibleCard(attacker, damageSourceCard);
        if (responsibleCard != null) {
            IEnumerable<CardTraitState> traits = responsibleCard.GetTraitStates();
            if (traits != null) {
                var damageParams = new CardTraitState.ApplyingDamageParameters {
                    damage = damage, damageBlocked = damageBlocked, titanSkinSoaked = titanSkinSoaked,
                    damagePreventedByLifeLink = damagePreventedByLifeLink, damageType = damageType, attacker = attacker,
                    damageSourceCard = damageSourceCard, targetCharacter = attacked
                };

                foreach (var traitState in traits) {
                    yield return traitState.OnDamageWasApplied(damageParams, allGameManagers.GetCoreManagers());
                }
            }
        }
    }

    /// <summary>
    /// Does work only when the character is dead and triggers are not ignored. For OnKill, the
    /// damage source card takes precedence over the attacker's spawner card. Undying stacks lead to
    /// a revive; otherwise enchantments are updated.
    /// </summary>
    public IEnumerator CheckDeathCardTriggers(CardState damageSourceCard, CharacterState attacker, bool ignoreTriggers = false) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        if (IsDead && !ignoreTriggers) {

            CardState attackerPlayedCard = null;
            if (damageSourceCard != null) {
                attackerPlayedCard = damageSourceCard;
            } else if (attacker != null) {
                attackerPlayedCard = attacker.spawnerCard;
            }

            if (GetStatusEffectStacks("undying") > 0) {
                yield return ReviveFromUndyingStatus(damageSourceCard, attacker);
            } else {
                TryUpdateEnchantments();
            }

            if (attackerPlayedCard != null) {
                yield return combatManager.ApplyCardTriggers(CardTriggerType.OnKill, attackerPlayedCard, false, -1, false, attacker, this);
            }

            AssertNotDestroyed(DestroyedState.InRemoveList);

            CardState selfPlayedCard = this.spawnerCard;
            if (selfPlayedCard != null) {
                bool triggersFired = false;
                
                int triggerCount =
                    GetTriggerFireCount(
                        CardTriggerTypeMethods.GetAssociatedCharacterTrigger(CardTriggerType.OnMonsterDeath).Value);

                // The own-death triggers run once per fire count. triggersFired is set by the
                // callback when a trigger fires, and because it stays set, the notification shows
                // on that iteration and on each later one.
                for (int i = 0; i < triggerCount; i++) {
                    yield return combatManager.ApplyCardTriggers(CardTriggerType.OnMonsterDeath, selfPlayedCard, false,
                        -1, true, null, null, () => { triggersFired = true; });

                    if (triggersFired && !PreviewMode) {
                        var notifString = GetBalanceData().GetStatusEffectsDisplayData()
                            .GetNotificationTriggeredKey(CardTriggerTypeMethods
                                .GetAssociatedCharacterTrigger(CardTriggerType.OnMonsterDeath).Value).Localize();
                        ShowNotification(notifString, PopupNotificationUI.Source.Trigger);
                    }
                }
            }

            AssertNotDestroyed(DestroyedState.InRemoveList);

            // Floor-wide triggers need both a spawn point and a current room. Heroes fire the
            // hero-death trigger and monsters the monster-death trigger, then every unit fires the
            // any-unit trigger for that room index.
            if (GetSpawnPoint(false) != null && GetCurrentRoom(false) != null) {
                int roomIndex = GetCurrentRoom(false).GetRoomIndex();
                if (GetTeamType() == Team.Type.Heroes) {
                    yield return combatManager.ApplyCardTriggers(CardTriggerType.OnAnyHeroDeathOnFloor, null, true,
                        roomIndex, true, null, this);
                } else if (GetTeamType() == Team.Type.Monsters) {
                    yield return combatManager.ApplyCardTriggers(CardTriggerType.OnAnyMonsterDeathOnFloor, null, true,
                        roomIndex, true, null, this);
                }

                AssertNotDestroyed(DestroyedState.InRemoveList);

                yield return combatManager.ApplyCardTriggers(CardTriggerType.OnAnyUnitDeathOnFloor, null, true,
                    roomIndex, true, null, this);
            }

            // Drains the queued triggers so their effects complete before the caller continues.
            yield return combatManager.RunTriggerQueue();
        }
    }
    
    /// <summary>
    /// Runs the OnAttacked status stage on this character; the output parameters are not read
    /// afterwards.
    /// </summary>
    private IEnumerator DoAttackedStatusEffects(int damage, int damageSustained, int unmodifiedDamage, CharacterState attacker, CardState damageSourceCard, Damage.Type damageType) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        StatusEffectState.InputTriggerParams inputParams = new StatusEffectState.InputTriggerParams {
            damage = damage,
            damageSustained = damageSustained,
            unmodifiedDamage = unmodifiedDamage,
            attacker = attacker,
            damageSourceCard = damageSourceCard,
            damageType = damageType,
            attacked = this
        };
        var outputParams = new StatusEffectState.OutputTriggerParams();
        yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnAttacked, this,
            inputParams, outputParams);
    }
    
    /// <summary>
    /// Same as the attacked stage but runs OnHit and also passes the source relic.
    /// </summary>
    private IEnumerator DoOnHitStatusEffects(int damage, int damageSustained, int unmodifiedDamage, CharacterState attacker, CardState damageSourceCard, RelicState damageSourceRelic, Damage.Type damageType) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        StatusEffectState.InputTriggerParams inputParams = new StatusEffectState.InputTriggerParams {
            damage = damage,
            damageSustained = damageSustained,
            unmodifiedDamage = unmodifiedDamage,
            attacker = attacker,
            damageSourceCard = damageSourceCard,
            damageSourceRelic = damageSourceRelic,
            damageType = damageType,
            attacked = this
        };
        var outputParams = new StatusEffectState.OutputTriggerParams();
        yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnHit, this,
            inputParams, outputParams);
    }
    
    /// <summary>
    /// Runs OnPostAttacking with this character as attacker, including the blocked and
    /// life-link-prevented amounts that the other stages do not pass.
    /// </summary>
    private IEnumerator DoPostAttackingStatusEffects(int damage, int damageSustained, int damageBlocked, int unmodifiedDamage, int damagePreventedByLifeLink, CharacterState attacked,
        Damage.Type damageType, CardState damageSourceCard, PlayerManager playerManager) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        StatusEffectState.InputTriggerParams inputParams = new StatusEffectState.InputTriggerParams {
            damage = damage,
            damageSustained = damageSustained,
            damageBlocked = damageBlocked,
            unmodifiedDamage = unmodifiedDamage,
            attacker = this,
            damageType = damageType,
            attacked = attacked,
            damageSourceCard = damageSourceCard,
            damagePreventedByLifeLink = damagePreventedByLifeLink
        };
        var outputParams = new StatusEffectState.OutputTriggerParams {
        };
        yield return
            statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPostAttacking, this, inputParams,
                outputParams);
    }
    
    /// <summary>
    /// Runs the OnHealed stage without a destroyed assertion, passing the heal amount, its source
    /// card and whether triggers may fire.
    /// </summary>
    private IEnumerator DoHealedStatusEffects(int healAmount, bool canFireTriggers, CardState healSourceCard) {
        StatusEffectState.InputTriggerParams inputParams = new StatusEffectState.InputTriggerParams {
            heal = healAmount,
            healSourceCard = healSourceCard,
            healTarget = this,
            canFireTriggers = canFireTriggers
        };
        var outputParams = new StatusEffectState.OutputTriggerParams {
        };
        yield return
            statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnHealed, this, inputParams,
                outputParams);
    }
    
    /// <summary>
    /// A test pass of the attacker's OnPreAttacking statuses. Output damage is seeded with the
    /// input, so the damage is unchanged when no effect applies.
    /// </summary>
    private int CalcAttackerDamage(int damage, CharacterState attacker, Damage.Type damageType) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        StatusEffectState.InputTriggerParams inputParams = new StatusEffectState.InputTriggerParams {
            damage = damage,
            attacker = attacker,
            damageType = damageType,
            attacked = this
        };
        var outputParams = new StatusEffectState.OutputTriggerParams {
            damage = damage
        };
        statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnPreAttacking, attacker,
            inputParams, outputParams);

        return outputParams.damage;
    }

    /// <summary>
    /// Each stage reads and rewrites outputParams.damage, so the order is significant: relic
    /// adjustment first, then seven status stages from flat increase through life link, then a
    /// second relic adjustment and the untouchable check. Visual damage is read from the final
    /// output.
    /// </summary>
    private int CalcAttackedDamage(int damage, CharacterState attacker, CardState damageSourceCard, Damage.Type damageType, out int visualDamage) {
        AssertNotDestroyed(DestroyedState.InRemoveList);

        StatusEffectState.InputTriggerParams inputParams = new StatusEffectState.InputTriggerParams {
            damage = damage,
            attacker = attacker,
            damageSourceCard = damageSourceCard,
            damageType = damageType,
            attacked = this
        };
        var outputParams = new StatusEffectState.OutputTriggerParams {
            damage = damage
        };
        relicManager.ApplyDamageAdjustmentBeforeStatusEffects(inputParams, outputParams);

        statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnPreFlatDamageIncrease, this, inputParams, outputParams);
        statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnPreAttackedSpellShield, this, inputParams, outputParams);
        statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnPreAttackedDamageShield, this, inputParams, outputParams);
        statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnPreAttacked, this, inputParams, outputParams);
        statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnPreAttackedArmor, this, inputParams, outputParams);
        statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnPreAttackedFragile, this, inputParams, outputParams);
        statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnPreAttackedLifeLink, this, inputParams, outputParams);

        relicManager.ApplyDamageAdjustmentAfterStatusEffects(inputParams, outputParams);
        // Runs last, after every relic and status adjustment to the damage.
        HandleUntouchableDamagePrevention(outputParams);

        visualDamage = outputParams.GetVisualDamage();
        return outputParams.damage;
    }
}
