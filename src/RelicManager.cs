/*
 * Collects the relics now in play and runs their effects at fixed game moments: acquisition, turn
 * and draw phases, start of run, leaving a destination, room selection, card cost payment,
 * discards and deck removal. Each dispatch method refills a pooled list through GetCurrentRelics
 * and walks every effect of every relic. It type-tests each effect, then usually checks the
 * preview-mode allowance, the effect's conditions and a Test call before applying it and reporting
 * the trigger. Start wires the relic events and OnDestroy unwires them. Trigger-count and
 * exhaust-count modifiers build up as monster-team relics register, and ResetRelicCounters clears
 * them.
 */
using DepInjection;
using LansaLix;
using UnityEngine.AddressableAssets;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LansaLix.Logging;

public sealed partial class RelicManager : MonoBehaviour, ICharacterNotifications, IDeckNotifications, IProvider, IClient
{
    // Core System Dependencies for managers
    [SerializeField, AssertNotNull]
    private AllGameData allGameData = null;
    /// <summary>
    /// Used mainly for GetCoreManagers, which builds the manager bundle handed to most effect Test
    /// and Apply calls.
    /// </summary>
    private AllGameManagers allGameManagers = null;
    /// <summary>
    /// Supplies saved relics, the deck, gold and the preview-mode flag. Only GetCurrentRelics tests
    /// it for null; every other use dereferences it directly.
    /// </summary>
    private SaveManager saveManager = null;
    private ScreenManager screenManager = null;

    // Combat Manager Dependencies
    private MonsterManager monsterManager;
    /// <summary>
    /// Supplies hero blessings to GetCurrentRelics. OnDestroy also removes this object from its
    /// character notifications.
    /// </summary>
    private HeroManager heroManager;
    private CardManager cardManager;
    private RoomManager roomManager;
    private PlayerManager playerManager;
    /// <summary>
    /// May be null. Each placement-phase skip checks it before reading IsPlacementPhase, while
    /// ApplyTimingRelicEffects calls TestBattleOver on it without a check.
    /// </summary>
    private CombatManager combatManager;

    // Battle UI Dependencies
    private PopupNotificationManager popupNotificationManager;
    /// <summary>
    /// Chosen over popupNotificationManager when the popup source reports a screen-space position,
    /// and used as the parent for screen-centre popups.
    /// </summary>
    private PopupNotificationManagerScreenSpace popupNotificationManagerScreenSpace;

    /// <summary>
    /// Passed to every effect's AreConditionsTrue, so an effect's gating is judged against these
    /// statistics at the moment of the call.
    /// </summary>
    private CardStatistics cardStatistics;

    /// <summary>
    /// Reads the save manager on every access instead of caching, so it always reflects the current
    /// save.
    /// </summary>
    private BalanceData.TimingData ActiveTiming => saveManager.GetActiveTiming();

    /// <summary>
    /// Sum of GetModifier over exhaust play-count effects whose conditions held when their relic
    /// registered. For example, relics giving +1 and +2 produce 3. Only ResetRelicCounters sets it
    /// back to zero.
    /// </summary>
    private int playCountForExhaustModifier = 0;

    private EndTurnPreHandDiscardRelicEffectParams cachedEndTurnPreHandDiscardRelicEffectParams;

    /// <summary>
    /// Clears the caller's list before filling it, so a reused pooled list never keeps stale
    /// entries. Hero blessings are added first and saved relics after them, which fixes the
    /// iteration order every dispatch loop uses. A manager that fails the implicit bool test adds
    /// nothing.
    /// </summary>
    private void GetCurrentRelics(List<RelicState> relicStates)
    {
        relicStates.Clear();

        if (heroManager)
        {
            relicStates.AddRange(heroManager.GetHeroBlessings());
        }
        if (saveManager)
        {
            saveManager.GetAllRelics(relicStates);
        }
    }

    #region Startup and Cleanup

    public AllGameData GetAllGameData()
    {
        return allGameData;
    }

    /// <summary>
    /// Passes the save manager's flag straight through. Popups, pending notifications and most
    /// effects consult the same flag.
    /// </summary>
    public bool PreviewMode
    {
        get
        {
            return saveManager.PreviewMode;
        }
    }

    /// <summary>
    /// relicEffectParams must point back to this manager before any effect receives it. The three
    /// relic events are subscribed here and must match the removals in OnDestroy.
    /// </summary>
    private void Start()
    {
        relicEffectParams.relicManager = this;
        DepInjector.AddProvider(this);

        RelicAdded.AddListener(OnRelicAdded);
        RelicTriggered.AddListener(OnRelicTriggered);
        RelicTriggerAttempted.AddListener(OnRelicTriggerAttempted);
    }

    /// <summary>
    /// Mirrors Start and also removes the card statistics signal handlers and the character
    /// notifications, skipping any of those objects that are not set.
    /// </summary>
    private void OnDestroy()
    {
        DepInjector.Remove<RelicManager>(this);

        if (cardStatistics != null)
        {
            cardStatistics.onIncrementedSignal.RemoveListener(OnStatIncremented);
            cardStatistics.onEndDurationSignal.RemoveListener(OnStatDurationSignal);
        }

        heroManager?.RemoveCharactersNotification(this);

        monsterManager?.RemoveCharactersNotification(this);

        RelicAdded.RemoveListener(OnRelicAdded);
        RelicTriggered.RemoveListener(OnRelicTriggered);
        RelicTriggerAttempted.RemoveListener(OnRelicTriggerAttempted);
    }

