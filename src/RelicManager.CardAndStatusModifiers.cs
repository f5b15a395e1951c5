/*
 * Sends game events and stat queries to the relics the player currently holds. Each public method
 * fills a pooled list through GetCurrentRelics, walks each relic's effects, and picks out those
 * that implement one effect interface. It calls them with a params object copied from the shared
 * relicEffectParams field. Many paths skip relics flagged DisallowedInPlacementPhase while the
 * combat manager is in placement phase, and they filter effects by CanApplyInPreviewMode during
 * preview and by AreConditionsTrue against cardStatistics. Numeric queries pass a running value
 * (stacks, spawn count, attack, damage) through the effects in relic order, so each effect sees
 * the result of the ones before it. Effects that fire are reported through NotifyRelicTriggered.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using LansaLix;
using System.Runtime.CompilerServices;
using LansaLix.Logging;
using Log = LansaLix.Logging.Log;
using LogOptions = LansaLix.Logging.LogOptions;
using LogGroups = LansaLix.Logging.LogGroups;
using TMPro;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

public sealed partial class RelicManager : MonoBehaviour, ICharacterNotifications, IDeckNotifications, IProvider, IClient
{
    /// <summary>
    /// Builds one CardAddedToDeckRelicEffectParams and passes the same instance to every matching
    /// effect. After each call, its outRelicTriggered flag decides whether that relic is reported
    /// as triggered.
    /// </summary>
    public void NotifyOnCardAddedToDeck(CardState addedCard)
    {
        var relicEffectParams = new CardAddedToDeckRelicEffectParams(this.relicEffectParams)
        {
            cardState = addedCard
        };

        // The list comes from a pool and is scoped to this using block, so no reference to it may
        // outlive the block.
        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                // A relic marked DisallowedInPlacementPhase is skipped only when a combat manager
                // exists and reports placement phase; outside combat (null combatManager) it still
                // runs.
                if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
                {
                    continue;
                }

                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IRelicEffectOnCardAddedToDeck onCardAddedEffect)
                    {
                        // In preview mode only effects that opt in through CanApplyInPreviewMode
                        // run; outside preview every matching effect is considered.
                        if (!saveManager.PreviewMode || onCardAddedEffect.CanApplyInPreviewMode)
                        {
                            if (onCardAddedEffect.AreConditionsTrue(cardStatistics))
                            {
                                onCardAddedEffect.OnCardAddedToDeck(relicEffectParams, saveManager, this, cardManager);

                                if(relicEffectParams.outRelicTriggered)
                                {
                                    NotifyRelicTriggered(triggeredRelic: relic, triggeredEffect: onCardAddedEffect);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the enumerator from TriggerOnPurgeInCombat unchanged, so the caller has to run it,
    /// and onComplete is passed through as given.
    /// </summary>
    public IEnumerator ApplyOnPurgeRelicEffectsInCombat(CardState purgedCardState, ICoreGameManagers coreGameManagers, Action onComplete = null)
    {
        return TriggerOnPurgeInCombat(purgedCardState, coreGameManagers, onComplete);
    }

    /// <summary>
    /// Same pass-through as the in-combat variant, but it takes a RelicManager argument instead of
    /// the core managers.
    /// </summary>
    public IEnumerator ApplyOnPurgeRelicEffectsNotInCombat(CardState purgedCardState, RelicManager relicManager, Action onComplete = null)
    {
        return TriggerOnPurgeNotInCombat(purgedCardState, relicManager, onComplete);
    }

    /// <summary>
    /// Does nothing if either argument is null. OnTrigger always runs for a valid pair, while
    /// CanShowNotifications gates only the RelicTriggered dispatch, so silent effects still update
    /// their own trigger state.
    /// </summary>
    public void NotifyRelicTriggered(RelicState triggeredRelic, IRelicEffect triggeredEffect)
    {
        if (triggeredRelic != null && triggeredEffect != null)
        {
            Log.Info(LogGroups.Gameplay, "Relic " + triggeredRelic.GetAssetName() + " triggered");

            triggeredEffect.OnTrigger(cardStatistics);

            if (triggeredEffect.CanShowNotifications)
            {
                RelicTriggered.Dispatch(triggeredRelic, triggeredEffect);
            }
        }
    }

    /// <summary>
    /// Unlike NotifyRelicTriggered, this only logs and dispatches RelicTriggerAttempted. It never
    /// calls OnTrigger on the effect.
    /// </summary>
    public void NotifyRelicTriggerAttempted(RelicState triggeredRelic, IRelicEffect triggeredEffect)
    {
        if (triggeredRelic != null && triggeredEffect != null)
        {
            Log.Info(LogGroups.Gameplay, "Relic " + triggeredRelic.GetAssetName() + " trigger attempted");

            RelicTriggerAttempted.Dispatch(triggeredRelic, triggeredEffect);
        }
    }

    /// <summary>
    /// Each card goes through the single-card overload with its default resetTempCardModifiers of
    /// true, so every card is reset before relics reapply.
    /// </summary>
    public void ApplyCardStateModifiers(List<CardState> cards) 
    {
        foreach (var cardState in cards)
        {
            ApplyCardStateModifiers(cardState);
        }
    }

    /// <summary>
    /// Returns at once when relicState is null; otherwise each card is passed through the public
    /// single-card overload.
    /// </summary>
    void ApplyCardStateModifiers(RelicState relicState, IReadOnlyList<CardState> cards)
    {
        if(relicState == null)
        {
            return;
        }
            
        foreach (var cardState in cards)
        {
            ApplyCardStateModifiers(cardState);
        }
    }

    /// <summary>
    /// Null cards are ignored. The relic list is fetched once and used both for resetting tracking
    /// data and for applying, so both passes see the same relics in the same order.
    /// </summary>
    public void ApplyCardStateModifiers(CardState cardState, bool resetTempCardModifiers = true)
    {
        if (cardState == null)
        {
            return;
        }

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            // Resetting has to come before applying; otherwise modifiers applied by an earlier
            // call would still be present and relics would stack on top of them. Passing false
            // applies on top of whatever temporary modifiers and tracking data the card already
            // has.
            if (resetTempCardModifiers)
            {
                cardState.ResetTemporaryCardModifiers(saveManager);

                //Reset cardstate modifiers relic tracking data of this card state. 
                //it needs to be reset if the cards have been reset. 
                foreach (var relicState in currentRelicStates)
                    relicState.ResetCardStateModifiersTrackingData(cardState);
            }

            // Every current relic gets the call, with no placement-phase or preview filtering
            // here; any such checks belong to RelicState.ApplyCardStateModifiers.
            foreach (var relicState in currentRelicStates)
            {
                relicState.ApplyCardStateModifiers(cardState, cardStatistics, this, saveManager, cardManager);
            }
        }
    }

    /// <summary>
    /// Undoes the modifiers of one given relic for each card, leaving other relics' modifiers in
    /// place. relicState is not null-checked here.
    /// </summary>
    public void UndoCardStateModifiers(RelicState relicState, List<CardState> cards)
    {
        foreach (var cardState in cards)
        {
            relicState.UndoCardStateModifiers(cardState, cardStatistics, this, saveManager, cardManager);
        }
    }

    /// <summary>
    /// The rule-modifying params are built before the placement-phase check, so
    /// saveManager.GetRelicModifiedRules is called even when the method then returns early.
    /// </summary>
    public void ApplyRelicAcquiredRelicEffect(RelicState relicState)
    {
        var ruleModifyingRelicEffectParams = new RuleModifyingRelicAcquiredRelicEffectParams(relicEffectParams)
        {
            relicModifiedRules = saveManager.GetRelicModifiedRules(),
        };

        // An early return here also skips SetAcquireTriggered, so the relic is not marked as
        // acquire-triggered during placement phase.
        if (relicState.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
        {
            return;
        }

        foreach (var effect in relicState.GetEffects())
        {
            // Plain acquire effects get the shared relicEffectParams. Only rule-modifying effects
            // receive the params that carry relicModifiedRules.
            if (effect is IRelicAcquireRelicEffect acquireEffect)
            {
                if (!acquireEffect.AreConditionsTrue(cardStatistics))
                {
                    // continue moves to the next effect, so an effect that implements both
                    // interfaces and fails its conditions here is never checked as a
                    // rule-modifying effect.
                    continue;
                }

                acquireEffect.OnRelicAcquired(relicEffectParams);
            }

            if (effect is IRuleModifyingRelicAcquiredRelicEffect ruleModifyingEffect)
            {
                if (!ruleModifyingEffect.AreConditionsTrue(cardStatistics))
                {
                    continue;
                }

                ruleModifyingEffect.OnRelicAcquired(ruleModifyingRelicEffectParams);
            }
        }

        // The relic is marked as acquire-triggered even if none of its effects passed their
        // conditions or matched either interface.
        relicState.SetAcquireTriggered(true);
    }

    /// <summary>
    /// Calls OnRelicRemoved only on IRelicAcquireRelicEffect effects, with no condition, preview or
    /// placement-phase checks. Rule-modifying acquire effects get no removal call here.
    /// </summary>
    public void ApplyRelicRemovedRelicEffect(RelicState relicState)
    {
        Log.Info(LogGroups.Gameplay, "Blessing " + relicState.GetAssetName() + " removed");

        foreach (var effect in relicState.GetEffects())
        {
            if (effect is IRelicAcquireRelicEffect removeEffect)
            {
                removeEffect.OnRelicRemoved(relicEffectParams);
            }
        }
    }

    /// <summary>
    /// A negative roomIndex means no room was given. For example, -1 is replaced with
    /// roomManager.GetSelectedRoom() before the params are built.
    /// </summary>
    public void PreApplyCardPlayedRelicEffects(CardState cardState, int roomIndex, SpawnPoint dropLocation, bool fromDirectPlay = true)
    {
        if (roomIndex < 0)
        {
            roomIndex = roomManager.GetSelectedRoom();
        }

        var cardPlayedRelicEffectParams = new CardPlayedRelicEffectParams(this.relicEffectParams)
        {
            cardState = cardState,
            roomIndex = roomIndex,
            dropLocation = dropLocation,
            cardStatistics = cardStatistics,
            fromDirectPlay = fromDirectPlay
        };

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
                {
                    continue;
                }

                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IPreCardPlayedRelicEffect preCardPlayedEffect)
                    {
                        if (!saveManager.PreviewMode || preCardPlayedEffect.CanApplyInPreviewMode)
                        {
                            // Both checks short-circuit, so TestEffectOnPreCardPlayed only runs
                            // when the conditions hold, and the effect is applied only if the test
                            // passes. No trigger notification is sent from this path.
                            if (preCardPlayedEffect.AreConditionsTrue(cardStatistics) && preCardPlayedEffect.TestEffectOnPreCardPlayed(cardPlayedRelicEffectParams, allGameManagers.GetCoreManagers()))
                            {
                                preCardPlayedEffect.ApplyEffectOnPreCardPlayed(cardPlayedRelicEffectParams, allGameManagers.GetCoreManagers());
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The discard params copy triggeredByCard and triggeredCard from the CardManager discard
    /// params and add the played card.
    /// </summary>
    public void HandleDiscardModifierRelicEffects(CardState playedCard, CardManager.DiscardCardParams discardCardParams)
    {
        var discardRelicEffectParams = new DiscardModifierRelicEffectParams(relicEffectParams)
        {
            playedCard = playedCard,
            triggeredByCard = discardCardParams.triggeredByCard,
            triggeredCard = discardCardParams.triggeredCard
        };
        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
                {
                    continue;
                }

                foreach (var effect in relic.GetEffects())
                {
                    // Preview mode blocks every discard modifier regardless of
                    // CanApplyInPreviewMode, and no AreConditionsTrue check is made on this path.
                    if (effect is IDiscardModifierRelicEffect discardModifierEffect)
                        if (!saveManager.PreviewMode)
                            discardModifierEffect.HandleSpecialDiscard(discardRelicEffectParams, allGameManagers.GetCoreManagers());
                }
            }
        }
    }

    /// <summary>
    /// stacksAdded is threaded through the effects. The params object carries the running count,
    /// and after each effect the count is copied back into the ref argument. A null relicEffects
    /// list is replaced with an empty one so effects can read it safely.
    /// </summary>
    public void OnStatusEffectAddedApplyMultiplier(CharacterState characterState, string statusId, ref int stacksAdded, List<IOnStatusEffectAddedRelicEffect> relicEffects, Type fromEffectType)
    {
        var relicEffectsParams = new OnStatusEffectAddedRelicEffectParams(relicEffectParams)
        {
            characterState = characterState,
            statusId = statusId,
            stacksAdded = stacksAdded,
            relicEffects = relicEffects ?? new List<IOnStatusEffectAddedRelicEffect>(),
            fromEffectType = fromEffectType,
        };

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IOnStatusEffectAddedRelicEffect relicEffect)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            // In preview mode, continue skips only this effect; later effects on
                            // the same relic still run.
                            if (saveManager.PreviewMode)
                            { 
                                if(!effect.CanApplyInPreviewMode)
                                {
                                    continue;
                                }
                            }

                            // If this effect changes params.stacksAdded from 2 to 4, stacksAdded
                            // becomes 4, and the next effect reads 4 from the same params object.
                            relicEffect.OnStatusEffectAddedApplyMultiplier(relicEffectsParams);

                            stacksAdded = relicEffectsParams.stacksAdded;
                        }
                    }
                }
            }
        }
    } // OnStatusEffectAddedApplyMultiplier

    /// <summary>
    /// Same pass over the effects as the multiplier method, but it calls
    /// OnStatusEffectAddedApplyAdder. Callers that need multipliers before adders must call the two
    /// methods in that order.
    /// </summary>
    public void OnStatusEffectAddedApplyAdder(CharacterState characterState, string statusId, ref int stacksAdded, List<IOnStatusEffectAddedRelicEffect> relicEffects, Type fromEffectType)
    {
        var relicEffectsParams = new OnStatusEffectAddedRelicEffectParams(relicEffectParams)
        {
            characterState = characterState,
            statusId = statusId,
            stacksAdded = stacksAdded,
            relicEffects = relicEffects ?? new List<IOnStatusEffectAddedRelicEffect>(),
            fromEffectType = fromEffectType,
        };

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IOnStatusEffectAddedRelicEffect relicEffect)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            if (saveManager.PreviewMode)
                            {
                                if (!effect.CanApplyInPreviewMode)
                                {
                                    continue;
                                }
                            }

                            relicEffect.OnStatusEffectAddedApplyAdder(relicEffectsParams);

                            stacksAdded = relicEffectsParams.stacksAdded;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reuses the added-status params type for removal. relicEffects is left unset, while
    /// fromEffectType and fromCardUpgrade come from removeParams; stacksAdded is passed in and
    /// returned through the ref.
    /// </summary>
    public void ApplyStatusEffectRemoved(CharacterState characterState, string statusId, ref int stacksAdded, CharacterState.RemoveStatusEffectParams removeParams)
    {
        var relicEffectsParams = new OnStatusEffectAddedRelicEffectParams(relicEffectParams)
        {
            characterState = characterState,
            statusId = statusId,
            stacksAdded = stacksAdded,
            fromEffectType = removeParams.fromEffectType,
            fromCardUpgrade = removeParams.fromCardUpgrade,
        };

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IOnStatusEffectAddedRelicEffect relicEffect)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            if (saveManager.PreviewMode)
                            {
                                if (!effect.CanApplyInPreviewMode)
                                {
                                    continue;
                                }
                            }

                            relicEffect.OnStatusEffectRemoved(relicEffectsParams);

                            stacksAdded = relicEffectsParams.stacksAdded;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Works on a copy, so the caller's stack data is never changed. The count goes through all
    /// multipliers first and then through the adders, each of which is itself multiplied.
    /// </summary>
    public int GetStatusEffectStacksModifiedByRelics(StatusEffectStackData statusEffectStackData, CharacterState onCharacter = null, Type fromEffectType = null, bool includeAdders = true, bool deferred = false)
    {
        var modifiedStatusEffectStackData = statusEffectStackData.Copy();

        modifiedStatusEffectStackData.count = GetStatusEffectStacksModifiedByRelicsMultiplier(modifiedStatusEffectStackData, onCharacter);

        // Adders are skipped for stacks coming from the transfer and multiply card effects listed
        // here. For those, only multipliers change the count.
        if (includeAdders &&
            fromEffectType != typeof(CardEffectTransferAllStatusEffects) &&
            fromEffectType != typeof(CardEffectMultiplyStatusEffect) &&
            fromEffectType != typeof(CardEffectTransferAllStatusEffectsFromUnit))
        {
            modifiedStatusEffectStackData.count = GetStatusEffectStacksModifiedByRelicsAdder(modifiedStatusEffectStackData, onCharacter, deferred);
        }

        return modifiedStatusEffectStackData.count;
    } // GetStatusEffectStacksModifiedByRelics

    /// <summary>
    /// Each multiplier receives the count produced by the previous one, so the results compound. No
    /// condition, preview or placement-phase check is made on this path.
    /// </summary>
    public int GetStatusEffectStacksModifiedByRelicsMultiplier(StatusEffectStackData statusEffectStackData, CharacterState onCharacter)
    {
        var newStatusEffectStackData = statusEffectStackData.Copy();

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IOnStatusEffectAddedRelicEffect relicEffect)
                    {
                        newStatusEffectStackData.count = relicEffect.GetModifiedStatusEffectStacksFromMultiplier(newStatusEffectStackData, onCharacter);
                    }
                }
            }
        }

        return newStatusEffectStackData.count;
    }

    /// <summary>
    /// Effects see a count that already includes earlier additions. deferred selects
    /// GetStatusEffectStacksToAddDeferred instead of GetStatusEffectStacksToAdd.
    /// </summary>
    public int GetStatusEffectStacksModifiedByRelicsAdder(StatusEffectStackData statusEffectStackData, CharacterState onCharacter, bool deferred)
    {
        var newStatusEffectStackData = statusEffectStackData.Copy();

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IOnStatusEffectAddedRelicEffect relicEffect)
                    {
                        var toAddStacks = deferred ?
                            relicEffect.GetStatusEffectStacksToAddDeferred(newStatusEffectStackData, onCharacter) :
                            relicEffect.GetStatusEffectStacksToAdd(newStatusEffectStackData, onCharacter);

                        // The added amount goes into a separate copy so it can be passed through
                        // the multipliers on its own, without changing the running total.
                        var angryStackData = newStatusEffectStackData.Copy();

                        angryStackData.count = toAddStacks;

                        // Each addition is multiplied before it is summed. With a base of 4, an
                        // adder of 2 and a doubling multiplier, 2 becomes 4 and the total becomes
                        // 8.
                        var addedModifiedStacks = GetStatusEffectStacksModifiedByRelicsMultiplier(angryStackData, onCharacter);

                        newStatusEffectStackData.count += addedModifiedStacks;
                    }
                }
            }
        }

        return newStatusEffectStackData.count;
    } // GetStatusEffectStacksModifiedByRelicsAdder

    /// <summary>
    /// A null unit returns the count unchanged and without clamping; otherwise every passing
    /// modifier is added to the count.
    /// </summary>
    public int GetUnitSpawnCountModifiedByRelics(CharacterData spawningUnitData, int unitSpawnCount, Team.Type spawningOnTeam)
    {
        if (spawningUnitData == null)
        {
            return unitSpawnCount;
        }

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IUnitSpawnCountModifierRelicEffect unitSpawnCountModifierEffect)
                    {
                        if (unitSpawnCountModifierEffect.AreConditionsTrue(cardStatistics))
                        {
                            unitSpawnCount += unitSpawnCountModifierEffect.GetUnitSpawnCountModifier(spawningUnitData, spawningOnTeam);

                            // Outside preview mode, each effect whose conditions hold is reported
                            // as triggered, even if its modifier was zero.
                            if (!saveManager.PreviewMode)
                            {
                                NotifyRelicTriggered(triggeredRelic: relic, triggeredEffect: unitSpawnCountModifierEffect);
                            }
                        }
                    }
                }
            }

            // Clamps the sum at zero: a count of 1 with a -2 modifier gives -1, and 0 is returned.
            return Mathf.Max(0, unitSpawnCount);
        }
    }

    /// <summary>
    /// Sums additional attack from every matching effect, starting at 0, with only the preview-mode
    /// filter and no condition check.
    /// </summary>
    public int GetAdditionalAttackFromRelics(CharacterState character)
    {
        int attackStat = 0;

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IAddAttackRelicEffect addAttack)
                    {
                        if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                        {
                            attackStat += addAttack.GetAdditionalAttack(character);
                        }
                    }
                }
            }

            return attackStat;
        }
    }

    /// <summary>
    /// Starts at 1 and multiplies in each effect's factor. Two effects returning 1.5 and 2 give 3,
    /// and no matching effects leave 1.
    /// </summary>
    public float GetLateAttackMultiplierFromRelics(Team.Type characterTeam, bool isCharacterChampion)
    {
        float attackMultiplier = 1f;

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IMultiplyAttackLateRelicEffect multiplyLate)
                    {
                        if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                        {
                            attackMultiplier *= multiplyLate.GetMultiplier(characterTeam, isCharacterChampion);
                        }
                    }
                }
            }

            return attackMultiplier;
        }
    }

    /// <summary>
    /// The first effect that reports the room as blocked ends both loops; the flag is checked after
    /// the inner loop so the outer loop stops too.
    /// </summary>
    public bool GetRoomSummonBlocked(int roomIndex)
    {
        bool isRoomBlocked = false;

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IBlockRoomSummonRelicEffect blockRoomSummon)
                    {
                        if (blockRoomSummon.GetIsRoomSummonBlocked(roomIndex, combatManager))
                        {
                            isRoomBlocked = true;
                            break;
                        }
                    }
                }

                if (isRoomBlocked)
                {
                    break;
                }
            }

            return isRoomBlocked;
        }
    }

    /// <summary>
    /// suppressingRelic is set before any return, so it is null unless a relic vetoes the removal.
    /// </summary>
    public bool GetShouldRemove(bool removeAtContext, string statusId, CharacterState characterState, out RelicState suppressingRelic)
    {
        suppressingRelic = null;

        bool shouldRemove = removeAtContext;
        // When the context does not already call for removal, no relic is consulted; relics can
        // only block a removal, never cause one.
        if (!shouldRemove)
        {
            return false;
        }

        var statusEffectRelicEffectParams = new GetShouldRemoveRelicEffectParams(relicEffectParams)
        {
            characterState = characterState,
            statusId = statusId,
        };

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IShouldRemoveStatusEffectRelicEffect statusEffectRelicEffect)
                    {
                        if (saveManager.PreviewMode)
                        {
                            if (!effect.CanApplyInPreviewMode)
                            {
                                continue;
                            }
                        }

                        // The first matching effect that returns false vetoes the removal, and its
                        // relic is reported. Effects after it are not asked.
                        shouldRemove = statusEffectRelicEffect.GetShouldRemove(statusEffectRelicEffectParams);
                        if (!shouldRemove)
                        {
                            suppressingRelic = relic;
                            return false;
                        }
                    }
                }
            }

            // Reaching here means no effect vetoed, including when there are no relics at all, so
            // removal goes ahead.
            return true;
        }
    } // GetShouldRemove

    /// <summary>
    /// No placement-phase check and no trigger notification on this path. Preview mode is checked
    /// after conditions, so AreConditionsTrue still runs during preview.
    /// </summary>
    public void ApplyOnCardTraitAddedRelicEffects(CardState cardState, CardTraitData cardTraitData)
    {
        var relicEffectParams = new OnCardTraitAddedRelicEffectParams(this.relicEffectParams)
        {
            cardState = cardState,
            cardTraitData = cardTraitData
        };

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IOnCardTraitAddedRelicEffect onCardTraitAddedRelicEffect)
                    {
                        if (onCardTraitAddedRelicEffect.AreConditionsTrue(cardStatistics))
                        {
                            if (!saveManager.PreviewMode || effect.CanApplyInPreviewMode)
                            {
                                onCardTraitAddedRelicEffect.OnCardTraitAdded(relicEffectParams, allGameManagers.GetCoreManagers());
                            }
                        }
                    }
                }
            }
        }
    }

    public void ApplyCardDrawnRelicEffects(CardState cardState)
    {
        var relicEffectParams = new CardDrawnRelicEffectParams(this.relicEffectParams)
        {
            cardState = cardState,
            cardStatistics = cardStatistics
        };

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
                {
                    continue;
                }

                foreach (var effect in relic.GetEffects())
                {
                    if (effect is ICardDrawnRelicEffect onCardDrawn)
                    {
                        // ApplyEffectOnCardDrawn runs only when the conditions hold, and its bool
                        // result decides whether the relic is reported as triggered. No
                        // preview-mode check is made here.
                        if (onCardDrawn.AreConditionsTrue(cardStatistics) && onCardDrawn.ApplyEffectOnCardDrawn(relicEffectParams, allGameManagers.GetCoreManagers()))
                        {
                            NotifyRelicTriggered(triggeredRelic: relic, triggeredEffect: onCardDrawn);
                        }
                    }
                }
            }

            // Drawing a card also counts as adding it to hand, so hand effects run after every
            // draw effect. That call fetches its own pooled relic list.
            ApplyCardAddedToHandRelicEffects(cardState);
        }
    }

    /// <summary>
    /// Called directly for cards entering the hand by other means, and from
    /// ApplyCardDrawnRelicEffects after draw effects.
    /// </summary>
    public void ApplyCardAddedToHandRelicEffects(CardState cardState)
    {
        var relicEffectParams = new CardAddedToHandRelicEffectParams(this.relicEffectParams)
        {
            cardState = cardState
        };

        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            foreach (var relic in currentRelicStates)
            {
                if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
                {
                    continue;
                }

                foreach (var effect in relic.GetEffects())
                {
                    if (effect is IOnCardAddedToHandRelicEffect onCardDrawn)
                    {
                        if (onCardDrawn.AreConditionsTrue(cardStatistics) && onCardDrawn.OnCardAdded(relicEffectParams, allGameManagers.GetCoreManagers()))
                        {
                            NotifyRelicTriggered(triggeredRelic: relic, triggeredEffect: onCardDrawn);
                        }
                    }
                }
            }
        }
    }

    public AdditionalChampions GetShouldAddAlliedChampionCardToStartingDeck()
    {
        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            var selectedSouls = saveManager.GetSelectedSouls();
            AdditionalChampions additionalChampion = AdditionalChampions.None;

            // An add-all-champions effect takes priority. Only if no relic has one is an
            // allied-champion effect checked, giving AlliedOnly; otherwise None.
            if (currentRelicStates.Any(r => r.HasEffectOfType<RelicEffectAddAllChampionsToDeck>()))
            {
                additionalChampion = AdditionalChampions.AllFour;
            }
            else if (currentRelicStates.Any(r => r.HasEffectOfType<RelicEffectAddAlliedChampionToDeck>() || r.HasEffectOfType<RelicEffectAddAlliedChampionToDeckAndRandomUpgradeItAtLightforge>()))
            {
                additionalChampion = AdditionalChampions.AlliedOnly;
            }

            return additionalChampion;
        }
    }

    /// <summary>
    /// The relicEffectParams parameter hides the field of the same name, so effects get the
    /// caller's params here rather than the shared field.
    /// </summary>
    public int ApplyTowerDamageTakenModifiedRelicEffects(int towerDamage, RelicEffectParams relicEffectParams)
    {
        using (GenericPools.GetList(out List<ITowerDamageTakenModifiedRelicEffect> modifiedTowerDamageEffects))
        {
            using (GenericPools.GetList<RelicState>(out var currentRelicStates))
            {
                GetCurrentRelics(currentRelicStates);

                foreach (var relic in currentRelicStates)
                {
                    if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
                    {
                        continue;
                    }

                    foreach (var effect in relic.GetEffects())
                    {
                        if (effect is ITowerDamageTakenModifiedRelicEffect towerDamageModifier)
                        {
                            // Effects are collected first and filtered afterwards, so the preview
                            // and condition checks run only after every placement-allowed relic
                            // has been scanned.
                            modifiedTowerDamageEffects.Add(towerDamageModifier);
                        }
                    }
                }

                foreach (var modifiedTowerDamage in modifiedTowerDamageEffects)
                {
                    if (modifiedTowerDamage.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (modifiedTowerDamage.AreConditionsTrue(cardStatistics))
                        {
                            // Damage is chained: each effect receives the value returned by the
                            // previous one.
                            towerDamage = modifiedTowerDamage.ApplyModifiedDamage(towerDamage, relicEffectParams, allGameManagers.GetCoreManagers());
                        }
                    }
                }

                return towerDamage;
            }
        } // using portion
    } // ApplyTowerDamageTakenModifiedRelicEffects

    /// <summary>
    /// Unlike the taken variant, this uses the relicEffectParams field, and every condition-passing
    /// effect runs regardless of preview mode.
    /// </summary>
    public int ApplyTowerDamageDealtModifiedRelicEffects(int damage, bool triggerRelics, CharacterState targetCharacter = null)
    {
        using (GenericPools.GetList<RelicState>(out var currentRelicStates))
        {
            GetCurrentRelics(currentRelicStates);

            // The persistent pyre damage increase is added before any relic effect, and a null
            // persistent state adds 0. With 10 damage and an increase of 2, the first effect
            // receives 12.
            damage += saveManager.GetRelicPersistentState()?.GetPyreDamageIncrease() ?? 0;

            foreach (var relic in currentRelicStates)
            {
                if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
                {
                    continue;
                }

                foreach (var effect in relic.GetEffects())
                {
                    if (effect is ITowerDamageDealtModifiedRelicEffect towerDamageModifier)
                    {
                        if (towerDamageModifier.AreConditionsTrue(cardStatistics))
                        {
                            // triggerRelics is passed through to each effect, and each effect
                            // returns the damage the next one starts from.
                            damage = towerDamageModifier.ApplyModifiedDamageDealt(damage, relicEffectParams, triggerRelics, targetCharacter);
                        }
                    }
                }
            }

            return damage;
        }
    } // ApplyTowerDamageDealtModifiedRelicEffects

    /// <summary>
    /// The game-run managers are fetched once and given to every effect, and each effect receives
    /// the same towerDamage value because nothing is chained.
    /// </summary>
    public void ApplyTowerDamageTakenRelicEffects(int towerDamage)
    {
        var gameRunManagers = allGameManagers.GetGameRunManagers();

        using (GenericPools.GetList(out List<ITowerDamageTakenRelicEffect> damageTakenEffects))
        {
            using (GenericPools.GetList<RelicState>(out var currentRelicStates))
            {
                GetCurrentRelics(currentRelicStates);

                foreach (var relic in currentRelicStates)
                {
                    if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
                    {
                        continue;
                    }

                    foreach (var effect in relic.GetEffects())
                    {
                        if (effect is ITowerDamageTakenRelicEffect towerDamageEffect)
                        {
                            damageTakenEffects.Add(towerDamageEffect);
                        }
                    }
                }

                // Collected effects are filtered by preview mode and conditions in collection
                // order, then triggered with the damage taken.
                foreach (var damageTaken in damageTakenEffects)
                {
                    if (damageTaken.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (damageTaken.AreConditionsTrue(cardStatistics))
                        {
                            damageTaken.TriggerEffectOnDamage(towerDamage, gameRunManagers);
                        }
                    }
                }
            }
        } // using portion
    } // ApplyTowerDamageTakenRelicEffects
}
