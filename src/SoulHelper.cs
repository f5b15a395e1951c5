/*
 * Handles souls, which are relics selected in the save. Artifact souls act through relic effects,
 * and spell and unit souls put a card upgrade on a deck card. The query methods read tier sets and
 * unlock state from the global game data and the save manager. The attach and detach methods
 * change relic effects or deck card upgrades. Picking a card target runs as a coroutine that opens
 * the deck screen and waits for it to close, and two static controllers hold these coroutines so
 * starting a new one stops the old one. Before battles, card soul targets are compared with the
 * saved previous assignments and each change is written to the replay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public static class SoulHelper
{
    /// <summary>
    /// One soul-to-card pairing used for replay comparisons, keyed by the soul's relic data ID. An
    /// empty CardStateId means no deck card carries the soul's upgrade.
    /// </summary>
    public class SoulAssignment
    {
        public string SoulStateId = string.Empty;
        public string CardStateId = string.Empty;
    }
    
    /// <summary>
    /// Holds the run-opening attach pass. OnRunOpeningAttachAllSouls stops any earlier pass before
    /// replacing it.
    /// </summary>
    private static CoroutineController runStartAttachAllSoulsController;
    /// <summary>
    /// Holds the single card-target selection coroutine started by AttachSoulEffect. A new attach
    /// kills the running one and closes its deck screen first.
    /// </summary>
    private static CoroutineController cardUpgradeController;
    
    public static bool HasMetUnlockCriteria(SoulData soulData, SaveManager saveManager)
    {
        return saveManager.IsUnlockCriteriaMet(soulData.GetUnlockCriteria(), noneValue: true);
    }
    
    public static bool HasUnlockedSoul(SoulData soulData, SaveManager saveManager)
    {
        return saveManager.GetMetagameSave().HasUnlockedSoul(soulData.GetID());
    }
    
    /// <summary>
    /// Gets the number of tier 1 souls unlocked.
    /// Generally used for telemetry purposes.
    /// </summary>
    public static int GetNumUniqueUnlockedSouls()
    {
        AllGameManagers allGameManagers = AllGameManagers.Instance.OrNull();
        if (allGameManagers == null)
        {
            return 0;
        }
        
        AllGameData allGameData = allGameManagers.GetAllGameData();
        SaveManager saveManager = allGameManagers.GetSaveManager();
        // Only tier 1 entries are counted, so a soul with tiers 1 and 2 unlocked adds 1. Hidden
        // souls are excluded even when unlocked.
        return allGameData.GetAllSoulDatas()
            .Where(soulData =>
                soulData.GetTierLevel() == 1
                && HasUnlockedSoul(soulData, saveManager)
                // BESPOKE: add/change additional conditions here for hidden souls (e.g. creator mode)
                && !soulData.IsHidden)
            .ToList()
            .Count;
    }
    
    /// <summary>
    /// Returns all soul data for the highest tier unlocked souls, and each
    /// souls's lower tier sets.
    /// If a soul is locked (has no unlocked tiers), its base tier is still returned by this method.
    /// Use this to retrieve the list of soul datas to populate the soul selection UI.
    /// </summary>
    /// <param name="includeTier1Locked">if true, souls with all locked tiers (base tier 1 and above) will be included. otherwise, skip these souls.</param>
    public static void GetDisplayableSouls(SaveManager saveManager, List<SoulData> outSoulDatas, bool includeTier1Locked = true)
    {
        // When the managers are unavailable the method returns before clearing, so outSoulDatas
        // keeps whatever it already held.
        AllGameManagers allGameManagers = AllGameManagers.Instance.OrNull();
        if (allGameManagers == null)
        {
            return;
        }

        // Only non-hidden tier 1 souls start the list. With includeTier1Locked false, a soul whose
        // tier 1 is not unlocked is dropped, because higher tiers are only reached through their
        // tier 1 entry.
        List<SoulData> soulDatasToFilter = allGameManagers.GetAllGameData().GetAllSoulDatas()
                .Where(soulData => 
                    soulData.GetTierLevel() == 1
                    && (includeTier1Locked || HasUnlockedSoul(soulData, saveManager))
                    // BESPOKE: add/change additional conditions here for hidden souls (e.g. creator mode)
                    && !soulData.IsHidden)
                .ToList();

        // Replace the base tier soul data for with the "next" (i.e. the highest tier unlocked thus far)
        // Its important we iterate from the end of the list since we're modifying as we go and its more naturally consistent on the display UI
        for (int i = soulDatasToFilter.Count - 1; i >= 0; i--)
        {
            // Each slot keeps its position and is swapped for the tier returned by
            // TryGetHigherUnlockedTier. A locked soul keeps its tier 1 entry, so the output count
            // always equals the filtered tier 1 count.
            if (soulDatasToFilter[i].TryGetHigherUnlockedTier(saveManager, out SoulData replacementSoulData))
            {
                soulDatasToFilter[i] = replacementSoulData;
            }
        }

        // The caller's contents are replaced rather than appended to.
        outSoulDatas.Clear();
        outSoulDatas.AddRange(soulDatasToFilter);
    }
    
    /// <summary>
    /// Returns true if the given SoulData is part of a soul tier set.
    /// If true, all tiers from the set are assigned to the given references.
    /// </summary>
    public static bool TryGetSoulTierSet(SoulData querySoul, out SoulData tier1, out SoulData tier2, out SoulData tier3)
    {
        // The outs are cleared first, so every false return leaves all three tiers null.
        tier1 = tier2 = tier3 = null;
        
        AllGameManagers allGameManagers = AllGameManagers.Instance.OrNull();
        if (allGameManagers == null)
        {
            return false;
        }

        // Sets are found by walking forward from each visible tier 1 soul. A query soul from a set
        // whose tier 1 is hidden is therefore not matched.
        IEnumerable<SoulData> tier1Souls = allGameManagers.GetAllGameData()
            .GetAllSoulDatas()
            .Where(soulData => 
                soulData.GetTierLevel() == 1
                // BESPOKE: add/change additional conditions here for hidden souls (e.g. creator mode)
                && !soulData.IsHidden)
            .ToList();

        foreach(SoulData t in tier1Souls)
        {
            // t2 and t3 are null for sets shorter than three tiers, and OrNull avoids calling
            // GetNextTier on a missing tier 2. The query is compared with all three tiers, so
            // passing tier 2 or tier 3 still returns the whole set.
            SoulData t2 = t.GetNextTier();
            SoulData t3 = t2.OrNull()?.GetNextTier();
            
            if (querySoul.Equals(t) || querySoul.Equals(t2) || querySoul.Equals(t3))
            {
                tier1 = t;
                tier2 = t2;
                tier3 = t3;
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Returns true if the given tracked value is used by a higher tier soul.
    /// If true, out tierLevelInProgress indicates the highest tier that is using the tracked value "next", 
    /// OR it indicates the highest unlocked tier if they are all unlocked.
    /// </summary>
    public static bool TryGetSoulUsingTrackedValueWithUnlockInProgress(MetagameSaveData.TrackedValue valueType, out int tierLevelInProgress)
    {
        // The level stays 0 on every false return.
        tierLevelInProgress = 0;
        
        // Tracked values that are not soul difficulty tier values return false before any game
        // data is read.
        if (!MetagameSaveDataTrackedValue.IsSoulDifficultyTierTrackedValue(valueType))
        {
            return false;
        }
        
        AllGameManagers allGameManagers = AllGameManagers.Instance.OrNull();
        if (allGameManagers == null)
        {
            return false;
        }

        AllGameData allGameData = allGameManagers.GetAllGameData();
        SaveManager saveManager = allGameManagers.GetSaveManager();
        // The first tier 1 soul whose tier set uses this value wins. Unlike the display queries,
        // hidden souls are not skipped here.
        foreach (SoulData soulData in allGameData.GetAllSoulDatas())
        {
            if (soulData.GetTierLevel() == 1 && soulData.TierSetUsesUnlockCondition(valueType))
            {
                // The level climbs with unlock state: tier 1 locked gives 1, tier 1 unlocked gives
                // 2, and tiers 1 and 2 both unlocked give 3. Tier 3's own unlock is never checked,
                // so a fully unlocked set also reports 3.
                tierLevelInProgress = 1;
                if (HasUnlockedSoul(soulData, saveManager))
                {
                    tierLevelInProgress = 2;
                    SoulData t2 = soulData.GetNextTier();
                    // A missing tier 2 leaves the level at 2.
                    if ((object)t2 != null && HasUnlockedSoul(t2, saveManager))
                    {
                        tierLevelInProgress = 3;
                    }
                }

                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Gets the remaining unlock progress for a soul using the given tracked value and with the given tier level unlock in progress.
    /// </summary>
    /// <remarks>
    /// You should use TryGetSoulUsingTrackedValueWithUnlockInProgress() first to retrieve the tierLevelInProgress.
    /// </remarks>
    public static int GetRemainingUnlockProgressForSoulUsingTrackedValue(MetagameSaveData.TrackedValueData trackedValueData, int tierLevelInProgress)
    {
        AllGameManagers allGameManagers = AllGameManagers.Instance.OrNull();
        if (allGameManagers == null)
        {
            return 0;
        }

        AllGameData allGameData = allGameManagers.GetAllGameData();
        MetagameSaveData.TrackedValue valueType = trackedValueData.trackedValue;
        int value = trackedValueData.value;
        // This uses the same first-match search as
        // TryGetSoulUsingTrackedValueWithUnlockInProgress, so the level that method produced
        // indexes into the same tier set.
        foreach (SoulData soulData in allGameData.GetAllSoulDatas())
        {
            if (soulData.GetTierLevel() == 1 && soulData.TierSetUsesUnlockCondition(valueType))
            {
                SoulData t1 = soulData;
                SoulData t2 = t1.GetNextTier();
                SoulData t3 = t2.OrNull()?.GetNextTier();

                // The level picks which tier measures the tracked value. For example, level 2 asks
                // tier 2 for its remaining progress from value. A missing tier, or a level outside
                // 1 to 3, yields 0.
                return tierLevelInProgress switch
                {
                    1 => t1.GetRemainingUnlockProgress(value),
                    2 => t2 != null ? t2.GetRemainingUnlockProgress(value) : 0,
                    3 => t3 != null ? t3.GetRemainingUnlockProgress(value) : 0,
                    _ => 0
                };
            }
        }
        
        return 0;
    }
    
    public static void OnRunOpeningAttachAllSouls(SaveManager saveManager, Action onAllCompletedCallback = null)
    {
        // Stopping the previous controller first keeps only one run-opening pass active. The
        // null-conditional covers the first call, when no controller exists yet.
        runStartAttachAllSoulsController?.Stop();
        runStartAttachAllSoulsController = GlobalMonoBehavior.Inst.StartCoroutineController(
            RunOpeningAttachAllSoulsCoroutine(saveManager, onAllCompletedCallback));
    }
    
    public static void KillRunOpeningAttachAllSoulsController()
    {
        // Besides stopping the pass, this closes the deck screen if one of its card-target prompts
        // is open.
        KillAttachSoulEffectController(runStartAttachAllSoulsController);
    }
    
    public static bool AddSelectedSoul(SoulData soulData, SaveManager saveManager)
    {
        // Duplicates are rejected: selecting an already selected soul returns false and leaves the
        // save unchanged.
        if (saveManager.GetIsSoulSelected(soulData))
        {
            return false;
        }
        
        saveManager.AddSoul(soulData);
        return true;
    }
    
    public static bool RemoveSelectedSoul(SoulState soulState, SaveManager saveManager)
    {
        if (!saveManager.GetIsSoulSelected(soulState))
        {
            return false;
        }
        
        // Detach must come before removal because DetachSoulEffect does nothing for an unselected
        // soul. In the reverse order, the card upgrade or relic effects would be left behind.
        DetachSoulEffect(soulState, saveManager);
        saveManager.RemoveSoul(soulState);
        return true;
    }
    
    /// <summary>
    /// Returns true if the player CAN attach (or potentially re-attach) the soul effect (e.g. manually triggered by player),
    /// false otherwise.
    /// You should use this to check UI state, e.g. enabling a button to invoke AttachSoulEffect().
    /// </summary>
    public static bool CanPlayerAttachSoulEffect(SoulState soulState, SaveManager saveManager)
    {
        // Artifact souls are never attached by the player. Card souls need to be selected and to
        // have at least one deck card that passes every upgrade filter.
        switch (soulState.GetSoulType())
        {
            case SoulData.SoulType.Artifact:
                return false;
            case SoulData.SoulType.Spell:
            case SoulData.SoulType.Unit:
                return saveManager.GetIsSoulSelected(soulState) && HasValidTargetCardInDeck(soulState, saveManager);
            default:
                Log.Error(LogGroups.Gameplay, $"Unhandled soul state type:{soulState.GetSoulType()}");
                return false;
        }
    }
    
    /// <summary>
    /// Returns true if the soul effect for the given soul state is attached (card effects only, NOT match effects).
    /// Used primarily to drive UI state.
    /// For card upgrade souls, the attached card will also be returned via out.
    /// </summary>
    public static bool GetIsSoulEffectAttached(SoulState soulState, SaveManager saveManager, out CardState attachedCard)
    {
        // attachedCard stays null for artifacts and whenever false is returned.
        attachedCard = null;
        
        switch (soulState.GetSoulType())
        {
            case SoulData.SoulType.Artifact:
            {
                // An artifact counts as attached simply by being selected.
                if (saveManager.GetIsSoulSelected(soulState))
                {
                    return true;
                }

                break;
            }
            case SoulData.SoulType.Spell:
            case SoulData.SoulType.Unit:
            {
                // Only the first deck card carrying the soul's upgrade ID is reported.
                if (saveManager.GetIsSoulSelected(soulState)
                    && TryGetCardWithAttachedUpgrade(soulState, saveManager, out attachedCard))
                {
                    return true;
                }

                break; 
            }
            default:
            {
                Log.Error(LogGroups.Gameplay, $"Unhandled soul state type:{soulState.GetSoulType()}");
                return false;
            }
        }

        return false;
    }
    
    public static void AttachSoulEffect(SoulData soulData, bool playerInitiated, RelicManager relicManager, SaveManager saveManager, Action onCompletedCallback = null)
    {
        // The callback still runs when the soul is not selected, so callers chaining on completion
        // are not left waiting.
        if (!saveManager.TryGetSelectedSoulState(soulData, out SoulState soulState))
        {
            onCompletedCallback?.Invoke();
            return;
        }
        
        AttachSoulEffect(soulState, playerInitiated, relicManager, saveManager, onCompletedCallback);
    }
    
    public static void AttachSoulEffect(SoulState soulState, bool playerInitiated, RelicManager relicManager, SaveManager saveManager, Action onCompletedCallback = null)
    {
        if (!saveManager.GetIsSoulSelected(soulState))
        {
            onCompletedCallback?.Invoke();
            return;
        }
        
        switch (soulState.GetSoulType())
        {
            case SoulData.SoulType.Artifact:
            {
                // Detaching first means every attach runs the OnSoulDetached hooks of the same
                // effects before the OnSoulAttached hooks, including on re-attach.
                DetachSoulEffect(soulState, saveManager);
                
                // This is where relic logic hooks into and applies custom relic effects as specified in the RelicData mutable rules.
                IEnumerable<IRelicEffect> effects = soulState.GetEffects();
                foreach (IRelicEffect effect in effects)
                {
                    // Only effects implementing IAttachSoulRelicEffect react; any other effects
                    // are skipped.
                    if (effect is IAttachSoulRelicEffect attachSoulRelicEffect)
                    {
                        attachSoulRelicEffect.OnSoulAttached(soulState, playerInitiated, relicManager, saveManager);
                    }
                }

                Log.Info(LogGroups.Gameplay, $"[Soul] attached {soulState.GetName()}");
                // For artifacts the callback fires synchronously, while card souls leave it to the
                // selection coroutine.
                onCompletedCallback?.Invoke();
                break;
            }
            case SoulData.SoulType.Spell:
            case SoulData.SoulType.Unit:
            {
                // In case there's previous state for some reason
                if (TryGetCardWithAttachedUpgrade(soulState, saveManager,  out CardState attachedToCard))
                {
                    DetachSoulEffect(soulState, saveManager);
                }
                
                // Only one selection may run at a time. Killing the previous one clears its deck
                // screen callbacks and hides the screen before the new coroutine opens it again.
                KillAttachSoulEffectController(cardUpgradeController);
                cardUpgradeController = GlobalMonoBehavior.Inst.StartCoroutineController(
                    ChooseSoulUpgradeCardTargetCoroutine(soulState, playerInitiated, attachedToCard, onCompletedCallback)
                );
                break;
            }
            default:
            {
                Log.Error(LogGroups.Gameplay, $"Unhandled soul state type:{soulState.GetSoulType()}");
                break;
            }
        }
    }
    
    /// <summary>
    /// Removes the soul effect from the soul state if applied.
    /// </summary>
    public static void DetachSoulEffect(SoulState soulState, SaveManager saveManager)
    {
        // Unselected souls are ignored, which is why RemoveSelectedSoul detaches before removing.
        if (!saveManager.GetIsSoulSelected(soulState))
        {
            return;
        }
        
        switch (soulState.GetSoulType())
        {
            case SoulData.SoulType.Artifact:
            {
                // This is where relic logic hooks into and applies custom relic effects as specified in the RelicData mutable rules.
                IEnumerable<IRelicEffect> effects = soulState.GetEffects();
                foreach (IRelicEffect effect in effects)
                {
                    if (effect is IAttachSoulRelicEffect attachSoulRelicEffect)
                    {
                        attachSoulRelicEffect.OnSoulDetached(soulState, saveManager);
                    }
                }

                Log.Info(LogGroups.Gameplay, $"[Soul] detached {soulState.GetName()}");
                break;
            }
            case SoulData.SoulType.Spell:
            case SoulData.SoulType.Unit:
            {
                // Card souls without upgrade data have nothing to remove and return without
                // logging.
                CardUpgradeData upgradeData = soulState.GetSoulData()?.GetSoulCardUpgrade();
                if (upgradeData == null)
                {
                    return;
                }

                // Search the deck for any cards that have the upgrade linked to the soul and remove it
                foreach (CardState cardState in saveManager.GetDeckState())
                {
                    CardStateModifiers cardStateModifiers = cardState.GetCardStateModifiers();
                    if (cardStateModifiers.HasUpgrade(upgradeData.GetID()))
                    {
                        // Every matching card is stripped, not just the first. Magic power scaling
                        // is then reapplied to that card's remaining upgrades.
                        cardState.RemoveUpgrade(upgradeData.GetID(), cardStateModifiers);
                        cardState.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(null);
                        Log.Info(LogGroups.Gameplay, $"[Soul] detached {soulState.GetName()} from '{cardState.GetAssetName()}'");
                    }
                }

                break;
            }
            default:
            {
                Log.Error(LogGroups.Gameplay, $"Unhandled soul state type:{soulState.GetSoulType()}");
                break;
            }
        }
    }

    public static void AttachSoulEffectToCard(SoulState soulState, CardState cardState, SaveManager saveManager)
    {
        // Artifact and other soul types are ignored, as are card souls without upgrade data.
        if (soulState.GetSoulType() != SoulData.SoulType.Spell && soulState.GetSoulType() != SoulData.SoulType.Unit)
        {
            return;
        }
        
        CardUpgradeData upgradeData = soulState.GetSoulData()?.GetSoulCardUpgrade();
        if (upgradeData == null)
        {
            return;
        }

        // A fresh upgrade state is built from the soul's upgrade data on each call and applied as
        // a permanent upgrade through the save manager. The cancel path of the selection prompt
        // uses this to restore a soul to its previous card.
        CardUpgradeState cardUpgradeState = new CardUpgradeState();
        cardUpgradeState.Setup(upgradeData, skipPersistentData: false, setIsFromHiddenTrigger: false);
        cardUpgradeState.SetAvoidClobberingExistingTraits(value: true);
        cardState.ApplyPermanentUpgrade(cardUpgradeState, saveManager);
        Log.Info(LogGroups.Gameplay, $"[Soul] attached {soulState.GetName()} to card '{cardState.GetAssetName()}'");
    }
    
    // Assumes soul type is valid
    private static bool HasValidTargetCardInDeck(SoulState soulState, SaveManager saveManager)
    {
        CardUpgradeData upgradeData = soulState.GetSoulData()?.GetSoulCardUpgrade();
        if (upgradeData == null)
        {
            return false;
        }
        
        // Returns true as soon as one deck card passes every filter. An empty deck or missing
        // upgrade data gives false.
        foreach (CardState cardState in saveManager.GetDeckState())
        {
            if (!RejectCardFilterFunc(cardState, upgradeData))
            {
                return true;
            }
        }

        return false;
    }
    
    // Assumes soul type is valid
    private static bool TryGetCardWithAttachedUpgrade(SoulState soulState, SaveManager saveManager, out CardState attachedCard)
    {
        attachedCard = null;
        
        CardUpgradeData upgradeData = soulState.GetSoulData()?.GetSoulCardUpgrade();
        if (upgradeData == null)
        {
            return false;
        }
        
        // Returns the first deck card whose modifiers contain the upgrade ID, without checking its
        // card type.
        foreach (CardState cardState in saveManager.GetDeckState())
        {
            if (cardState.GetCardStateModifiers().HasUpgrade(upgradeData.GetID()))
            {
                attachedCard = cardState;
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Returns true to reject a card. A card is rejected when the upgrade data or the relic manager
    /// is missing, or when any filter's FilterCard returns false. With no filters, every card is
    /// accepted. Both the deck screen filter and HasValidTargetCardInDeck use it, so the prompt and
    /// the validity check agree.
    /// </summary>
    private static bool RejectCardFilterFunc(CardState cardState, CardUpgradeData soulUpgradeData)
    {
        if (soulUpgradeData == null)
        {
            return true;
        }

        RelicManager relicManager = AllGameManagers.Instance.OrNull()?.GetRelicManager();
        if (relicManager == null)
        {
            return true;
        }

        foreach (CardUpgradeMaskData filterData in soulUpgradeData.GetFilters())
        {
            if (!filterData.FilterCard(cardState, relicManager))
            {
                return true;
            }
        }
        
        return false;
    }
    
    private static System.Collections.IEnumerator RunOpeningAttachAllSoulsCoroutine(SaveManager saveManager, Action onAllCompletedCallback = null)
    {
        // relicManager may be null. In that case artifact souls are skipped, while card souls
        // still open their prompt.
        RelicManager relicManager = AllGameManagers.Instance.OrNull()?.GetRelicManager();
        IReadOnlyList<SoulState> selectedSouls = saveManager.GetSelectedSouls();
        
        // Souls are processed in selection order. Each card soul's selection coroutine is yielded,
        // so the next soul waits until that soul's deck screen closes.
        foreach (SoulState soulState in selectedSouls)
        {
            switch (soulState.GetSoulType())
            {
                case SoulData.SoulType.Artifact:
                {
                    if (relicManager != null)
                    {
                        AttachSoulEffect(soulState, playerInitiated: false, relicManager, saveManager);
                    }

                    break;
                }
                case SoulData.SoulType.Spell:
                case SoulData.SoulType.Unit:
                {
                    yield return ChooseSoulUpgradeCardTargetCoroutine(soulState, playerInitiated: false, prevAttachedToCard: null);
                    break;
                }
                default:
                {
                    Log.Error(LogGroups.Gameplay, $"Unhandled soul state type:{soulState.GetSoulType()}");
                    break;
                }
            }
        }
        
        // Fires once all souls are processed, including when none are selected.
        onAllCompletedCallback?.Invoke();
    }

    private static System.Collections.IEnumerator ChooseSoulUpgradeCardTargetCoroutine(SoulState soulState, bool playerInitiated, CardState prevAttachedToCard, Action onCompletedCallback = null)
    {
        // Each exit path below invokes the callback before ending, so chained callers resume
        // whether or not a prompt was shown.
        AllGameManagers allGameManagers = AllGameManagers.Instance.OrNull();
        if (allGameManagers == null)
        {
            onCompletedCallback?.Invoke();
            yield break;
        }
        
        ScreenManager screenManager = allGameManagers.GetScreenManager();
        SaveManager saveManager = allGameManagers.GetSaveManager();
        
        // We always check here regardless, since the meta save attaching souls from the previous run
        // may not have any valid cards based on the meta (starter) deck for starting new runs.
        if (!HasValidTargetCardInDeck(soulState, saveManager))
        {
            Log.Info(LogGroups.Gameplay, $"[Soul] cannot attach {soulState.GetName()}: no valid card targets in deck");
            onCompletedCallback?.Invoke();
            yield break;
        }
        
        CardUpgradeData soulUpgradeData = soulState.GetSoulData().OrNull()?.GetSoulCardUpgrade();
        if (soulUpgradeData == null)
        {
            onCompletedCallback?.Invoke();
            yield break;
        }
        
        // Present player with a UI to select the card to attach the soul upgrade to.
        screenManager.SetScreenActive(ScreenName.Deck, active: true, screen =>
        {
            // The setup runs inside the callback given to SetScreenActive, and only when the
            // screen is a DeckScreen.
            if (screen is DeckScreen deckScreen)
            {
                // Unit souls restrict choices to Monster cards and other card souls to Spell
                // cards. The filter reuses RejectCardFilterFunc. suppressWritingToReplay follows
                // playerInitiated, so run-opening attachments pass false.
                deckScreen.Setup(new DeckScreen.Params
                {
                    relicData = soulState.GetSoulData(),
                    mode = DeckScreen.Mode.ApplyUpgrade,
                    cardTypeFilter = soulState.GetSoulType() == SoulData.SoulType.Unit
                        ? CardType.Monster
                        : CardType.Spell,
                    showCancel = true,
                    titleKey = soulState.GetSoulData()?.GetNameKey(),
                    instructionsKey = "ScreenDeck_EquipSoul_Instructions",
                    cardUpgradeData = soulUpgradeData,
                    filterFunc = (cardState) => RejectCardFilterFunc(cardState, soulUpgradeData),
                    considerUpgradeType = DeckScreen.UpgradeType.RegionRun,
                    suppressWritingToReplay = playerInitiated
                });

                // This delegate only logs the chosen card; this coroutine applies no upgrade
                // itself.
                deckScreen.AddDeckScreenCardStateChosenDelegate(chosenCardState =>
                {
                    if (chosenCardState != null)
                    {
                        Log.Info(LogGroups.Gameplay, $"[Soul] attached {soulState.GetName()} to card '{chosenCardState.GetAssetName()}'");
                    }
                });
                
                deckScreen.AddDeckScreenCancelCallback(() =>
                {
                    // AttachSoulEffect removed the upgrade from the previous card before the
                    // prompt opened, so cancelling restores it there. With no previous card, the
                    // soul stays unattached.
                    if (prevAttachedToCard != null)
                    {
                        Log.Info(LogGroups.Gameplay, $"[Soul] player cancelled attaching {soulState.GetName()}, re-attaching to previous card");
                        AttachSoulEffectToCard(soulState, prevAttachedToCard, saveManager);
                    }
                    else
                    {
                        Log.Info(LogGroups.Gameplay, $"[Soul] player cancelled attaching {soulState.GetName()}");
                    }
                });
            }
        });

        // Wait for screen to get dismissed
        while (screenManager.GetScreenActive(ScreenName.Deck))
        {
            // Polls once per frame until the deck screen is inactive, whether the player chose a
            // card or cancelled.
            yield return null;
        }
        
        onCompletedCallback?.Invoke();
    }
    
    private static void KillAttachSoulEffectController(CoroutineController controller)
    {
        // Does nothing for a null or finished controller.
        if (controller != null && controller.IsRunning())
        {
            AllGameManagers allGameManagers = AllGameManagers.Instance.OrNull();
            if (allGameManagers != null)
            {
                ScreenManager screenManager = allGameManagers.GetScreenManager();
                if (screenManager != null)
                {
                    // Deck screen callbacks are cleared before the screen is hidden, so the
                    // stopped prompt's handlers are dropped along with it.
                    screenManager.ClearAllCallbacks(ScreenName.Deck);
                    screenManager.SetScreenActive(ScreenName.Deck, active: false);
                }
            }

            controller.Stop();
            controller = null;
        }
    }

    public static void ReplayRecordSoulReassignmentsPreBattleIfNecessary(SaveManager saveManager, ReplayManager replayManager)
    {
        // The current list comes from a pool and is returned when the using block ends. Current
        // pairs are built, changed ones are recorded, and then they are stored as the baseline for
        // the next comparison.
        using (GenericPools.GetList(out List<SoulAssignment> currentAssignments))
        {
            GetAttachableSoulAssignments(saveManager, currentAssignments);
            // The comparison must read the saved assignments before the next line overwrites them.
            ReplayRecordSoulReassignmentsPreBattleIfNecessary(saveManager.GetPreviousSoulAssignments(), currentAssignments, replayManager);
            saveManager.SetPreviousSoulAssignments(currentAssignments);
        }
    }

    private static void ReplayRecordSoulReassignmentsPreBattleIfNecessary(List<SoulAssignment> previousAssignments, List<SoulAssignment> currentAssignments, ReplayManager replayManager)
    {
        using (GenericPools.GetList(out List<SoulAssignment> changedAssignments))
        {
            GetChangedSoulAssignments(previousAssignments, currentAssignments, changedAssignments);
            foreach (SoulAssignment item in changedAssignments)
            {
                // One replay entry is written per new or changed pairing, carrying the card ID, or
                // an empty string when the soul is unattached.
                replayManager.RecordEntry(new ReplayEntryReassignSoul(item.SoulStateId, item.CardStateId));
            }
        }
    }

    private static void GetChangedSoulAssignments(List<SoulAssignment> previousAssignments, List<SoulAssignment> currentAssignments, List<SoulAssignment> results)
    {
        // Example: previous {A→c1, B→c2} and current {A→c1, B→c3, C→""} yield B→c3 and C→"". Souls
        // present only in previous produce nothing. Find returns the first match, so duplicate
        // soul IDs compare against the first previous entry.
        foreach (SoulAssignment currentAssignment in currentAssignments)
        {
            SoulAssignment previousAssignment = previousAssignments.Find((SoulAssignment i) => i.SoulStateId == currentAssignment.SoulStateId);
            if (previousAssignment == null)
            {
                results.Add(currentAssignment);
            }
            else if (currentAssignment.CardStateId != previousAssignment.CardStateId)
            {
                results.Add(currentAssignment);
            }
        }
    }

    private static void GetAttachableSoulAssignments(SaveManager saveManager, List<SoulAssignment> results)
    {
        foreach (SoulState selectedSoul in saveManager.GetSelectedSouls())
        {
            // Artifact souls have no card target and are left out.
            if (selectedSoul.GetSoulType() == SoulData.SoulType.Spell || selectedSoul.GetSoulType() == SoulData.SoulType.Unit)
            {
                if (GetIsSoulEffectAttached(selectedSoul, saveManager, out var attachedCard))
                {
                    results.Add(new SoulAssignment
                    {
                        SoulStateId = selectedSoul.GetRelicDataID(),
                        CardStateId = attachedCard.GetID()
                    });
                }
                else
                {
                    // Unattached card souls are still listed with an empty card ID, so detaching a
                    // soul registers as a change from its previous card.
                    results.Add(new SoulAssignment
                    {
                        SoulStateId = selectedSoul.GetRelicDataID(),
                        CardStateId = string.Empty
                    });
                }
            }
        }
    }
}