    /// <summary>
    /// The Contains check keeps a listener from being registered twice, so each listener receives
    /// each relic notification only once.
    /// </summary>
    public void AddRelicNotifications(IRelicNotifications notifications)
    {
        if (!relicNotifications.Contains(notifications))
        {
            relicNotifications.Add(notifications);
        }
    }

    /// <summary>
    /// List removal of a listener that was never added just returns false and changes nothing.
    /// </summary>
    public void RemoveRelicNotifications(IRelicNotifications notifications)
    {
        relicNotifications.Remove(notifications);
    }

    /// <summary>
    /// Runs when a relic is added. Acquire effects fire only if the relic has not already recorded
    /// its acquire trigger, so reloading a relic does not repeat them. Its card-modifier, merchant
    /// and deck-changed effects are applied next, then counters are registered for monster-team
    /// relics. Finally all relics and the listeners are told about the addition, which also happens
    /// when newRelic is null.
    /// </summary>
    private void OnRelicAdded(IReadOnlyList<RelicState> relics, RelicState newRelic, Team.Type team, bool updateTrackedValuesForUnlocks)
    {
        // Only run acquire triggers when the relic was added for the first time 
        if (newRelic != null && !newRelic.GetAcquireTriggered())
        {
            Log.Info(LogGroups.Gameplay, $"Blessing {newRelic.GetAssetName()} added to {team}",LogOptions.None);
            ApplyRelicAcquiredRelicEffect(newRelic);
        }
        if (newRelic != null)
        {
            foreach (IRelicEffect relicEffect in newRelic.GetEffects())
            {
                // The whole relic's modifiers are applied to the deck and grafted cards once for
                // each card-modifier effect the relic carries.
                if (relicEffect is ICardModifierRelicEffect cardModifierRelicEffect)
                {
                    List<CardState> deckCards = saveManager.GetDeckState();
                    ApplyCardStateModifiers(newRelic, deckCards);
                    ApplyCardStateModifiers(newRelic, saveManager.GetGraftedCardStates());
                }
                if (relicEffect is IMerchantRelicEffect merchantEffect)
                {
                    // Sets gold to its own current value with the second argument false, so gold
                    // handling runs again while the new relic's merchant effect is in play.
                    saveManager.SetGold(saveManager.GetGold(), false);
                }
                if (relicEffect is IDeckChangedRelicEffect deckEffect)
                {
                    deckEffect.ApplyDeckChanged(relicEffectParams);
                }
            }
            // Only relics added to the monster team feed the trigger-count and exhaust-count
            // modifiers.
            if (team == Team.Type.Monsters)
            {
                RegisterRelic(newRelic, updateTrackedValuesForUnlocks);
            }
        }
        // Every relic in the list is notified, not just the new one, so scaling effects on older
        // relics can react to the addition.
        NotifyRelicsOfNewRelic(relics);
        relicNotifications.ForEach(rn => rn.RelicAddedNotification(relics, newRelic, team));
    }

