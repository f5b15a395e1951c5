/*
 * Manages a combat unit's stats, lifecycle flags, spawn placement and equipment, mostly by reading
 * and writing PrimaryStateInformation, the shared record that holds HP, attack, cooldown, flags
 * and the equipped card list. At spawn, GetInitialUnitAbility picks the ability card.
 * SetupStartingStatusEffects then gathers the starting stacks and applies them through
 * AddStatusEffectStacks, which is the path RemoveStatusEffectStacks reverses. Attack queries check
 * status overrides first, then add buffs, room modifiers and relic bonuses. Equipment is attached
 * through AddEquipment or SetupGraftedEquipment and detached through RemoveEquipment, and callers
 * must run these coroutines to completion for the upgrades to be applied or removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Loading;
using UnityEngine;
using UnityEngine.Events;

public sealed partial class CharacterState : global::UnityEngine.MonoBehaviour, IHasWeakRef<global::CharacterState>
{
    /// <summary>
    /// Picks the unit ability for a spawn. It starts from the character's own ability unless the
    /// spawner card is purified, then lets each permanent upgrade and then each temporary upgrade
    /// override it. An upgrade with the do-not-replace flag only fills an empty slot, and the last
    /// qualifying upgrade wins. Example: base ability A, replaceable permanent upgrade B, and
    /// temporary upgrade C flagged do-not-replace. res becomes B, C is skipped because res is
    /// already non-null, and the result is B with isTemporaryUpgrade false.
    /// </summary>
    public static CardData GetInitialUnitAbility(CharacterData characterData, CardState spawnerCard, out bool isTemporaryUpgrade)
    {
        // A purified spawner card discards the character's built-in ability, so res can start null
        // and only an upgrade can then supply an ability.
        CardData res = ((spawnerCard == null || !spawnerCard.IsPurified) ? characterData.GetUnitAbilityCardData() : null);
        isTemporaryUpgrade = false;
        if (spawnerCard != null)
        {
            foreach (CardUpgradeState cardUpgradeState in spawnerCard.GetCardStateModifiers().GetCardUpgrades())
            {
                CardData unitAbilityUpgrade = cardUpgradeState.GetUnitAbilityUpgrade();
                if (unitAbilityUpgrade != null && (res == null || !cardUpgradeState.GetDoNotReplaceExistingUnitAbility()))
                {
                    res = cardUpgradeState.GetUnitAbilityUpgrade();
                }
            }
            // Temporary upgrades are scanned after permanent ones, so a replaceable temporary
            // upgrade takes precedence over any permanent one.
            using (List<CardUpgradeState>.Enumerator enumerator = spawnerCard.GetTemporaryCardStateModifiers().GetCardUpgrades().GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    CardUpgradeState cardUpgradeState = enumerator.Current;
                    CardData unitAbilityUpgrade = cardUpgradeState.GetUnitAbilityUpgrade();
                    if (unitAbilityUpgrade != null && (res == null || !cardUpgradeState.GetDoNotReplaceExistingUnitAbility()))
                    {
                        // Set only when a temporary upgrade actually becomes res. Every later
                        // candidate is also temporary, so the flag stays accurate for the final
                        // winner.
                        isTemporaryUpgrade = true;
                        res = cardUpgradeState.GetUnitAbilityUpgrade();
                    }
                }
            }
        }
        return res;
    }

    /// <summary>
    /// Builds a trigger state from data and appends it to this character's trigger list. Preview
    /// units skip this entirely, so they never gain triggers. When sourceEquipment is given, Setup
    /// is told the trigger comes from equipment and every effect of the new trigger is bound to
    /// that card.
    /// </summary>
    private void AddNewCharacterTriggerState(CharacterTriggerData triggerData, string id = "", bool forceTooltipHidden = false, CardState sourceEquipment = null, bool suppressTriggerNotificationOverride = false)
    {
        if (this.PreviewMode)
        {
            return;
        }
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        CharacterTriggerState characterTriggerState = new CharacterTriggerState();
        characterTriggerState.Setup(triggerData, this.teamType, this.saveManager, suppressTriggerNotificationOverride, sourceEquipment != null);
        characterTriggerState.triggerId = id;
        if (sourceEquipment != null)
        {
            foreach (CardEffectState cardEffectState in characterTriggerState.GetEffectStates())
            {
                cardEffectState.BindToParentEquipment(sourceEquipment);
            }
        }
        // Only called when true, so a false argument leaves whatever visibility Setup chose.
        if (forceTooltipHidden)
        {
            characterTriggerState.SetHideTriggerTooltip(forceTooltipHidden);
        }
        this.triggers.Add(characterTriggerState);
        // Adding a deathwish trigger makes the room manager recompute its deathwish state. When
        // roomManager is null, no recompute happens.
        if (this.roomManager != null && characterTriggerState.GetTrigger() == CharacterTriggerData.Trigger.OnDeathwish)
        {
            this.roomManager.UpdateDeathwish();
        }
    }

    /// <summary>
    /// Applies a batch of signed stack counts. A positive count adds stacks, a negative count
    /// removes its absolute value, and zero does nothing. Doubling needs all three: applyDuality
    /// requested, the character has duality, and the status is one duality affects. Example with
    /// duality: count 3 adds 6 stacks, and count -2 becomes -4 and removes 4.
    /// </summary>
    private void AddStatusEffectStacks(IEnumerable<StatusEffectStackData> statusEffectStacks, bool fromSpawn = true, bool ignoreTriggeringCharacter = false, bool applyDuality = false, bool skipDefaultStatusEffectNotifs = false)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        if (statusEffectStacks != null)
        {
            // One params object is shared by every entry in the batch, and sourceIsHero reflects
            // this character's own team.
            CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams
            {
                spawnEffect = fromSpawn,
                sourceIsHero = (this.GetTeamType() == Team.Type.Heroes)
            };
            // Duality is checked once, before any entry in the batch is applied.
            bool hasDuality = CharacterHasDuality(this);
            foreach (StatusEffectStackData statusEffectStackData in statusEffectStacks)
            {
                int count = statusEffectStackData.count;
                if (applyDuality && hasDuality && IsStatusEffectedByDuality(statusEffectStackData.statusId))
                {
                    count *= 2;
                }
                if (count > 0)
                {
                    // With ignoreTriggeringCharacter the triggering character is passed as null
                    // instead of this unit.
                    this.AddStatusEffect(statusEffectStackData.statusId, count, addStatusEffectParams, ignoreTriggeringCharacter ? null : this, true, false, true, statusEffectStackData.fromPermanentUpgrade, skipDefaultStatusEffectNotifs);
                }
                else if (statusEffectStackData.count < 0)
                {
                    // The sign test reads the raw count while the amount uses the possibly doubled
                    // count, so a doubled -2 removes 4.
                    this.RemoveStatusEffect(statusEffectStackData.statusId, Mathf.Abs(count), true);
                }
            }
        }
    }

    /// <summary>
    /// Undoes AddStatusEffectStacks for the same batch: added stacks are removed and removed
    /// stacks are given back, doubled the same way under duality.
    /// </summary>
    private void RemoveStatusEffectStacks(IEnumerable<StatusEffectStackData> statusEffectStacks, bool applyDuality = false)
    {
        // A null batch is a no-op.
        if (statusEffectStacks == null)
        {
            return;
        }
        // Uses the same once-per-batch duality check as AddStatusEffectStacks, so the doubling
        // matches only while the character's duality status is the same as when the stacks were
        // added.
        bool hasDuality = CharacterHasDuality(this);
        foreach (StatusEffectStackData statusEffectStackData in statusEffectStacks)
        {
            int count = statusEffectStackData.count;
            if (applyDuality && hasDuality && IsStatusEffectedByDuality(statusEffectStackData.statusId))
            {
                count *= 2;
            }
            if (count > 0)
            {
                this.RemoveStatusEffect(statusEffectStackData.statusId, count, true);
            }
            else if (count < 0)
            {
                // Entries that were removals when added are given back here as additions.
                this.AddStatusEffect(statusEffectStackData.statusId, -count);
            }
        }
    }

    /// <summary>
    /// Collects starting stacks into allStartingStatusEffects, then applies them with duality
    /// doubling. The list gets, in order: a unit_ability marker when an ability card is set, the
    /// character data's own starting effects unless the spawner is purified, then merges from the
    /// spawner's permanent and temporary upgrades. Immunities from the character data are skipped
    /// for purified spawners too. PrimaryStateInformation.unitAbilityCardData must already be set
    /// when this runs.
    /// </summary>
    private void SetupStartingStatusEffects(CharacterData setupCharacterData)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        // Adds one unit_ability stack as a marker that this character carries an ability card.
        if (this.PrimaryStateInformation.unitAbilityCardData != null)
        {
            this.allStartingStatusEffects.Add(new StatusEffectStackData
            {
                statusId = "unit_ability",
                count = 1
            });
        }
        if (this.spawnerCard == null || !this.spawnerCard.IsPurified)
        {
            foreach (StatusEffectStackData item in setupCharacterData.GetStartingStatusEffects())
            {
                this.allStartingStatusEffects.Add(item);
            }
        }
        if (this.spawnerCard != null)
        {
            // MergeStatusEffectDatas returns the list that is assigned back. Permanent upgrades
            // are merged first and temporary upgrades second.
            this.allStartingStatusEffects = StatusEffectHelper.MergeStatusEffectDatas(false, this.allStartingStatusEffects, this.spawnerCard.GetCardStateModifiers().GetCardUpgrades());
            this.allStartingStatusEffects = StatusEffectHelper.MergeStatusEffectDatas(false, this.allStartingStatusEffects, this.spawnerCard.GetTemporaryCardStateModifiers().GetCardUpgrades());
        }
        // The comparer orders duality entries before all others. For a duality entry a and another
        // entry b, false.CompareTo(true) gives -1, so a sorts first. List.Sort is not stable, so
        // the relative order of non-duality entries may change.
        this.allStartingStatusEffects.Sort((StatusEffectStackData a, StatusEffectStackData b) => (b.statusId == "duality").CompareTo(a.statusId == "duality"));
        // Arguments: from spawn, this unit kept as the triggering character, duality doubling on,
        // and default notifications kept.
        this.AddStatusEffectStacks(this.allStartingStatusEffects, true, false, true, false);
        if (this.spawnerCard == null || !this.spawnerCard.IsPurified)
        {
            foreach (string statusIdImmunity in setupCharacterData.GetStatusEffectImmunities())
            {
                this.AddImmunity(statusIdImmunity);
            }
        }
    }

    private void SetupSubtypes(CharacterData characterData)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        this.subtypes = characterData.GetSubtypes();
    }

    public Vector3 GetWorldPosition()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        return base.transform.position;
    }

    /// <summary>
    /// Fills a pooled list with the UI's VFX positions for the location and returns the first one.
    /// Returns false and Vector3.zero when there are none. Only the copied Vector3 leaves the using
    /// block, which hands the list back to the pool.
    /// </summary>
    public bool GetFirstVFXPosition(VfxAtLoc.Location location, out Vector3 vfxPos)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        using (GenericPools.GetList(out List<Vector3> list))
        {
            this.GetCharacterUI().GetVfxPositions(list, location);
            if (list.Count > 0)
            {
                vfxPos = list[0];
                return true;
            }
        }
        vfxPos = Vector3.zero;
        return false;
    }

    public void ShowCharacter(bool show)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        // Unity's implicit bool check treats a destroyed anchor object as missing, and then
        // nothing happens.
        if (this.anchor)
        {
            if (show)
            {
                this.anchor.ActivateAnchor(global::RoomState.SelectionMode.Normal);
                return;
            }
            this.anchor.DeactivateAnchor();
        }
    }

    public void SetLastKnownSpawnPoint()
    {
        // Snapshot of the current point so GetSpawnPoint can still report where the unit stood
        // after its HP drops to zero.
        this.PrimaryStateInformation.lastKnownSpawnPoint = this.PrimaryStateInformation.spawnPoint;
    }

    /// <summary>
    /// Moves the character to a new spawn point, or detaches it when setSpawnPoint is null. It
    /// releases the old point only if that point still refers to this character, links the new
    /// point, and reparents the transform. It then either animates there and calls
    /// onCharacterReachedPoint when the movement finishes, or snaps there and calls it immediately.
    /// characterManager is notified only when the point actually changes.
    /// </summary>
    public void SetSpawnPoint(SpawnPoint setSpawnPoint, bool animate = false, bool setPosition = true, Action onCharacterReachedPoint = null, float delay = 0f)
    {
        this.AssertNotDestroyed((setSpawnPoint != null) ? CharacterState.DestroyedState.Destroyed : CharacterState.DestroyedState.Recycled);
        if (setSpawnPoint != null)
        {
            this.AssertNotDestroyed(CharacterState.DestroyedState.Destroyed);
        }
        // Preview units never move their transform. Because animate is also forced false, the
        // callback still runs immediately in the non-animated branch.
        if (this.PreviewMode || this.TemporaryPreviewsEnabled)
        {
            animate = false;
            setPosition = false;
        }
        // A destroyed character that has no point is not placed onto a new one, but clearing with
        // null still goes ahead.
        if (this.IsDestroyed && this.PrimaryStateInformation.spawnPoint == null && setSpawnPoint != null)
        {
            return;
        }

        CharacterState.WorldMovementData worldMovementData = default(CharacterState.WorldMovementData);
        worldMovementData.Reset(true);
        worldMovementData.delay = delay;
        // The old point is kept for the change notification at the end.
        SpawnPoint spawnPoint = this.PrimaryStateInformation.spawnPoint;
        // This guard avoids clearing a point that has already been handed to another character.
        if (this.PrimaryStateInformation.spawnPoint != null && this.PrimaryStateInformation.spawnPoint.GetCharacterState() == this)
        {
            this.PrimaryStateInformation.spawnPoint.SetCharacterState(null);
        }
        this.PrimaryStateInformation.spawnPoint = setSpawnPoint;
        if (this.PrimaryStateInformation.spawnPoint != null)
        {
            this.PrimaryStateInformation.spawnPoint.SetCharacterState(this);
            base.transform.SetParent(this.PrimaryStateInformation.spawnPoint.GetParent());
            // When animating with setPosition false, nothing moves and onCharacterReachedPoint is
            // not invoked.
            if (animate)
            {
                if (setPosition)
                {
                    worldMovementData.position = this.PrimaryStateInformation.spawnPoint.GetPosition();
                    worldMovementData.animationTime = this.ActiveTiming.MovementTime;
                    this.SetWorldPosition(worldMovementData, delegate()
                    {
                        // Reading the callback into a local lets a null onCharacterReachedPoint be
                        // tolerated when the movement completes.
                        Action reachedPointCallback = onCharacterReachedPoint;
                        if (reachedPointCallback == null)
                        {
                            return;
                        }
                        reachedPointCallback();
                    }, true);
                }
            }
            else
            {
                if (setPosition)
                {
                    worldMovementData.position = this.PrimaryStateInformation.spawnPoint.GetPosition();
                    worldMovementData.animate = false;
                    this.SetWorldPosition(worldMovementData, null, true);
                }
                Action reachedPointCallback = onCharacterReachedPoint;
                if (reachedPointCallback != null)
                {
                    reachedPointCallback();
                }
            }
            // The UI is refreshed only when the character ends up on a point.
            this.UpdateCharacterStateUI();
        }
        // A reference comparison. It also fires when first placed (old is null) and when cleared
        // (new is null).
        if (spawnPoint != this.PrimaryStateInformation.spawnPoint)
        {
            this.characterManager.OnSpawnPointChanged(this, spawnPoint, this.PrimaryStateInformation.spawnPoint);
        }
    }

    public CharacterData GetSourceCharacterData()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.Destroyed);
        return this.characterData;
    }

    public CharacterData GetOriginalCharacterData()
    {
        return this.originalCharacterData;
    }

    /// <summary>
    /// With allowLastKnownSpawnPoint and HP at or below zero, returns the last known point, or the
    /// current one if no last known point was recorded.
    /// </summary>
    public SpawnPoint GetSpawnPoint(bool allowLastKnownSpawnPoint = false)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        SpawnPoint spawnPoint = this.PrimaryStateInformation.spawnPoint;
        if (allowLastKnownSpawnPoint && this.GetHP() <= 0)
        {
            spawnPoint = (this.PrimaryStateInformation.lastKnownSpawnPoint ?? spawnPoint);
        }
        return spawnPoint;
    }

    public BossState GetBossState()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        return this.bossState;
    }

    private void SetSpawnerCard(CardState setCard)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        this.spawnerCard = setCard;
    }

    public CardState GetSpawnerCard()
    {
        return this.spawnerCard;
    }

    public CharacterDeathVFX.Type GetDeathType()
    {
        return this.deathType;
    }

    public bool IsOuterTrainBoss()
    {
        return this.isOuterTrainBoss;
    }

    public bool IsCompanionBoss()
    {
        return this.isCompanionBoss;
    }

    public void MarkTrueFinalBoss()
    {
        this.isTrueFinalBoss = true;
        // Marking the true final boss also clears every persistent VFX on the character UI.
        this.GetCharacterUI().RemoveAllPersistentVFX();
    }

    public bool IsTrueFinalBoss()
    {
        return this.isTrueFinalBoss;
    }

    public bool IsMiniboss()
    {
        return this.isMiniboss;
    }

    public bool IsAnyBoss()
    {
        // Companion bosses are not included; only the outer-train, miniboss and true-final flags
        // count.
        return this.isOuterTrainBoss || this.isMiniboss || this.isTrueFinalBoss;
    }

    public bool IsPyreHeart()
    {
        return this.isPyreHeart;
    }

    public bool BlockVisualSizeIncrease()
    {
        return this.blockVisualSizeIncrease;
    }

    public int GetMaxHP()
    {
        return this.PrimaryStateInformation.MaxHp;
    }

    public int GetHP()
    {
        return this.PrimaryStateInformation.Hp;
    }

    public int GetSize()
    {
        // The stored size is clamped to 1 through 6 when read. For example, a stored 0 reads as 1
        // and a stored 9 reads as 6.
        return Mathf.Clamp(this.PrimaryStateInformation.Size, 1, 6);
    }

    /// <summary>
    /// The despawned flag doubles as the despawn-event marker that IsAlive checks.
    /// </summary>
    private bool FiredDespawnEvent
    {
        get
        {
            return this.PrimaryStateInformation.despawned;
        }
    }

    public void SetIsSpawning(bool setValue)
    {
        this.PrimaryStateInformation.spawning = setValue;
    }

    public bool IsSpawning
    {
        get
        {
            return this.PrimaryStateInformation.spawning;
        }
    }

    public void SetDespawned()
    {
        this.PrimaryStateInformation.despawned = true;
    }

    public void SetWillBeEaten()
    {
        this.PrimaryStateInformation.eaten = true;
    }

    public void SetWillDieFromEaten()
    {
        this.PrimaryStateInformation.diedFromEaten = true;
    }

    public bool GetWasKilledFromEaten()
    {
        // True only when both the eaten flag and the died-from-eaten flag have been set.
        return this.PrimaryStateInformation.eaten && this.PrimaryStateInformation.diedFromEaten;
    }

    public bool WillDieIfEaten
    {
        get
        {
            // The unit dies if it has at most one eatmany stack. With 2 stacks this is false; with
            // 0 or 1 it is true.
            return this.GetStatusEffectStacks("eatmany") <= 1;
        }
    }

    public void SetIsClone()
    {
        this.isClone = true;
    }

    public bool GetIsClone()
    {
        return this.isClone;
    }

    public void SetWillBurnout()
    {
        this.PrimaryStateInformation.burnedOut = true;
    }

    public bool HasFinishedDying
    {
        get
        {
            return this.PrimaryStateInformation.hasFinishedDying;
        }
    }

    public bool IsBeingRemoved()
    {
        return this.PrimaryStateInformation.isBeingRemoved;
    }

    public void SetIsBeingRemoved(bool setIsBeingRemoved)
    {
        this.PrimaryStateInformation.isBeingRemoved = setIsBeingRemoved;
    }

    public int GetPreviewBumpAmount()
    {
        return this.PrimaryStateInformation.previewBumpAmount;
    }

    public void SetPreviewBumpAmount(int bumpDirection)
    {
        this.PrimaryStateInformation.previewBumpAmount = bumpDirection;
    }

    public bool GetWasDamagedByLastAction()
    {
        return this.PrimaryStateInformation.wasDamagedByLastAction;
    }

    public void SetWasDamagedByLastAction(bool value = true)
    {
        this.PrimaryStateInformation.wasDamagedByLastAction = value;
    }

    public int GetUnitAbilityCooldown()
    {
        return this.PrimaryStateInformation.cooldown;
    }

    public void SetUnitAbilityCooldown(int cooldown)
    {
        // The cooldown is floored at 1, so setting 0 or -3 stores 1.
        cooldown = Math.Max(1, cooldown);
        this.PrimaryStateInformation.cooldown = cooldown;
    }

    public int GetUnitAbilityCooldownAtSpawn()
    {
        return this.PrimaryStateInformation.cooldownAtSpawn;
    }

    public bool InSameRoom()
    {
        return true;
    }

    public bool Initialized
    {
        get
        {
            // Only checks that PrimaryStateInformation exists. Most members here read it directly,
            // so they need this to be true.
            return this.PrimaryStateInformation != null;
        }
    }

    public bool IsAlive
    {
        get
        {
            // Needs positive HP and no despawn, so a despawned unit with HP left counts as dead.
            return this.GetHP() > 0 && !this.FiredDespawnEvent;
        }
    }

    public bool IsDead
    {
        get
        {
            return !this.IsAlive;
        }
    }

    public bool IsDeadAndUnrevivable
    {
        get
        {
            // A dead unit with undying counts as still revivable.
            return this.IsDead && !this.HasStatusEffect("undying");
        }
    }

    public bool IsDestroyed
    {
        get
        {
            // Any destroyed state beyond None counts as destroyed.
            return this.destroyedState > CharacterState.DestroyedState.None;
        }
    }

    public bool GetCanBeHealed()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        return this.PrimaryStateInformation.canBeHealed;
    }

    public bool GetCanAttack()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        // An outer-train boss can attack only when its boss's current attack phase is among the
        // flags in validBossAttackPhase. Otherwise the stored canAttack flag decides.
        if (this.IsOuterTrainBoss() && !this.validBossAttackPhase.HasFlag(this.bossState.GetCurrentAttackPhase()))
        {
            return false;
        }
        return this.PrimaryStateInformation.canAttack;
    }

    public bool GetAscendsTrainAutomatically()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        return this.PrimaryStateInformation.ascendsTrainAutomatically;
    }

    public bool GetLoopsBetweenTrainFloors()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        return this.PrimaryStateInformation.loopsBetweenTrainFloors;
    }

    /// <summary>
    /// Sums room-level attack bonuses for this unit. Buff and valor contributions count only when
    /// countStatusEffects is true and the unit has those effects, and the room's general damage
    /// modifier is always added. Returns 0 without a spawn point because there is no room to ask.
    /// </summary>
    private int GetRoomStateModifiedDamage(bool countStatusEffects = true)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        int damage = 0;
        if (this.PrimaryStateInformation.spawnPoint != null)
        {
            RoomState roomOwner = this.PrimaryStateInformation.spawnPoint.GetRoomOwner();
            if (countStatusEffects && this.HasStatusEffect("buff"))
            {
                damage += roomOwner.GetRoomStateModifiedBuff(this);
            }
            if (countStatusEffects && this.HasStatusEffect("valor"))
            {
                damage += roomOwner.GetRoomStateModifiedValorBonusPerStack(this);
            }
            damage += roomOwner.GetRoomStateModifiedDamage(this, Damage.Type.Default, true, this.allGameManagers.GetCoreManagers());
        }
        return damage;
    }

    /// <summary>
    /// Final attack value. The fixedattack, armorattack and equalizer overrides are checked in that
    /// order and bypass every modifier. Otherwise: unclamped base plus buffs, plus room bonuses,
    /// plus the relic flat bonus, then times the relic late multiplier, rounded up and floored at
    /// 0. Example: base 5, buffs 2, room 3, relic 1, multiplier 1.5 gives 11 × 1.5 = 16.5, which
    /// rounds up to 17.
    /// </summary>
    public int GetAttackDamage()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        if (this.HasStatusEffect("fixedattack"))
        {
            return this.GetStatusEffectStacks("fixedattack");
        }
        if (this.HasStatusEffect("armorattack"))
        {
            return this.GetStatusEffectStacks("armor");
        }
        if (this.HasStatusEffect("equalizer"))
        {
            return this.GetMaxHP();
        }
        // Unclamped so that a negative base and positive room bonuses can cancel before the final
        // floor at 0.
        int damage = this.GetUnmodifiedAttackDamage(false) + this.GetRoomStateModifiedDamage(true);
        if (this.relicManager != null)
        {
            damage += this.relicManager.GetAdditionalAttackFromRelics(this);
            // The multiplier applies after the flat relic bonus. Both relic steps are skipped when
            // relicManager is null.
            damage = Mathf.CeilToInt(damage * this.relicManager.GetLateAttackMultiplierFromRelics(this.GetTeamType(), this.IsChampion()));
        }
        return Mathf.Max(0, damage);
    }

    public int GetAttackDamageAddedFromUpgrades()
    {
        return this.PrimaryStateInformation.AttackDamageAddedFromUpgrades;
    }

    /// <summary>
    /// Uses the same overrides. Otherwise it takes attack plus DamageBuff plus room modifiers
    /// without buff or valor, floors that at 0, applies the relic late multiplier and rounds up.
    /// DamageBuffFromStatusEffects and the relic flat bonus are left out.
    /// </summary>
    public int GetAttackDamageWithoutStatusEffectBuffs()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        if (this.HasStatusEffect("fixedattack"))
        {
            return this.GetStatusEffectStacks("fixedattack");
        }
        if (this.HasStatusEffect("armorattack"))
        {
            return this.GetStatusEffectStacks("armor");
        }
        if (this.HasStatusEffect("equalizer"))
        {
            return this.GetMaxHP();
        }
        return Mathf.CeilToInt(Mathf.Max(0, this.PrimaryStateInformation.AttackDamage + this.PrimaryStateInformation.DamageBuff + this.GetRoomStateModifiedDamage(false)) * this.relicManager.GetLateAttackMultiplierFromRelics(this.GetTeamType(), this.IsChampion()));
    }

    public int GetUnmodifiedAttackDamage(bool clampToZero = true)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        if (this.HasStatusEffect("fixedattack"))
        {
            return this.GetStatusEffectStacks("fixedattack");
        }
        if (this.HasStatusEffect("armorattack"))
        {
            return this.GetStatusEffectStacks("armor");
        }
        if (this.HasStatusEffect("equalizer"))
        {
            return this.GetMaxHP();
        }
        // The bonus combines the stored damage buff with buffs from status effects. A pyre heart
        // also adds the save manager's modified pyre base attack.
        int bonus = this.PrimaryStateInformation.DamageBuff + this.PrimaryStateInformation.DamageBuffFromStatusEffects;
        if (this.IsPyreHeart())
        {
            bonus += this.saveManager.GetModifiedPyreBaseAttack();
        }
        // clampToZero false lets a negative total through, so callers adding further bonuses can
        // offset it.
        if (!clampToZero)
        {
            return this.PrimaryStateInformation.AttackDamage + bonus;
        }
        return Mathf.Max(0, this.PrimaryStateInformation.AttackDamage + bonus);
    }

    public int GetUnbuffedAttackDamage()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        if (this.HasStatusEffect("fixedattack"))
        {
            return this.GetStatusEffectStacks("fixedattack");
        }
        if (this.HasStatusEffect("armorattack"))
        {
            return this.GetStatusEffectStacks("armor");
        }
        if (this.HasStatusEffect("equalizer"))
        {
            return this.GetMaxHP();
        }
        // Raw stored attack with no buffs of any kind.
        return this.PrimaryStateInformation.AttackDamage;
    }

    public int GetDamageBuff()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        // Reports 0 under any attack override, because buffs do not affect an overridden attack.
        if (this.HasStatusEffect("equalizer") || this.HasStatusEffect("fixedattack") || this.HasStatusEffect("armorattack"))
        {
            return 0;
        }
        return this.PrimaryStateInformation.DamageBuff;
    }

    /// <summary>
    /// Uses the character data's endless baseline attack when it defines one, otherwise the current
    /// unbuffed attack. GetEndlessBaselineHealth falls back to max HP in the same way.
    /// </summary>
    public int GetEndlessBaselineAttack()
    {
        if (!this.characterData.GetEndlessBaselineStats().HasAttack())
        {
            return this.GetUnbuffedAttackDamage();
        }
        return this.characterData.GetEndlessBaselineStats().GetAttack();
    }

    public int GetEndlessBaselineHealth()
    {
        if (!this.characterData.GetEndlessBaselineStats().HasHealth())
        {
            return this.GetMaxHP();
        }
        return this.characterData.GetEndlessBaselineStats().GetHealth();
    }

    /// <summary>
    /// Starts the attack count at 1 and lets OnMultistrike status effects adjust it through
    /// TestTriggerStatusEffects. The returned count is the adjusted value.
    /// </summary>
    public int GetNumAttacks()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        StatusEffectState.InputTriggerParams inputParams = new StatusEffectState.InputTriggerParams
        {
            associatedCharacter = this
        };
        StatusEffectState.OutputTriggerParams outputParams = new StatusEffectState.OutputTriggerParams
        {
            count = 1
        };
        this.statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnMultistrike, this, inputParams, outputParams);
        return outputParams.count;
    }

    /// <summary>
    /// attackCount only gates the call: zero or less does nothing, and any positive value runs the
    /// OnMultistrike trigger exactly once. The output count is not returned.
    /// </summary>
    public IEnumerator TriggerMultistrike(int attackCount)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        if (attackCount <= 0)
        {
            yield break;
        }
        StatusEffectState.InputTriggerParams inputParams = new StatusEffectState.InputTriggerParams
        {
            associatedCharacter = this
        };
        StatusEffectState.OutputTriggerParams outputParams = new StatusEffectState.OutputTriggerParams
        {
            count = 1
        };
        yield return this.statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnMultistrike, this, inputParams, outputParams, true);
        yield break;
    }

    /// <summary>
    /// Cheap checks run first, so destroyed units and out-of-phase outer-train bosses are rejected
    /// before damage and attack count are computed. An attack also needs positive damage and at
    /// least one attack.
    /// </summary>
    public bool CheckAttackConditions()
    {
        if (this.IsDestroyed)
        {
            return false;
        }
        if (this.isOuterTrainBoss && !this.validBossAttackPhase.HasFlag(this.bossState.GetCurrentAttackPhase()))
        {
            return false;
        }
        bool hasAttackDamage = this.GetAttackDamage() > 0;
        bool hasAttacks = this.GetNumAttacks() > 0;
        return this.IsAlive && this.GetCanAttack() && hasAttackDamage && hasAttacks;
    }

    public void SetPyreHeart(Color? testPyreHeartCharacterColor)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        this.isPyreHeart = true;
        // The optional color is forwarded to the character UI along with the pyre heart flag.
        this.charUI.SetPyreHeart(testPyreHeartCharacterColor);
    }

    public void SetAttackDamage(int damage)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        this.PrimaryStateInformation.AttackDamage = damage;
    }

    public void SetHealth(int hp, int maxHP)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        this.PrimaryStateInformation.MaxHp = maxHP;
        this.PrimaryStateInformation.Hp = hp;
    }

    /// <summary>
    /// Accumulates per upgrade id. Registering +2 and then +3 under the same id stores 5, and a
    /// negative increase subtracts.
    /// </summary>
    public void RegisterMaxHpIncreaseFromUpgrade(string upgradeId, int increase)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        if (!this.PrimaryStateInformation.maxHpFromUpgrades.ContainsKey(upgradeId))
        {
            this.PrimaryStateInformation.maxHpFromUpgrades.Add(upgradeId, 0);
        }
        Dictionary<string, int> maxHpFromUpgrades = this.PrimaryStateInformation.maxHpFromUpgrades;
        maxHpFromUpgrades[upgradeId] += increase;
    }

    public CharacterState GetLinkedCharacterState()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        // Reads the _primaryStateInformation field directly rather than the
        // PrimaryStateInformation property.
        return this._primaryStateInformation.linkedCharacterState;
    }

    public void SetLinkedCharacterState(CharacterState characterState)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        this._primaryStateInformation.linkedCharacterState = characterState;
    }

    public TargetMode GetAttackTargetMode()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        // sweep takes priority over sniper; without either, the unit targets the front of the
        // room.
        if (this.HasStatusEffect("sweep"))
        {
            return TargetMode.Room;
        }
        if (this.HasStatusEffect("sniper"))
        {
            return TargetMode.BackInRoom;
        }
        return TargetMode.FrontInRoom;
    }

    public CharacterState GetLastAttackerCharacter()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        return this.PrimaryStateInformation.lastAttackerCharacter;
    }

    public void SetLastFeederCharacter(CharacterState setLastFeederCharacter)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        this.PrimaryStateInformation.lastFeederCharacter = setLastFeederCharacter;
    }

    public CharacterState GetLastFeederCharacter()
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        return this.PrimaryStateInformation.lastFeederCharacter;
    }

    public bool GetHasEquipment()
    {
        return this.PrimaryStateInformation.equipment.Count > 0;
    }

    /// <summary>
    /// Base limit plus extra slots from each relic effect, capped at 4. Example: base 2 plus relic
    /// effects of 1 and 2 gives 5, which is capped to 4.
    /// </summary>
    public int GetEquipmentLimit()
    {
        int limit = this.PrimaryStateInformation.EquipmentLimit;
        using (GenericPools.GetList(out List<IAddEquipmentLimitRelicEffect> list))
        {
            foreach (IAddEquipmentLimitRelicEffect addEquipmentLimitRelicEffect in this.relicManager.GetRelicEffects<IAddEquipmentLimitRelicEffect>(list))
            {
                limit += addEquipmentLimitRelicEffect.GetAdditionalEquipmentSlots(this);
            }
            limit = Mathf.Min(limit, 4);
        }
        return limit;
    }

    public bool GetCanEquip(CardState equipmentCard, ICoreGameManagers coreGameManagers)
    {
        // Only checks that the card is non-null and that a slot is free.
        return equipmentCard != null && this.PrimaryStateInformation.equipment.Count < this.GetEquipmentLimit();
    }

    public List<CardState> GetEquipment()
    {
        return this.PrimaryStateInformation.equipment;
    }

    public List<CardState> GetPreviewEquipment()
    {
        // Temporary preview equipment wins when temporary previews are enabled and that record
        // exists. Otherwise the preview record is used, and the result is null when neither
        // exists.
        if (this.TemporaryPreviewsEnabled && this._temporaryStateInformation != null)
        {
            return this._temporaryStateInformation.equipment;
        }
        if (this._previewStateInformation != null)
        {
            return this._previewStateInformation.equipment;
        }
        return null;
    }

    public List<CardState> GetNonPreviewEquipment()
    {
        // Reads the _primaryStateInformation field directly, whereas GetEquipment goes through the
        // PrimaryStateInformation property.
        return this._primaryStateInformation.equipment;
    }

    /// <summary>
    /// Removes the card at index 0 repeatedly until a slot frees, and stops once nothing is
    /// equipped. A null card can never be equipped, so it strips all equipment and then exits.
    /// </summary>
    public IEnumerator RemoveEquipmentToMakeRoomForNewEquipment(CardState equipmentCard, ICoreGameManagers coreGameManagers)
    {
        while (!this.GetCanEquip(equipmentCard, coreGameManagers))
        {
            if (this.GetEquipment().Count == 0)
            {
                yield break;
            }
            yield return this.RemoveEquipment(coreGameManagers, this.GetEquipment()[0]);
        }
        yield break;
    }

    /// <summary>
    /// Attaches equipment. Preview units and cards already equipped are ignored.
    /// </summary>
    public IEnumerator AddEquipment(CardState equipmentCard, ICoreGameManagers coreGameManagers, bool grafted = false)
    {
        // Preview units and cards already in the list return without doing anything.
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        if (this.PreviewMode)
        {
            yield break;
        }
        if (this.PrimaryStateInformation.equipment.Contains(equipmentCard))
        {
            yield break;
        }
        // EquipmentCardEffectsCoroutine does the actual attaching, with the grafted flag passed
        // through.
        yield return this.EquipmentCardEffectsCoroutine(equipmentCard, coreGameManagers, grafted);
    }

    /// <summary>
    /// Attaches a grafted equipment card to a newly spawned unit, and exits early for a severed
    /// graft or a missing save manager or card manager. The card is the graft stored on the spawner
    /// card's modifiers if there is one. Otherwise, for an unpurified spawner whose character data
    /// names grafted equipment, the save manager sets up a card. The card may be replaced by a
    /// duplicate, gets the grafted trait if it lacks it, is equipped, and outside preview spawns
    /// moves to the stand-by pile.
    /// </summary>
    public IEnumerator SetupGraftedEquipment(CardState spawnedFromCard)
    {
        if (spawnedFromCard != null && spawnedFromCard.IsGraftSevered())
        {
            yield break;
        }
        if (this.saveManager == null)
        {
            yield break;
        }
        CardManager cardManager = this.allGameManagers.GetCardManager();
        if (cardManager == null)
        {
            yield break;
        }
        
        CardState equipmentState = null;
        CardState equipmentStateForThisGraft = ((spawnedFromCard != null) ? spawnedFromCard.GetCardStateModifiers().GraftedEquipmentCardState : null);
        if (equipmentStateForThisGraft != null)
        {
            equipmentState = equipmentStateForThisGraft;
        }
        else if (spawnedFromCard != null && !spawnedFromCard.IsPurified && ((this.GetSourceCharacterData() != null) ? this.GetSourceCharacterData().GetGraftedEquipment() : null) != null)
        {
            equipmentState = this.saveManager.SetupRealCardForGraftIfNecessary(spawnedFromCard);
        }
        if (equipmentState != null)
        {
            CardState cardState;
            // When DuplicateEquipmentCardIfNecessary reports true, the duplicate it returns
            // becomes the card to equip.
            if (this.combatManager.DuplicateEquipmentCardIfNecessary(equipmentState, out cardState))
            {
                equipmentState = cardState;
            }
            // The trait is added as a temporary trait, so RemoveEquipment can recognise the card
            // as grafted and mark it severed.
            if (!equipmentState.HasTrait(typeof(CardTraitGraftedEquipment)))
            {
                CardTraitData traitData = new CardTraitData();
                traitData.Setup("CardTraitGraftedEquipment");
                cardManager.AddTemporaryTraitToCard(equipmentState, traitData, true, false, true);
            }
            yield return this.AddEquipment(equipmentState, this.allGameManagers.GetCoreManagers(), true);
            if (!this.SpawnedInPreviewMode)
            {
                // The closure captures equipmentState after any duplication, so the stand-by
                // condition checks the card that was actually equipped.
                RemoveFromStandByCondition removeFromStandByCondition = new RemoveFromStandByCondition(() => 
                    cardManager.CheckEquipmentRemoveFromStandByCondition(this, equipmentState), null);
                cardManager.MoveToStandByPile(equipmentState, true, false, removeFromStandByCondition, null, HandUI.DiscardEffect.None, false);
            }
        }
    }

    public IEnumerator RemoveAllEquipment(ICoreGameManagers coreGameManagers)
    {
        // Iterates from the end so that removing an entry does not shift the entries not yet
        // visited.
        for (int index = this.GetEquipment().Count - 1; index >= 0; index--)
        {
            yield return this.RemoveEquipment(coreGameManagers, this.GetEquipment()[index]);
        }
        yield break;
    }

    /// <summary>
    /// Detaches a card in order. It marks an unsevered graft as severed (outside preview) and
    /// refreshes the spawner card's text. It then removes upgrades in three passes: those carried
    /// by the card's effects, which also clears them from the UI; the card's permanent upgrades;
    /// and its temporary-modifier upgrade. Finally it drops the card, clears unit_grafted_equipment
    /// when no grafted card remains, and queues OnEquipmentRemoved. A non-null card always loses
    /// its equipped-character link, even when it was not in this list.
    /// </summary>
    public IEnumerator RemoveEquipment(ICoreGameManagers coreGameManagers, CardState equipmentCard)
    {
        this.AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
        if (this.PrimaryStateInformation.equipment != null && this.PrimaryStateInformation.equipment.Contains(equipmentCard))
        {
            CardTraitGraftedEquipment graftedEquipment;
            if (!this.PreviewMode && equipmentCard.TryGetTraitState<CardTraitGraftedEquipment>(out graftedEquipment) && !graftedEquipment.Severed)
            {
                graftedEquipment.Severed = true;
                CardState spawnerCard = this.GetSpawnerCard();
                if (spawnerCard != null)
                {
                    spawnerCard.UpdateCardBodyText(null);
                }
            }
            foreach (CardEffectData cardEffectData in equipmentCard.GetEffects())
            {
                CardUpgradeData equipUpgradeData = cardEffectData.GetParamCardUpgradeData();
                if (equipUpgradeData != null)
                {
                    // A new upgrade state is built from the effect's upgrade data and passed to
                    // RemoveCardUpgrade under the card's id.
                    CardUpgradeState tempUpgradeState = new CardUpgradeState();
                    tempUpgradeState.Setup(equipUpgradeData, false, false);
                    yield return this.RemoveCardUpgrade(tempUpgradeState, equipmentCard.GetID(), true, null);
                    this.charUI.RemoveEquipment(this, equipUpgradeData);
                    tempUpgradeState = null;
                }
            }
            foreach (CardUpgradeState equipmentUpgradeState in equipmentCard.GetCardStateModifiers().GetCardUpgrades())
            {
                yield return this.RemoveCardUpgrade(equipmentUpgradeState, equipmentCard.GetID(), true, null);
            }
            yield return this.RemoveCardUpgrade(this.GetUpgradeStateFromTemporaryModifiers(equipmentCard), equipmentCard.GetID(), true, null);
            this.PrimaryStateInformation.equipment.Remove(equipmentCard);
            // One stack is removed only when no remaining equipped card carries the grafted trait.
            if (this.HasStatusEffect("unit_grafted_equipment"))
            {
                bool foundGraftedEquipment = false;
                using (List<CardState>.Enumerator enumerator = this.PrimaryStateInformation.equipment.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        if (enumerator.Current.HasTrait(typeof(CardTraitGraftedEquipment)))
                        {
                            foundGraftedEquipment = true;
                        }
                    }
                }
                if (!foundGraftedEquipment)
                {
                    this.RemoveStatusEffect("unit_grafted_equipment", 1, true);
                }
            }
            // The trigger is queued on the combat manager rather than run inside this coroutine.
            this.combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnEquipmentRemoved, null, true, true, null, 1, null);
        }
        if (equipmentCard != null)
        {
            equipmentCard.RemoveEquippedCharacterState();
        }
        yield break;
    }

    /// <summary>
    /// Looks at each equipped card's attach-equipment effect and returns true at the first upgrade
    /// data containing a character trigger of the queried kind. Cards without that effect or
    /// without upgrade data are skipped.
    /// </summary>
    public bool GetHasEquipmentWithTriggerUpgrade(CharacterTriggerData.Trigger triggerQuery)
    {
        foreach (CardState cardState in this.GetEquipment())
        {
            CardEffectAttachEquipment cardEffectAttachEquipment;
            CardEffectState cardEffectState;
            if (cardState.TryGetCardEffectState<CardEffectAttachEquipment>(out cardEffectAttachEquipment, out cardEffectState))
            {
                CardUpgradeData cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
                if (cardUpgradeData != null)
                {
                    foreach (CharacterTriggerData characterTriggerData in cardUpgradeData.GetCharacterTriggerUpgrades())
                    {
                        if (characterTriggerData.GetTrigger() == triggerQuery)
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
    /// Works like the trigger query, but matches status effect upgrades by exact status id string.
    /// </summary>
    public bool GetHasEquipmentWithStatusEffectUpgrade(string statusIdQuery)
    {
        foreach (CardState cardState in this.GetEquipment())
        {
            CardEffectAttachEquipment cardEffectAttachEquipment;
            CardEffectState cardEffectState;
            if (cardState.TryGetCardEffectState<CardEffectAttachEquipment>(out cardEffectAttachEquipment, out cardEffectState))
            {
                CardUpgradeData cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
                if (cardUpgradeData != null)
                {
                    foreach (StatusEffectStackData statusEffectStackData in cardUpgradeData.GetStatusEffectUpgrades())
                    {
                        if (statusEffectStackData.statusId == statusIdQuery)
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
}
