/*
 * Answers questions about the player's current relics and forwards game notifications to them,
 * acting as both a dependency client and a character and deck listener. Almost every query takes a
 * pooled list of current relics from GetCurrentRelics, walks each effect of each relic and picks
 * out the effects of one interface type. Depending on the method, it either adds up what matching
 * effects report or stops at the first match, so relic order matters for first-match lookups.
 * Dependencies such as saveManager, cardStatistics and playerManager are filled in by
 * NewProviderAvailable and are copied into relicEffectParams, so most queries expect those
 * providers to be mapped first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LansaLix;

public sealed partial class RelicManager : MonoBehaviour, ICharacterNotifications, IDeckNotifications, IProvider, IClient
{
    private List<IRelicNotifications> relicNotifications = new List<IRelicNotifications>();
    private Queue<IRelicEffect> pendingRelicNotifications = new Queue<IRelicEffect>();
    /// <summary>
    /// Static, so listeners subscribe on the class rather than on an instance; the payload is the
    /// relic list, the added relic, a team and a flag.
    /// </summary>
    public static Signal<IReadOnlyList<RelicState>, RelicState, Team.Type, bool> RelicAdded = new Signal<IReadOnlyList<RelicState>, RelicState, Team.Type, bool>();
    /// <summary>
    /// Triggered and TriggerAttempted share the same relic-and-effect payload, so one handler shape
    /// can serve both signals.
    /// </summary>
    public static Signal<RelicState, IRelicEffect> RelicTriggered = new Signal<RelicState, IRelicEffect>();
    public static Signal<RelicState, IRelicEffect> RelicTriggerAttempted = new Signal<RelicState, IRelicEffect>();
    public static Signal<RewardType> DelayedDisplayRequest = new Signal<RewardType>();

    private Dictionary<CharacterTriggerData.Trigger, int> triggerFireCountModifiers = new Dictionary<CharacterTriggerData.Trigger, int>();
    private List<CardTriggerType> excludedCardTriggersFromCountModifiers = new List<CardTriggerType>();

    /// <summary>
    /// Shared argument object handed to effects; its saveManager and screenManager fields are only
    /// set when those providers are mapped in NewProviderAvailable, and stay null until then.
    /// </summary>
    private RelicEffectParams relicEffectParams = new RelicEffectParams();

    /// <summary>
    /// Each matching effect whose conditions pass edits raritiesToModify in place, in relic order,
    /// so a later relic works on the tickets an earlier one has already changed.
    /// </summary>
    public void ApplyDraftRarityModifiers(RarityTicketType rarityTicketListType, List<RarityTicketFloat> raritiesToModify) 
    {
        // The pooled list is handed back when the using block ends, so neither the list nor a
        // reference to it may be kept past the block.
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);
            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    // AreConditionsTrue reads cardStatistics, which is null until the statistics
                    // provider has been mapped.
                    if (effect is IModifyDraftRarityRelicEffect modifiableLootRarityRelic
                        && modifiableLootRarityRelic.AreConditionsTrue(cardStatistics))
                    { 
                        modifiableLootRarityRelic.ApplyDraftRarityModifiers(rarityTicketListType, raritiesToModify);
                    }
                }
            }
        }
    }

    /// <summary>
    /// First match wins: the first override effect found decides the floor and the search stops;
    /// with no such effect the method returns false and Common.
    /// </summary>
    public bool TryGetDraftFloorOverride(out CollectableRarity rarityOverride)
    {
        rarityOverride = CollectableRarity.Common;
        using(GenericPools.GetList(out List<RelicState> relics))
        { 
            GetCurrentRelics(relics);
            foreach(RelicState relicState in relics)
            {
                foreach(IRelicEffect effect in relicState.GetEffects())
                {
                    if(effect is IOverrideDraftRarityRelicEffect modifiableLootRarityRelic)
                    {
                        rarityOverride = modifiableLootRarityRelic.GetRarityOverride();
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// No type filter is applied here; every effect is asked and decides for itself whether to add
    /// anything, and the caller's collection is not cleared first.
    /// </summary>
    public void CollectCharacterSubstitutions(ICollection<CharacterSubstitution> collected)
    {
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);

            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    effect.CollectCharacterSubstitutions(collected);
                }
            }
        }
    }

    /// <summary>
    /// Search order is relic order, then effect order within a relic, so with two matching effects
    /// only the first one is returned.
    /// </summary>
    public bool TryGetRelicEffect<T>(out T relicEffect) where T : class, IRelicEffect
    {
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);
            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    if (effect is T t)
                    {
                        relicEffect = t;
                        return true;
                    }
                }
            }
            // The class constraint on T makes default(T) null here.
            relicEffect = default(T);
            return false;
        }
    }

    /// <summary>
    /// Same search as TryGetRelicEffect, but a missing effect comes back as null, so callers must
    /// null-check the result.
    /// </summary>
    public T GetRelicEffect<T>() where T : class, IRelicEffect
    {
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);
            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    if (effect is T t)
                    {
                        return t;
                    }
                }
            }
            return default(T);
        }
    }

    /// <summary>
    /// Clears the caller's list first, so any entries already in it are lost; the same list is
    /// returned so the call can be used inline.
    /// </summary>
    public List<T> GetRelicEffects<T>(List<T> relicEffects) where T : IRelicEffect
    {
        relicEffects.Clear();
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);
            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    if (effect is T t)
                    {
                        relicEffects.Add(t);
                    }
                }
            }
            return relicEffects;
        }
    }

    /// <summary>
    /// Matches on string equality of the relic data ID against each current relic.
    /// </summary>
    public bool HasRelicState(string relicDataId)
    {
        RelicState value;
        return TryFindRelicState(relicDataId, out value);
    }

    /// <summary>
    /// Stops at the first relic with that ID, so with duplicate IDs only the earliest one is
    /// returned in value.
    /// </summary>
    private bool TryFindRelicState(string relicDataId, out RelicState value)
    {
        bool foundRelic = false;
        value = null;

        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);
            foreach (RelicState r in relics)
            {
                if (r.GetRelicDataID() == relicDataId)
                {
                    value = r;
                    foundRelic = true;
                    break;
                }
            }
            return foundRelic;
        }
    }

    /// <summary>
    /// Yielding the inner enumerator lets a runner that steps into nested IEnumerators run the
    /// three-argument version in place, with onlyCovenants false.
    /// </summary>
    public IEnumerator CharacterAdded(CharacterState character, CardState fromCard)
    {
        yield return CharacterAdded(character, fromCard, false);
    }

    /// <summary>
    /// Returns the coroutine without starting it; the caller has to drive it.
    /// </summary>
    public IEnumerator CharacterAdded(CharacterState character, CardState fromCard, bool onlyCovenants)
    {
        return OnCharacterAddedCo(character, fromCard, onlyCovenants);
    }

    /// <summary>
    /// Spawn point moves need no relic reaction, so this notification is ignored.
    /// </summary>
    public void CharacterSpawnPointChanged(CharacterState character, SpawnPoint prev, SpawnPoint current)
    {
    }

    /// <summary>
    /// Starts from an empty adjustment and adds each relic's preview adjustment to it; with no
    /// relics the empty adjustment is returned unchanged.
    /// </summary>
    public CharacterStatAdjustment GetEnemyStatAdjustmentsFromAllRelics(CharacterData characterData)
    {
        CharacterStatAdjustment adjustments = new CharacterStatAdjustment();

        using (GenericPools.GetList(out List<RelicState> allRelics))
        {
            this.GetCurrentRelics(allRelics);
            foreach (RelicState relic in allRelics)
            {
                adjustments.Add(relic.GetCharacterStatAdjustmentsForPreview(characterData, this.cardStatistics, Team.Type.Heroes, this));
            }
            return adjustments;
        }

    }

    /// <summary>
    /// Unlike the stat version, each relic writes straight into the shared adjustments object it is
    /// given rather than returning a value to add.
    /// </summary>
    public CharacterStatusEffectAdjustments GetEnemyStatusEffectAdjustmentsFromAllRelics(CharacterData characterData, StatusEffectManager statusEffectManager)
    {
        CharacterStatusEffectAdjustments adjustments = new CharacterStatusEffectAdjustments();
        using (GenericPools.GetList(out List<RelicState> allRelics))
        {
            this.GetCurrentRelics(allRelics);
            foreach (RelicState relic in allRelics)
            {
                relic.GetCharacterStatusEffectAdjustmentsForPreview(characterData, this.cardStatistics, Team.Type.Heroes, this, statusEffectManager, adjustments);
            }
            return adjustments;
        }
    }

    /// <summary>
    /// yield break makes this an iterator that finishes on its first MoveNext, so callers can still
    /// yield on it.
    /// </summary>
    public IEnumerator CharacterRemoved(CharacterState character, SpawnPoint usedPoint)
    {
        yield break;
    }

    public IEnumerator NoMoreHeroes()
    {
        yield break;
    }

    /// <summary>
    /// Passes each relic the core managers, this manager, statistics and save manager so it can
    /// react to the applied effect; spawnEffect is forwarded unchanged.
    /// </summary>
    public void CharacterStatusEffectApplied(CharacterState character, StatusEffectState statusEffect, bool spawnEffect)
    {
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            this.GetCurrentRelics(relics);
            foreach (RelicState relicState in relics)
            {
                relicState.OnCharacterStatusEffectApplied(character, statusEffect, allGameManagers.GetCoreManagers(), this, this.cardStatistics, this.saveManager, spawnEffect);
            }
        }
    }

    /// <summary>
    /// The deck contents and visible count are ignored; relic deck effects are simply re-applied on
    /// every change.
    /// </summary>
    public void DeckChangedNotification(List<CardState> deck, int visibleDeckCount)
    {
        ApplyDeckChangedRelicEffects();
    }

    /// <summary>
    /// Called once per new provider; each MapProvider call fills its field only when the provider
    /// fits, and the guarded blocks run the setup that belongs with that dependency.
    /// </summary>
    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider(newProvider, ref this.allGameManagers);


        // When the save manager arrives, the relics it already holds are registered, and deck
        // notifications are subscribed so later deck changes re-apply relic effects.
        if (DepInjector.MapProvider(newProvider, ref this.saveManager))
        {
            this.relicEffectParams.saveManager = this.saveManager;

            // Relic counters are reset whenever the save game signals a reset.
            this.saveManager.saveGameResetSignal.AddListener(this.ResetRelicCounters);
            //get initial relics
            List<RelicState> allRelics = this.saveManager.GetAllRelics();
            for (int i = 0; i < allRelics.Count; i++)
            {
                this.RegisterRelic(allRelics[i], false);
            }
            this.saveManager.AddDeckNotifications(this);
        }

        if (DepInjector.MapProvider(newProvider, ref this.screenManager))
        {
            this.relicEffectParams.screenManager = this.screenManager;
        }

        // Both monster and hero managers report character events here, which is what drives
        // CharacterAdded and CharacterStatusEffectApplied.
        if (DepInjector.MapProvider(newProvider, ref this.monsterManager))
        {
            monsterManager.AddCharactersNotification(this);
        }

        if (DepInjector.MapProvider(newProvider, ref this.heroManager))
        {
            heroManager.AddCharactersNotification(this);
        }

        DepInjector.MapProvider(newProvider, ref this.cardManager);

        DepInjector.MapProvider(newProvider, ref this.roomManager);

        DepInjector.MapProvider(newProvider, ref this.playerManager);

        DepInjector.MapProvider(newProvider, ref this.combatManager);

        // Stat increments and duration ends from the statistics tracker are routed to this
        // manager's handlers.
        if (DepInjector.MapProvider(newProvider, ref this.cardStatistics))
        {
            this.cardStatistics.onIncrementedSignal.AddListener(this.OnStatIncremented);
            this.cardStatistics.onEndDurationSignal.AddListener(this.OnStatDurationSignal);
        }

        DepInjector.MapProvider(newProvider, ref this.popupNotificationManager);
        DepInjector.MapProvider(newProvider, ref this.popupNotificationManagerScreenSpace);
    }

    public void NewProviderFullyInstalled(IProvider provider)
    {

    }

    /// <summary>
    /// Clears each dependency field when its provider goes away, so methods that use those fields
    /// need them mapped again before the next call.
    /// </summary>
    public void ProviderRemoved(IProvider removeProvider)
    {
        DepInjector.UnmapProvider(removeProvider, ref this.allGameManagers);

        // The callback reads this.saveManager rather than its sm argument, so it relies on the
        // field still being set when the callback runs.
        DepInjector.UnmapProvider(removeProvider, ref this.saveManager, (sm) =>
        {
            this.saveManager.RemoveDeckNotifications(this);
        });

        DepInjector.UnmapProvider(removeProvider, ref this.screenManager);
        DepInjector.UnmapProvider(removeProvider, ref this.popupNotificationManager);
        DepInjector.UnmapProvider(removeProvider, ref this.popupNotificationManagerScreenSpace);
        DepInjector.UnmapProvider(removeProvider, ref this.cardStatistics);
        DepInjector.UnmapProvider(removeProvider, ref this.monsterManager);
        DepInjector.UnmapProvider(removeProvider, ref this.heroManager);
        DepInjector.UnmapProvider(removeProvider, ref this.cardManager);
        DepInjector.UnmapProvider(removeProvider, ref this.roomManager);
        DepInjector.UnmapProvider(removeProvider, ref this.playerManager);
        DepInjector.UnmapProvider(removeProvider, ref this.combatManager);
    }

    /// <summary>
    /// Adds each passing effect's energy to the caller's value; for example, a base of 3 with
    /// effects giving +1 and +2 ends as 6.
    /// </summary>
    public void GetFirstCombatRelicEnergyBonus(ref int baseEnergy)
    {
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);

            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    if (effect is IModifyEnergyStartOfCombatRelicEffect modifyEnergyRelicEffect
                        && modifyEnergyRelicEffect.AreConditionsTrue(this.cardStatistics))
                    {
                        baseEnergy += modifyEnergyRelicEffect.GetEnergyModification(this.relicEffectParams);
                    }
                }
            }
        }
    }

    public void GetMoonPhaseRelicEnergyBonus(ref int baseEnergy)
    {
        // Every phase other than Full is treated as New, so effects only ever see one of those two
        // values.
        PlayerManager.MoonPhase phase = this.playerManager.CurrentMoonPhase == PlayerManager.MoonPhase.Full ? 
                                        PlayerManager.MoonPhase.Full : 
                                        PlayerManager.MoonPhase.New;

        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);

            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    if (effect is IRelicEffectModifyEnergyOnMoonPhase modifyEnergyRelicEffect
                        && modifyEnergyRelicEffect.AreConditionsTrue(this.cardStatistics))
                    {
                        baseEnergy += modifyEnergyRelicEffect.GetEnergyModification(phase);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Combines all override effects with bitwise OR; masks 0b01 and 0b10 give 0b11, and with no
    /// such effects the mask stays 0.
    /// </summary>
    public void GetRelicModifiedMoonPhase(out int additionalPhaseMask)
    {
        additionalPhaseMask = 0;
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);

            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    if(effect is IMoonPhaseOverrideRelicEffect modifyMoonPhaseRelicEffect)
                    {
                        additionalPhaseMask |= modifyMoonPhaseRelicEffect.AdditionalPhaseMask;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends a new CovenantState for each passing effect without clearing the list, so two
    /// matching effects add two entries.
    /// </summary>
    public void GetAdditionalSpawnPatternCovenants(List<CovenantState> covenantStates)
    {
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);

            //iterate over all found relics
            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    if (effect is IRelicEffectForceBonusEnemyCovenant bonusCovenantEffect 
                        && bonusCovenantEffect.AreConditionsTrue(cardStatistics))
                    {
                        covenantStates.Add(new CovenantState(bonusCovenantEffect.GetCovenantData()));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only the first attachment modifier counts: if it returns false, later modifiers are not
    /// consulted.
    /// </summary>
    public bool GetTrainRoomAttachmentsAlwaysEmbedded()
    {
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);

            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    if (effect is ITrainRoomAttachmentModifierRelicEffect attachmentModifier)
                    {
                        return attachmentModifier.GetIsAlwaysEmbedded();
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// After each effect, its output is propagated back into the input, so the next effect starts
    /// from the already adjusted damage and relic order decides how adjustments stack.
    /// </summary>
    public void ApplyDamageAdjustmentBeforeStatusEffects(StatusEffectState.InputTriggerParams inputTriggerParams, StatusEffectState.OutputTriggerParams outputTriggerParams)
    {
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);

            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    if (effect is ICharacterDamageTakenRelicEffect modifyDamageTakenRelicEffect)
                    {
                        modifyDamageTakenRelicEffect.ApplyDamageAdjustmentBeforeStatusEffects(inputTriggerParams, outputTriggerParams);
                        inputTriggerParams.PropagateOutputResults(outputTriggerParams);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same chaining as the before-status pass, run at the later point in damage resolution.
    /// </summary>
    public void ApplyDamageAdjustmentAfterStatusEffects(StatusEffectState.InputTriggerParams inputTriggerParams, StatusEffectState.OutputTriggerParams outputTriggerParams)
    {
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);

            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    if (effect is ICharacterDamageTakenRelicEffect modifyDamageTakenRelicEffect)
                    {
                        modifyDamageTakenRelicEffect.ApplyDamageAdjustmentAfterStatusEffects(inputTriggerParams, outputTriggerParams);
                        inputTriggerParams.PropagateOutputResults(outputTriggerParams);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds up the Damage of every merchant damage effect; with none the total is 0.
    /// </summary>
    public int GetPyreDamageForMerchantPurhcase()
    {
        int pyreHealthDelta = 0;

        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);

            foreach (RelicState relicState in relics)
            {
                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    if (effect is IMerchantDamageRelicEffect damageEffect)
                    {
                        pyreHealthDelta += damageEffect.Damage;
                    }
                }
            }
            return pyreHealthDelta;
        }
    }

    /// <summary>
    /// Only a positive total is applied; for example, effects of 2 and 3 give 5, and the tower HP
    /// is adjusted by -5.
    /// </summary>
    public void ApplyPyreDamageForMerchantPurchaseIfNecessary()
    {
        int pyreHealthDelta = GetPyreDamageForMerchantPurhcase();
        if (pyreHealthDelta > 0)
        {
            this.playerManager.AdjustTowerHP(-pyreHealthDelta, true);
        }
    }

    /// <summary>
    /// Because this is an iterator, the pooled list stays checked out across every yield until the
    /// enumerator finishes or is disposed.
    /// </summary>
    public IEnumerator ApplyRelicEffectsForAdjustingGold()
    {
        using (GenericPools.GetList(out List<RelicState> relics))
        {
            GetCurrentRelics(relics);

            //iterate over all found relics
            foreach (RelicState relicState in relics)
            {
                // With no combat manager the placement-phase filter is skipped, so relics flagged
                // as disallowed there still fire outside combat.
                if (relicState.DisallowedInPlacementPhase && this.combatManager != null && this.combatManager.IsPlacementPhase)
                    continue;

                foreach (IRelicEffect effect in relicState.GetEffects())
                {
                    // Checks short-circuit in order: preview mode, then conditions, then the
                    // effect's own test, so TestEffectAdjustGold runs only when the earlier checks
                    // pass.
                    if (effect is IAdjustGoldRelicEffect goldEffect
                        && (goldEffect.CanApplyInPreviewMode 
                        || !this.saveManager.PreviewMode)
                        && goldEffect.AreConditionsTrue(this.cardStatistics)
                        && goldEffect.TestEffectAdjustGold(relicEffectParams, allGameManagers.GetCoreManagers()))
                    {
                        // Each gold adjustment is wrapped in a pause before and after firing, so
                        // several relics fire one after another instead of all at once.
                        yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire, "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Relics\\RelicManager.cs", 2326);
                        yield return goldEffect.ApplyEffectAdjustGold(relicEffectParams, allGameManagers.GetCoreManagers());
                        yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire, "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Relics\\RelicManager.cs", 2328);

                    }
                }
            }
        }
    }
}