    /// <summary>
    /// Each scaling effect sees every deck card once. With 3 relics holding one scaling effect each
    /// and a 10-card deck, OnAnyRelicAdded runs 30 times. The deck is fetched again for each relic.
    /// </summary>
    private void NotifyRelicsOfNewRelic(IReadOnlyList<RelicState> relics)
    {
        // If this method grows it should be broken up into the relevant methods used above. Will need to decide which IRelicEffects handle which signals.
        foreach (RelicState relicState in relics)
        {
            List<CardState> deckCards = saveManager.GetDeckState();

            foreach (IRelicEffect relicEffect in relicState.GetEffects())
            {
                if (relicEffect is IScalingRelicEffect scalingRelicEffect)
                {
                    foreach (CardState cardState in deckCards)
                    {
                        scalingRelicEffect.OnAnyRelicAdded(cardState, this, saveManager, cardManager);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Forwards the trigger to listeners in registration order. Listeners must not add or remove
    /// notifications during the callback, because changing a List while it is enumerated throws.
    /// </summary>
    private void OnRelicTriggered(RelicState relic, IRelicEffect triggeredEffect)
    {
        foreach (IRelicNotifications relicNotification in relicNotifications)
        {
            relicNotification.RelicTriggeredNotification(relic, triggeredEffect);
        }
    }

    /// <summary>
    /// Same forwarding as OnRelicTriggered, but for an attempted trigger, which listeners receive
    /// through a separate callback.
    /// </summary>
    private void OnRelicTriggerAttempted(RelicState relic, IRelicEffect triggeredEffect)
    {
        foreach (IRelicNotifications relicNotification in relicNotifications)
        {
            relicNotification.RelicTriggerAttemptedNotification(relic, triggeredEffect);
        }
    }

    public bool HasPendingNotification()
    {
        return pendingRelicNotifications.Count > 0;
    }

    /// <summary>
    /// Effects that cannot show notifications, and all effects in preview mode, are dropped here
    /// rather than queued. Queued effects come out in the order they went in.
    /// </summary>
    public void AddPendingNotification(IRelicEffect relicEffectToAdd)
    {
        if (relicEffectToAdd.CanShowNotifications && !saveManager.PreviewMode)
        {
            pendingRelicNotifications.Enqueue(relicEffectToAdd);
        }
    }

    /// <summary>
    /// Returns false and leaves the out value at its default when nothing is queued.
    /// </summary>
    public bool TryDequeuePendingNotification(out IRelicEffect relicEffectNotification)
    {
        return pendingRelicNotifications.TryDequeue(out relicEffectNotification);
    }

    /// <summary>
    /// The counter updates run on every registration, so registering the same relic twice adds its
    /// modifiers twice unless ResetRelicCounters runs in between. Unlock tracking is registered
    /// only when the caller asks for it.
    /// </summary>
    private void RegisterRelic(RelicState relicState, bool updateTrackedValuesForUnlocks)
    {
        UpdateTriggerFireCountModifier(relicState);
        UpdatePlayCountForExhaustModifier(relicState);
        if (updateTrackedValuesForUnlocks)
        {
            foreach (IRelicEffect relicEffect in relicState.GetEffects())
            {
                relicEffect.RegisterUpdateTrackedValuesForUnlocks(relicState, saveManager);
            }
        }
    }

    /// <summary>
    /// Clears everything RegisterRelic accumulates. It must run before relics are registered again,
    /// or their modifiers stack on top of the old totals.
    /// </summary>
    public void ResetRelicCounters()
    {
        triggerFireCountModifiers.Clear();
        excludedCardTriggersFromCountModifiers.Clear();
        playCountForExhaustModifier = 0;
    }

    /// <summary>
    /// Adds each qualifying effect's modifier to the per-trigger totals. For example, a +1 effect
    /// on a trigger followed by a +2 effect on the same trigger leaves a total of 3. Effects whose
    /// conditions fail at registration contribute nothing, and are not re-checked later.
    /// </summary>
    private void UpdateTriggerFireCountModifier(RelicState relicState)
    {
        foreach (IRelicEffect relicEffect in relicState.GetEffects())
        {
            if (relicEffect is RelicEffectModifyTriggerCount relicEffectModifyTriggerCount)
            {
                if (relicEffectModifyTriggerCount.AreConditionsTrue(cardStatistics))
                {
                    // When this is true, the modifier is added to every trigger value rather than
                    // clearing anything, and the single trigger from GetTrigger is ignored.
                    bool clearAllExistingTriggers = relicEffectModifyTriggerCount.GetAllTriggers();

                    int triggerCountModifier = relicEffectModifyTriggerCount.GetTriggerCountModifier();
                    CharacterTriggerData.Trigger triggerType = relicEffectModifyTriggerCount.GetTrigger();

                    if (!clearAllExistingTriggers)
                    {
                        if (triggerFireCountModifiers.ContainsKey(triggerType))
                        {
                            triggerFireCountModifiers[triggerType] += relicEffectModifyTriggerCount.GetTriggerCountModifier();
                        }
                        else
                        {
                            triggerFireCountModifiers.Add(triggerType, relicEffectModifyTriggerCount.GetTriggerCountModifier());
                        }
                    }
                    else
                    {
                        // Enumerates every defined trigger value and adds the modifier to each
                        // one, except the two spawn triggers skipped below.
                        foreach (object trigger in System.Enum.GetValues(typeof(CharacterTriggerData.Trigger)))
                        {
                            triggerType = (CharacterTriggerData.Trigger)trigger;
                            // If we are clearing all we don't want to include OnSpawn stuff that isn't from card since that will cause them to go off again from being summoned.
                            if (triggerType == CharacterTriggerData.Trigger.OnSpawnNotFromCard || triggerType == CharacterTriggerData.Trigger.OnUnscaledSpawn)
                            {
                                continue;
                            }
                            // Uses the same add-or-insert step as the single-trigger path, so
                            // all-trigger and single-trigger effects stack on the same totals.
                            if (triggerFireCountModifiers.ContainsKey(triggerType))
                            {
                                triggerFireCountModifiers[triggerType] += relicEffectModifyTriggerCount.GetTriggerCountModifier();
                            }
                            else
                            {
                                triggerFireCountModifiers.Add(triggerType, relicEffectModifyTriggerCount.GetTriggerCountModifier());
                            }
                        }
                    }

                    // Handle tracking the cards we want to exclude from the modifier.
                    foreach (CardTriggerType excludedCardTriggerType in relicEffectModifyTriggerCount.GetExcludedCardTriggers())
                    {
                        // Exclusions are kept without duplicates and stay in effect until
                        // ResetRelicCounters, even when the relic that added them is later
                        // removed.
                        if (!excludedCardTriggersFromCountModifiers.Contains(excludedCardTriggerType))
                        {
                            excludedCardTriggersFromCountModifiers.Add(excludedCardTriggerType);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Answers from the exclusion list built at registration, not from the relics now in play.
    /// </summary>
    public bool ShouldIgnoreFireCountModification(CardTriggerType cardTrigger)
    {
        return excludedCardTriggersFromCountModifiers.Contains(cardTrigger);
    }

    /// <summary>
    /// Scans the live relic list rather than the accumulated totals, and does not check effect
    /// conditions. It can therefore report true for an effect whose conditions failed when it
    /// registered. The pooled list goes back to the pool on every exit, including the early return.
    /// </summary>
    public bool HasTriggerCountModifierRelicEffect(CharacterTriggerData.Trigger queryTrigger, Team.Type affectedTeam = Team.Type.Monsters)
    {
        using var stats = GenericPools.GetList<RelicState>(out var relics);
        GetCurrentRelics(relics);
        foreach (RelicState relic in relics)
        {
            foreach (IRelicEffect relicEffect in relic.GetEffects())
            {
                if (relicEffect is RelicEffectModifyTriggerCount modifyTriggerCountEffect &&
                    modifyTriggerCountEffect.HasTriggerCountModifier(queryTrigger, affectedTeam))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Sums the modifiers of qualifying effects into the shared counter, with the same condition
    /// timing as the trigger-count modifiers.
    /// </summary>
    private void UpdatePlayCountForExhaustModifier(RelicState relicState)
    {
        foreach (IRelicEffect relicEffect in relicState.GetEffects())
        {
            if (relicEffect is RelicEffectModifyPlayCountForExhaust modifyPlayCountForExhaustEffect)
            {
                if (modifyPlayCountForExhaustEffect.AreConditionsTrue(cardStatistics))
                {
                    playCountForExhaustModifier += modifyPlayCountForExhaustEffect.GetModifier();
                }
            }
        }
    }

    private void OnStatIncremented(CardState affectedCard, CardStatistics.TrackedValueType trackedValueType)
    {

    }

    /// <summary>
    /// Character popups use the General source type and are parented to the character's transform.
    /// The source must be non-null because its transform is read directly.
    /// </summary>
    public void ShowRelicActivated(RelicData relicData, Sprite relicSprite, string displayText, float delay, CharacterUI source)
    {
        ShowRelicActivated(relicData, relicSprite, displayText, delay, PopupNotificationUI.Source.General, source, source.transform);
    }

    /// <summary>
    /// A null room returns silently. Otherwise the popup uses the Room source type.
    /// </summary>
    public void ShowRelicActivated(RelicData relicData, Sprite relicSprite, string displayText, float delay, RoomState source)
    {
        if (source == null) return;
        ShowRelicActivated(relicData, relicSprite, displayText, delay, PopupNotificationUI.Source.Room, source, source.transform);
    }

    /// <summary>
    /// Uses the screen-centre source together with the screen-space manager's transform as the
    /// parent.
    /// </summary>
    public void ShowRelicActivatedInScreenCenter(RelicData relicData, Sprite relicSprite, string displayText, float delay)
    {
        ShowRelicActivated(relicData, relicSprite, displayText, delay, PopupNotificationUI.Source.General, PopupNotificationSourceScreenCenter.Inst, popupNotificationManagerScreenSpace.transform);
    }

    /// <summary>
    /// Shared by all popup overloads. Nothing is shown in preview mode or when the chosen manager
    /// is null, and the null case logs a warning.
    /// </summary>
    private void ShowRelicActivated(RelicData relicData, Sprite relicSprite, string displayText, float delay, PopupNotificationUI.Source sourceType, IPopupNotificationSource source, Transform parentTransform)
    {
        if (saveManager.PreviewMode)
        {
            return;
        }

        // The source decides which manager is used, so a screen-space source needs
        // popupNotificationManagerScreenSpace to be set.
        PopupNotificationManagerBase popupNotificationManagerToUse = source.IsPopupNotificationPositionInScreenSpace() ? popupNotificationManagerScreenSpace : popupNotificationManager;
        if (popupNotificationManagerToUse == null)
        {
            Log.Warning(LogGroups.UI, "ShowRelicActivated failed because popupNotificationManagerToUse is null",LogOptions.None);
            return;
        }

        // The current pyre relic's notification ignores the given sprite, text and delay, and
        // always shows with a delay of 0.
        if (IsCurrentPyreRelic(relicData))
        {
            // If the relic is the current Pyre Heart Artifact
            // We need to show the custom UI instead of just a regular notification
            popupNotificationManagerToUse.ShowPyreNotification(0f);
        }
        else
        {
            // Show regular relic notification
            PopupNotificationUI.NotificationData notificationData = new PopupNotificationUI.NotificationData()
            {
                sprite = relicSprite,
                text = displayText,
                colorType = ColorDisplayData.ColorType.Default,
                source = sourceType
            };

            popupNotificationManagerToUse.ShowNotification(notificationData, delay, source, parentTransform);
        }
    }

    /// <summary>
    /// Needs a non-empty id that resolves to both game data and a current relic state. Otherwise
    /// nothing is shown and nothing is logged. The popup has no delay.
    /// </summary>
    public void ShowRelicActivatedInScreenCenter(string relicDataId)
    {
        if (!string.IsNullOrEmpty(relicDataId))
        {
            var relicData = allGameData.FindRelicData(relicDataId);
            if (relicData != null && TryFindRelicState(relicDataId, out RelicState relicState))
            {
                ShowRelicActivatedInScreenCenter(relicData, relicState.GetIcon(), relicState.GetRelicActivatedKey().Localize(), 0f);
            }
        }
    }

    /// <summary>
    /// Compares the active pyre heart's artifact with the given data using ==, so any other relic
    /// returns false.
    /// </summary>
    public bool IsCurrentPyreRelic(RelicData relicData)
    {
        return saveManager.GetActiveSavePyreCharacterData().GetPyreHeartData().GetPyreArtifact() == relicData;
    }

    #endregion Startup and Cleanup

    #region Turn Timing Effects

    /// <summary>
    /// A coroutine in two passes. First, each effect of type T that is allowed in the current mode,
    /// meets its conditions and passes its phase test is applied; the routine waits for it and then
    /// reports the trigger. Second, every victory-check effect, of any timing type, gets a chance
    /// to win the battle. The relic list is read once, so relics added while the routine is waiting
    /// are not seen.
    /// </summary>
    public IEnumerator ApplyTimingRelicEffects<T>() where T : ITurnPhaseTimingRelicEffect
    {
        using var holder = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);
        ICoreGameManagers coreGameManagers = allGameManagers.GetCoreManagers();
        foreach (RelicState heroBlessing in currentRelics)
        {
            foreach (IRelicEffect relicEffect in heroBlessing.GetEffects())
            {
                if (relicEffect is T turnStartRelicEffect)
                {
                    if (turnStartRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (turnStartRelicEffect.AreConditionsTrue(cardStatistics) && turnStartRelicEffect.TestEffectTurnPhaseTiming(relicEffectParams, coreGameManagers))
                        {
                            // Yielding the effect's coroutine makes the caller's coroutine runner
                            // finish it before NotifyRelicTriggered runs.
                            yield return turnStartRelicEffect.ApplyEffectTurnPhaseTiming(relicEffectParams, coreGameManagers);
                            NotifyRelicTriggered(heroBlessing, relicEffect);
                        }
                    }
                }
            }
        }

        ICoreGameManagers coreGameManagersBattle = allGameManagers.GetCoreManagers();
        // One params object is reused for every victory check. relicState and sourceRelicEffect
        // are overwritten for each effect, so an effect must not rely on them after its own check.
        RelicEffectSatisfyWinConditionParams param = new RelicEffectSatisfyWinConditionParams
        {
            cardManager = cardManager,
            combatManager = combatManager,
            roomManager = roomManager,
            monsterManager = monsterManager,
            heroManager = heroManager,
            playerManager = playerManager,
            saveManager = saveManager,
            relicEffectParams = relicEffectParams,
            relicManager = this
        };
        foreach (RelicState heroBlessing in currentRelics)
        {
            foreach (IRelicEffect relicEffect in heroBlessing.GetEffects())
            {
                if (relicEffect is ICheckVictoryRelicEffect checkVictoryRelicEffect)
                {
                    param.relicState = heroBlessing;
                    param.sourceRelicEffect = relicEffect;
                    yield return checkVictoryRelicEffect.OnTestWinCondition(param, coreGameManagersBattle);
                    //It's probably overkill to check after every relic for a victory and break early, and then potentially do so again in CombatManager
                    if (combatManager.TestBattleOver(out _))
                    {
                        // Ends the whole coroutine, so relics later in the list get no victory
                        // check once the battle is over.
                        yield break;
                    }
                }
            }
        }

    }

    /// <summary>
    /// Forwards to ApplyRelicEffectOnPreAffectFloorRearrangement with playedCard defaulting to
    /// null.
    /// </summary>
    public IEnumerator CharacterFloorRearranged(CharacterState characterState, CardState playedCard = null)
    {
        return ApplyRelicEffectOnPreAffectFloorRearrangement(characterState, playedCard);
    }

    /// <summary>
    /// Runs start-of-run effects in three passes over a freshly refilled relic list, so each pass
    /// sees relics as they stand after the previous one. Pass 1 handles covenants at ascension
    /// level 1 and, in region runs, the soul savior starter mutators. Pass 2 purges cards for every
    /// other relic. Pass 3 applies start-of-run cards and rewards for the rest. Showcase cards and
    /// rewards are collected into the caller's lists.
    /// </summary>
    public void ApplyStartOfRunRelicEffects(
        ref List<CardData> startOfRunShowcaseCards,
        ref List<SaveManager.StartOfRunReward> startOfRunRewards)
    {
        using var holder = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        // we have to purge cards and apply rewards that seed card effects first before anything else to avoid unexpected results
        foreach (RelicState relicState in currentRelics)
        {
            // && binds tighter than ||, so this reads as (a covenant at level 1) or (a soul savior
            // starter mutator). A covenant at level 2 fails the test.
            if (relicState is CovenantState covenantState && covenantState.AscensionLevel == 1 || IsSoulSaviorStarterMutator(relicState))
            {
                ApplyPurgeCardsEffects(relicState);
                ApplyStartOfRunCardEffects(relicState, startOfRunShowcaseCards, startOfRunRewards);
            }
        }

        GetCurrentRelics(currentRelics);

        // then we purge the rest of the cards
        foreach (RelicState relicState in currentRelics)
        {
            // Skip relic purge effects during placement if they are marked to do that
            if (relicState.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            // when the Pyre is first generated, the player has a default deck from the Covenant and mutators, 
            // but they haven't had a chance to resize it yet, because the Pyre isn't actually done generating
            // we shouldn't purge the cards yet if we don't have a final deck size
            if (relicState is CovenantState || IsSoulSaviorStarterMutator(relicState))
            {
                // This skips every covenant at any level. Together with the other passes, a
                // covenant at level 0 runs neither purge nor start-of-run effects here, and
                // covenants above level 1 never purge here.
                continue;
            }

            ApplyPurgeCardsEffects(relicState);
        }

        GetCurrentRelics(currentRelics);

        // then we set the rest of the rewards and start of run cards
        foreach (RelicState relicState in currentRelics)
        {
            // Skip relic purge effects during placement if they are marked to do that
            if (relicState.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            // Level 1 covenants already ran their start-of-run effects in pass 1, and level 0
            // covenants run none. A covenant at level 3, for example, reaches the call below.
            if (relicState is CovenantState covenantState && covenantState.AscensionLevel <= 1) continue;
            if (IsSoulSaviorStarterMutator(relicState)) continue;

            ApplyStartOfRunCardEffects(relicState, startOfRunShowcaseCards, startOfRunRewards);
        }
    }

    /// <summary>
    /// Outside region runs this is false for every relic, including the mutators themselves.
    /// </summary>
    private bool IsSoulSaviorStarterMutator(RelicState relic)
    {
        if (saveManager.GetRunType() == RunType.RegionRun)
        {
            if (relic is MutatorState mutatorState)
            {
                return mutatorState.IsSoulSaviorScalingRelic();
            }
        }
        return false;
    }

    /// <summary>
    /// Repeats the placement-phase skip, so callers that do not check it still avoid purging during
    /// placement.
    /// </summary>
    private void ApplyPurgeCardsEffects(RelicState relic)
    {
        // Skip relic purge effects during placement if they are marked to do that
        if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
        {
            return;
        }

        foreach (IRelicEffect relicEffect in relic.GetEffects())
        {
            if (relicEffect is IPurgeDeckRelicEffect purgeDeckRelicEffect)
            {
                purgeDeckRelicEffect.PurgeStarterDeck(relicEffectParams);
            }
        }
    }

    /// <summary>
    /// Each effect is applied first. Only the add-card-set and grant-reward effect types then copy
    /// their showcase cards or rewards into the lists passed in.
    /// </summary>
    private void ApplyStartOfRunCardEffects(
        RelicState relic,
        List<CardData> startOfRunShowcaseCards,
        List<SaveManager.StartOfRunReward> startOfRunRewards)
    {
        foreach (IRelicEffect relicEffect in relic.GetEffects())
        {
            if (relicEffect is ITurnPhaseStartOfRunRelicEffect startOfRunRelicEffect)
            {
                if (startOfRunRelicEffect.AreConditionsTrue(cardStatistics))
                {
                    startOfRunRelicEffect.ApplyEffect(relicEffectParams);
                    if (startOfRunRelicEffect is RelicEffectAddCardSetStartOfRun addCardSetRelicEffect)
                    {
                        addCardSetRelicEffect.CopyStartOfRunShowcaseCards(ref startOfRunShowcaseCards);
                    }
                    if (startOfRunRelicEffect is RelicEffectGrantRewardStartOfRun grantRewardRelicEffect)
                    {
                        grantRewardRelicEffect.CopyStartOfRunRewards(ref startOfRunRewards);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Applies each effect that meets its conditions and passes its own test. There is no
    /// preview-mode gate and no trigger notification on this path.
    /// </summary>
    public void ApplyDepartDestinationRelicEffects()
    {
        using var holder = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (RelicState relicState in currentRelics)
        {
            foreach (IRelicEffect relicEffect in relicState.GetEffects())
            {
                if (relicEffect is IDepartDestinationRelicEffect taggedEffect &&
                    taggedEffect.AreConditionsTrue(cardStatistics))
                {
                    if (taggedEffect.TestEffect(relicEffectParams))
                    {
                        taggedEffect.ApplyEffect(relicEffectParams);
                    }
                }
            }
        }
    }

    public IEnumerator ApplyStartOfBattleRelicEffects()
    {
        return DoStartOfBattle();
    }

    #endregion Turn Timing Effects

    #region Deck Sorting

    /// <summary>
    /// Sorting is chained through effectParams.sortedDeck. Each sort effect receives the previous
    /// effect's output, so with effects A then B, B sorts A's result. With no sort effects, the
    /// input list is returned unchanged.
    /// </summary>
    public List<DeckScreen.CardInfo> ApplyDeckSortingRelicEffects(List<DeckScreen.CardInfo> sortedDeck, DeckScreen.Mode deckScreenMode)
    {
        DeckSortingRelicEffectParams effectParams = new DeckSortingRelicEffectParams(relicEffectParams);
        effectParams.sortedDeck = sortedDeck;
        effectParams.deckScreenMode = deckScreenMode;
        using var holder = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);
        foreach (RelicState relicState in currentRelics)
        {
            // Skip relic purge effects during placement if they are marked to do that
            if (relicState.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            foreach (IRelicEffect relicEffect in relicState.GetEffects())
            {
                if (relicEffect is ISortDeckRelicEffect sortDeckRelicEffect)
                {
                    effectParams.sortedDeck = sortDeckRelicEffect.SortDeck(effectParams, allGameManagers.GetCoreManagers());
                }
            }
        }
        return effectParams.sortedDeck;
    }

    #endregion Deck Sorting

    #region Turn Timing Relics

    public IEnumerator ApplyOnTurnStartRelicEffects()
    {
        return DoStartOfTurn();
    }

    #endregion Turn Timing Relics

    #region Room Traversal

    /// <summary>
    /// The local allGameManagers hides the field and holds the core managers bundle passed to each
    /// effect. This path reports no trigger notification.
    /// </summary>
    public void ApplyRoomChangedRelicEffects(int prevSelection, int newSelection, RoomState.SelectionMode selectionMode)
    {
        using var holder = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);
        ICoreGameManagers allGameManagers = this.allGameManagers.GetCoreManagers();
        foreach (RelicState relicState in currentRelics)
        {
            // Skip relic purge effects during placement if they are marked to do that
            if (relicState.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            foreach (IRelicEffect relicEffect in relicState.GetEffects())
            {
                if (relicEffect is IOnRoomSelectionChangedRelicEffect roomSelectionChangedRelicEffect)
                {
                    if (roomSelectionChangedRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (roomSelectionChangedRelicEffect.AreConditionsTrue(cardStatistics))
                        {
                            roomSelectionChangedRelicEffect.OnRoomSelectionChanged(prevSelection, newSelection, selectionMode, allGameManagers);
                        }
                    }
                }
            }
        }
    }
    #endregion Room Traversal

    #region Draw Timing Relics

    public IEnumerator ApplyPreOpeningDrawRelicEffects()
    {
        return DoEffectOnPreOpeningDraw();
    }

    public IEnumerator ApplyPostOpeningDrawRelicEffects()
    {
        return DoEffectOnPostOpeningDraw();
    }

    /// <summary>
    /// Effects receive the caller's own reward list through param.rewards, not a copy, so additions
    /// are visible to the caller. Effects are not gated by preview mode, conditions or placement
    /// phase.
    /// </summary>
    public void ApplyPostBattleRelicRewards(ScenarioData scenarioData, List<GrantableRewardData> postBattleRewards)
    {
        PostBattleRewardRelicEffectParams param = new PostBattleRewardRelicEffectParams(relicEffectParams);
        param.rewards = postBattleRewards;
        param.saveManager = saveManager;

        using var holder = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);
        foreach (RelicState heroBlessing in currentRelics)
        {
            foreach (IRelicEffect relicEffect in heroBlessing.GetEffects())
            {
                if (relicEffect is RelicEffectAddPostBattleReward effect)
                {
                    effect.AddPostBattleReward(param);
                }
                else if (relicEffect is RelicEffectAddPostBattleRewardOnBossDeath bossReward)
                {
                    bossReward.AddPostBattleReward(scenarioData, param);
                }
            }
        }
    }

    #endregion Draw Timing Relics

    #region Character Triggers

    /// <summary>
    /// Forwards the arguments with characterState and trigger swapped into the order the private
    /// method takes.
    /// </summary>
    public IEnumerator ApplyCharacterTriggerRelicEffect(CharacterTriggerData.Trigger trigger, CharacterState characterState, int paramInt, int paramInt2, string paramString)
    {
        return ApplyCharacterTriggerRelicEffects(characterState, trigger, paramInt, paramInt2, paramString);
    }

    public IEnumerator ApplyCharacterRoomChangeRelicEffect(CharacterState characterState, CharacterTriggerData.Trigger trigger)
    {
        return ApplyCharacterRoomChangeRelicEffects(characterState, trigger);
    }

    public IEnumerator ApplyPostHeroGroupSpawnRelicEffect(ICoreGameManagers coreGameManagers)
    {
        return DoPostHeroGroupSpawn(coreGameManagers);
    }

    #endregion Character Triggers

    #region Card Play Relics

    /// <summary>
    /// Uses the same gate sequence as ApplyPayCardCostWithoutEmberRelicEffect but only tests. It
    /// returns true on the first match and neither applies nor reports anything.
    /// </summary>
    public bool HasPayCardCostWithoutEmberRelicEffect(CardState cardToPlay, RoomState roomState, bool isCurrentlyAffordable, ICoreGameManagers coreGameManagers)
    {
        using var holder = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);


        foreach (RelicState heroBlessing in currentRelics)
        {
            // Skip relic purge effects during placement if they are marked to do that
            if (heroBlessing.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            foreach (IRelicEffect relicEffect in heroBlessing.GetEffects())
            {
                if (relicEffect is IPayCardCostWithoutEmberRelicEffect effect)
                {
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (effect.AreConditionsTrue(cardStatistics))
                        {
                            if (effect.TestRelicEffectPayCardCostWithoutEmber(cardToPlay, roomState, isCurrentlyAffordable,
                                    relicEffectParams, coreGameManagers))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Applies every matching effect, not just the first, so two matching effects both apply and
    /// both report a trigger. The caller would normally check HasPayCardCostWithoutEmberRelicEffect
    /// first.
    /// </summary>
    public void ApplyPayCardCostWithoutEmberRelicEffect(CardState cardToPlay, RoomState roomState, bool isCurrentlyAffordable, ICoreGameManagers coreGameManagers)
    {
        using var holder = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);
        foreach (RelicState heroBlessing in currentRelics)
        {
            // Skip relic purge effects during placement if they are marked to do that
            if (heroBlessing.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            foreach (IRelicEffect relicEffect in heroBlessing.GetEffects())
            {
                if (relicEffect is IPayCardCostWithoutEmberRelicEffect effect)
                {
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (effect.AreConditionsTrue(cardStatistics))
                        {
                            if (effect.TestRelicEffectPayCardCostWithoutEmber(cardToPlay, roomState, isCurrentlyAffordable,
                                    relicEffectParams, coreGameManagers))
                            {
                                effect.ApplyRelicEffectPayCardCostWithoutEmber(cardToPlay, roomState, isCurrentlyAffordable,
                                    relicEffectParams, coreGameManagers);
                                NotifyRelicTriggered(heroBlessing, relicEffect);
                            }
                        }
                    }
                }
            }
        }
    }

    #endregion Card Play Relics

    #region Card Discard Relics

    // note: this will instantly apply card effects from relics, it should only be used in cases like the end of the placement phase input manager
    public void InstantApplyOnDiscardRandomRelicEffects(CardManager.DiscardCardParams discardCardParams)
    {
        // The local params hide the field and are built from it, with the discard parameters
        // added. Effects see the discard data, and the shared field is left unchanged.
        CardDiscardedRelicEffectParams relicEffectParams = new CardDiscardedRelicEffectParams(this.relicEffectParams);
        relicEffectParams.discardCardParams = discardCardParams;

        using var holder = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);
        foreach (RelicState heroBlessing in currentRelics)
        {
            // Skip relic purge effects during placement if they are marked to do that
            if (heroBlessing.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            // Only TestOnPlayCardPreDiscard is called. There is no preview-mode, condition or
            // trigger-notification step on this path.
            foreach (IRelicEffect relicEffect in heroBlessing.GetEffects())
            {
                if (relicEffect is IOnDiscardRandomRelicEffect relicEffectOnCardDiscarded)
                {
                    relicEffectOnCardDiscarded.TestOnPlayCardPreDiscard(relicEffectParams);
                }
            }
        }
    }

    public IEnumerator ApplyOnDiscardRelicEffects(CardManager.DiscardCardParams discardCardParams)
    {
        return HandleCardDiscarded(discardCardParams, allGameManagers.GetCoreManagers());
    }

    /// <summary>
    /// Each effect must pass the mode gate, its conditions and TestOnCardDiscarded before
    /// OnCardDiscarded runs. The core managers are fetched again for each call.
    /// </summary>
    public void ApplyOnPostDiscardRelicEffects(CardState cardState)
    {
        CardPostDiscardRelicEffectParams param = new CardPostDiscardRelicEffectParams(relicEffectParams);
        param.cardState = cardState;

        using var holder = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);
        foreach (RelicState heroBlessing in currentRelics)
        {
            // Skip relic purge effects during placement if they are marked to do that
            if (heroBlessing.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            foreach (IRelicEffect relicEffect in heroBlessing.GetEffects())
            {
                if (relicEffect is IOnPostDiscardRelicEffect onCardPostDiscarded)
                {
                    if (onCardPostDiscarded.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (onCardPostDiscarded.AreConditionsTrue(cardStatistics))
                        {
                            {
                                if (onCardPostDiscarded.TestOnCardDiscarded(param, allGameManagers.GetCoreManagers()))
                                {
                                    onCardPostDiscarded.OnCardDiscarded(param, allGameManagers.GetCoreManagers());
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    #endregion Card Discard Relics

    #region CardPackState

    /// <summary>
    /// Unlike most paths, a trigger is reported only when the effect sets param.outRelicTriggered.
    /// The same params object is shared by every effect, so the flag is read right after each call.
    /// </summary>
    public void NotifyOnCardRemovedFromDeck(CardState purgedCardState)
    {
        // Effects report firing through outRelicTriggered.
        CardPurgedRelicEffectParams param = new CardPurgedRelicEffectParams(relicEffectParams);
        param.purgedCardState = purgedCardState;

        using var holder = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);
        foreach (RelicState heroBlessing in currentRelics)
        {
            // Skip relic purge effects during placement if they are marked to do that
            if (heroBlessing.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            foreach (IRelicEffect relicEffect in heroBlessing.GetEffects())
            {
                if (relicEffect is IRelicEffectOnCardRemovedFromDeck cardPurgedEffect)
                {
                    if (cardPurgedEffect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (cardPurgedEffect.AreConditionsTrue(cardStatistics))
                        {
                            cardPurgedEffect.OnCardRemovedFromDeck(param, saveManager);

                            if (param.outRelicTriggered)
                            {
                                NotifyRelicTriggered(heroBlessing, cardPurgedEffect);
                            }
                        }
                    }
                }
            }
        }
    }

    #endregion CardPackState
}
