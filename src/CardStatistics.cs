/*
 * Records card and battle statistics such as plays, draws, discards, exhausts, kills, monster
 * spawns and played costs, and turns them into integers through GetStatValue for cards whose
 * values scale with those numbers. Game events come in through IncrementStat, OnCharacterAdded,
 * OnCharacterDeath and OnCharacterDeathSimulated. These update the per-card CardStatsEntry objects
 * in deckStats and the per-floor and per-subtype counters, then re-run matching card traits and
 * dispatch onIncrementedSignal. Nearly every read or write first calls UpdateDeckStats, so
 * deckStats holds one entry for each card the managers currently report. UpdateStatsForNextTurn
 * and OnBattleEnd roll the turn and battle counters over and dispatch onEndDurationSignal. The
 * manager references arrive and leave through the provider callbacks, and most paths check them
 * for null before use.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using System;
using LansaLix;
using LansaLix.Logging;

public sealed class CardStatistics : MonoBehaviour, IProvider, IClient
{
    /// <summary>
    /// Cost recorded per card instance by UpdateCardPlayedCost; read as the base of PlayedCost and
    /// UnmodifiedPlayedCost, cleared entry by entry with ClearCardPlayedCost and wholesale at
    /// battle end or reset.
    /// </summary>
    private Dictionary<CardState, int> playedCardCostStats = new Dictionary<CardState, int>();
    /// <summary>
    /// One counter set per card instance. Keys are added and removed by UpdateDeckStats, and its
    /// values are never replaced, so ResetAllStats resets entries in place rather than clearing the
    /// dictionary.
    /// </summary>
    private Dictionary<CardState, CardStatsEntry> deckStats = new Dictionary<CardState, CardStatsEntry>();

    /// <summary>
    /// Filled only by IncrementStat with TimesPlayed, so a card played twice this turn appears
    /// twice; cleared at each new turn and at battle end.
    /// </summary>
    private List<CardState> cardsPlayedThisTurn = new List<CardState>();

    /// <summary>
    /// Keyed by room index with the number of monsters spawned there; a missing key means zero, as
    /// GetSpawnDictionaryEntryOnFloor shows.
    /// </summary>
    private Dictionary<int, int> numMonstersSpawnedThisTurnPerFloor = new Dictionary<int, int>();
    private Dictionary<int, int> numMonstersSpawnedThisBattlePerFloor = new Dictionary<int, int>();

    /// <summary>
    /// Incremented only for dead characters on the Monsters team, in OnCharacterKilled.
    /// </summary>
    private int numMonstersDeadThisTurn = 0;
    private int numMonstersDeadThisBattle = 0;
    /// <summary>
    /// Set from outside by SetEnergyRemainingEndOfTurn and zeroed at each turn rollover and at
    /// battle end.
    /// </summary>
    private int energyRemainingEndOfTurn = 0;

    /// <summary>
    /// Counts spawns per subtype, so a monster with two subtypes adds one to each of the two
    /// entries.
    /// </summary>
    private Dictionary<SubtypeData, int> numMonsterSubtypesSpawnedThisTurn = new Dictionary<SubtypeData, int>();
    private Dictionary<SubtypeData, int> numMonsterSubtypesSpawnedThisBattle = new Dictionary<SubtypeData, int>();

    /// <summary>
    /// Snapshot of gold taken at the first turn and at each later turn; the Gold stat returns this
    /// snapshot instead of live gold while combat is running.
    /// </summary>
    private int goldStartOfThisTurn = 0;
    private int lastAttackDamageDealt = 0;

    /// <summary>
    /// Has no entry for CardTypeTarget.Any, so every lookup must rule out Any first, as
    /// CheckTypeMatch, IsCardTypeValid and the trait checks do; indexing with Any would throw
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<CardTypeTarget, CardType> cardTargetToType = new Dictionary<CardTypeTarget, CardType>()
    {
        {CardTypeTarget.Monster, CardType.Monster },
        {CardTypeTarget.Spell, CardType.Spell },
        {CardTypeTarget.Blight, CardType.Blight },
        {CardTypeTarget.Junk, CardType.Junk },
        {CardTypeTarget.Equipment, CardType.Equipment },
        {CardTypeTarget.TrainRoomAttachment, CardType.TrainRoomAttachment },
    };

    /// <summary>
    /// Card type filter used by stat queries and trait parameters; Any means no type restriction,
    /// and each other member maps to the matching CardType through cardTargetToType.
    /// </summary>
    [Serializable]
    public enum CardTypeTarget
    {
        Any,
        Spell,
        Monster,
        Blight,
        Junk,
        Equipment,
        TrainRoomAttachment,
    }

    /// <summary>
    /// Window a counter covers. PreviousTurn is accepted by queries but skipped when deciding which
    /// traits to refresh on an increment.
    /// </summary>
    [Serializable]
    public enum EntryDuration
    {
        ThisTurn,
        PreviousTurn,
        ThisBattle,
    }

    /// <summary>
    /// Unity serializes enum fields by their integer value, so these explicit numbers must stay
    /// fixed; a new member needs a number not used here, such as 49, above the current highest.
    /// </summary>
    [Serializable]
    public enum TrackedValueType
    {
        SubtypeInDeck = 0,
        SubtypeInDiscardPile = 20,
        SubtypeInExhaustPile = 21,
        SubtypeInDrawPile = 22,
        SubtypeInEatenPile = 26,
        TypeInDeck = 15,
        TypeInDiscardPile = 16,
        TypeInExhaustPile = 18,
        TypeInDrawPile = 19,
        TypeInEatenPile = 27,
        PlayedCost = 1,
        UnmodifiedPlayedCost = 24,

        HeroesKilled = 2, // can be 'tracked' for any global via cards
        SpawnedMonsterDeaths = 3, // can be 'tracked' for any global via cards
        TimesDiscarded = 4, // can be 'tracked' for any global via cards
        TimesPlayed = 5, // can be 'tracked' for any global via cards
        TimesDrawn = 6, // can be 'tracked' for any global via cards
        TimesExhausted = 7, // can be 'tracked' for any global via cards

        /// <summary>
        /// Incremented on the attacking card when a sacrificed character dies, by the amount
        /// OnCharacterSacrificed computes.
        /// </summary>
        LastSacrificedMonsterStats = 8, 

        // below here are global tracked values with no per-instance tracking anymore
        AnyHeroKilled = 9,
        /// <summary>
        /// These six Any values have card-level counterparts in anyToCardTrackedValues;
        /// GetStatValue answers them by summing the counterpart over matching cards.
        /// </summary>
        AnyMonsterDeath = 10,
        AnyMonsterSpawned = 23,
        AnyDiscarded = 11,
        AnyCardPlayed = 12,
        AnyCardDrawn = 13,
        AnyExhausted = 14,
        AnyMonsterSpawnedTopFloor = 32,
        MonsterSubtypePlayed = 25,
        StatusEffectCountInTargetRoom = 17,
        CorruptionInTargetRoom = 30,
        TurnCount = 31,
        DragonsHoardAmount = 34,
        MoonPhase = 35,
        MagicPowerInTargetRoom = 36,
        Gold = 37,
        StatusEffectCountOnLastAbilityActivator = 38,
        AnyCharacter = 39,

        PyreHeartResurrection = 40,
        NumSpecificCardsInDeck = 41,
        AnyStatusEffectStacksAdded = 42,
        AnyStatusEffectStacksRemoved = 43,
        LastAttackDamageDealt = 44,
        EnergyRemainingEndOfTurn = 45,
        CapacityOfTargetRoom = 46,
        ForgePoints = 47,
        CurrentCost = 48,
    }

    /// <summary>
    /// Parameter bundle for GetStatValue. Each tracked value reads only the fields it needs, for
    /// example paramSubtype for subtype counts or paramStatusEffects and paramTeamType for status
    /// counts.
    /// </summary>
    public struct StatValueData
    {
        public CardState cardState;
        public TrackedValueType trackedValue;
        public EntryDuration entryDuration;
        public CardTypeTarget cardTypeTarget;
        public SubtypeData paramSubtype;
        public StatusEffectStackData[] paramStatusEffects;
        public Team.Type paramTeamType;
        public bool forPreviewText;
        public CardData paramCardData;
        public CardUpgradeMaskData cardFilter;
    }

    /// <summary>
    /// Global value to per-card value. Together with cardToAnyTrackedValues it must hold the same
    /// six pairs in both directions, or GetTotalValue and UpdateScalingTraits drift apart.
    /// </summary>
    private readonly Dictionary<TrackedValueType, TrackedValueType> anyToCardTrackedValues = new Dictionary<TrackedValueType, TrackedValueType>()
    {
        {TrackedValueType.AnyHeroKilled, TrackedValueType.HeroesKilled },
        {TrackedValueType.AnyMonsterDeath, TrackedValueType.SpawnedMonsterDeaths },
        {TrackedValueType.AnyDiscarded, TrackedValueType.TimesDiscarded },
        {TrackedValueType.AnyCardPlayed, TrackedValueType.TimesPlayed },
        {TrackedValueType.AnyCardDrawn, TrackedValueType.TimesDrawn },
        {TrackedValueType.AnyExhausted, TrackedValueType.TimesExhausted }
    }; 

    /// <summary>
    /// Per-card value to global value; UpdateScalingTraits uses it to know which Any counter and
    /// which Any traits to update after a card-level increment.
    /// </summary>
    private readonly Dictionary<TrackedValueType, TrackedValueType> cardToAnyTrackedValues = new Dictionary<TrackedValueType, TrackedValueType>()
    {
        {TrackedValueType.HeroesKilled, TrackedValueType.AnyHeroKilled },
        {TrackedValueType.SpawnedMonsterDeaths, TrackedValueType.AnyMonsterDeath },
        {TrackedValueType.TimesDiscarded, TrackedValueType.AnyDiscarded },
        {TrackedValueType.TimesPlayed, TrackedValueType.AnyCardPlayed },
        {TrackedValueType.TimesDrawn, TrackedValueType.AnyCardDrawn },
        {TrackedValueType.TimesExhausted, TrackedValueType.AnyExhausted}
    };

    /// <summary>
    /// Dispatched at the end of every IncrementStat with the card (which can be null) and the
    /// tracked value that was incremented.
    /// </summary>
    public Signal<CardState, TrackedValueType> onIncrementedSignal { get; } = new Signal<CardState, TrackedValueType>();

    /// <summary>
    /// Dispatched once per duration that has just ended: PreviousTurn and ThisTurn on a new turn,
    /// and all three at battle end.
    /// </summary>
    public Signal<EntryDuration> onEndDurationSignal { get; } = new Signal<EntryDuration>();

    /// <summary>
    /// Filled when a matching provider appears and set back by ProviderRemoved, so any of these can
    /// be null until then.
    /// </summary>
    private AllGameManagers allGameManagers;
    private CardManager cardManager;
    private HeroManager heroManager;
    private MonsterManager monsterManager;
    private RoomManager roomManager;
    private SaveManager saveManager;
    private RelicManager relicManager;
    private PlayerManager playerManager;
    private CombatManager combatManager;

    /// <summary>
    /// Each MapProvider call fills its reference only if newProvider is of that type, so this runs
    /// once per provider and gradually fills the set.
    /// </summary>
    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider<AllGameManagers>(newProvider, ref allGameManagers);
        DepInjector.MapProvider<SaveManager>(newProvider, ref saveManager);
        DepInjector.MapProvider<CardManager>(newProvider, ref cardManager);
        DepInjector.MapProvider<HeroManager>(newProvider, ref heroManager);
        DepInjector.MapProvider<MonsterManager>(newProvider, ref monsterManager);
        DepInjector.MapProvider<RoomManager>(newProvider, ref roomManager);
        DepInjector.MapProvider<RelicManager>(newProvider, ref relicManager);
        DepInjector.MapProvider<PlayerManager>(newProvider, ref playerManager);
        DepInjector.MapProvider<CombatManager>(newProvider, ref combatManager);
    }

    /// <summary>
    /// No work is needed once a provider is fully installed; the references are already mapped in
    /// NewProviderAvailable.
    /// </summary>
    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }

    /// <summary>
    /// Mirrors NewProviderAvailable: each reference is cleared only when it points at the provider
    /// being removed.
    /// </summary>
    public void ProviderRemoved(IProvider removeProvider)
    {
        DepInjector.UnmapProvider(removeProvider, ref allGameManagers);
        DepInjector.UnmapProvider(removeProvider, ref saveManager);
        DepInjector.UnmapProvider(removeProvider, ref cardManager);
        DepInjector.UnmapProvider(removeProvider, ref heroManager);
        DepInjector.UnmapProvider(removeProvider, ref monsterManager);
        DepInjector.UnmapProvider(removeProvider, ref roomManager);
        DepInjector.UnmapProvider(removeProvider, ref relicManager);
        DepInjector.UnmapProvider(removeProvider, ref playerManager);
        DepInjector.UnmapProvider(removeProvider, ref combatManager);
    }

    // Resets all of the stat values for this save
    public void ResetAllStats()
    {
        // Entries are reset in place rather than removed; the next UpdateDeckStats still adds or
        // drops keys to match the current cards.
        foreach (var kvp in deckStats)
        {
            kvp.Value.Reset();
        }

        playedCardCostStats.Clear();

        cardsPlayedThisTurn.Clear();

        numMonstersDeadThisTurn = 0;

        numMonstersDeadThisBattle = 0;

        numMonsterSubtypesSpawnedThisTurn.Clear();
        numMonsterSubtypesSpawnedThisBattle.Clear();

        goldStartOfThisTurn = 0;

        lastAttackDamageDealt = 0;

        energyRemainingEndOfTurn = 0;

        // Both spawn dictionaries are emptied, so every floor reads 0 again.
        ResetSpawnDictionary(numMonstersSpawnedThisTurnPerFloor);
        ResetSpawnDictionary(numMonstersSpawnedThisBattlePerFloor);
    }

    /// <summary>
    /// Brings deckStats keys in line with the current set of cards, adding a fresh entry for each
    /// new card and dropping entries for cards that are gone. Counters of cards that stay are left
    /// untouched.
    /// </summary>
    private void UpdateDeckStats()
    {
        // Both lists are leased from a pool and returned when the method exits through the using
        // declarations.
        using var tempCardList = GenericPools.GetList<CardState>(out var cards);

        using var tempList = GenericPools.GetList<CardState>(out var removeList);

        if (cardManager != null)
        {
            // With no CardManager mapped, cards stays empty and the saved deck becomes the source.
            cardManager.GetAllCards(cards);
        }

        // Falls back to the saved deck whenever the card manager reports no cards, for example
        // outside battle when no CardManager is mapped.
        if (cards.Count == 0)
        {
            if (saveManager != null)
            {
                cards.AddRange(saveManager.GetDeckState());
            }
        }

        // Adding while iterating cards is allowed because the loop enumerates the list, not the
        // dictionary.
        foreach (var card in cards)
        {
            if (!deckStats.ContainsKey(card))
            {
                deckStats.Add(card, new CardStatsEntry());
            }
        }

        // Stale keys are gathered first and removed in a separate loop, since removing from a
        // Dictionary while enumerating it throws InvalidOperationException. List.Contains makes
        // this pass scale with deck size times card count.
        foreach (var kvp in deckStats)
        {
            if (!cards.Contains(kvp.Key))
            {
                removeList.Add(kvp.Key);
            }
        }

        foreach (var card in removeList)
        {
            deckStats.Remove(card);
        }
    }

    #region UpdateStatsAndSignals

    /// <summary>
    /// Called from outside at the end of a turn; EnergyRemainingEndOfTurn in GetStatValue simply
    /// returns the stored value.
    /// </summary>
    public void SetEnergyRemainingEndOfTurn(int energy)
    {
        energyRemainingEndOfTurn = energy;
    }

    /// <summary>
    /// Shared buffer returned by both card search methods; each call clears it, so a caller must
    /// finish with the result before the next search.
    /// </summary>
    private List<CardState> cardsWithType = new List<CardState>(8); // pre-allocate to reasonable size

    /// <summary>
    /// Returns the cards in deckStats that pass the optional filter, match the subtype and, for a
    /// pile target mode, sit in that pile. targetType is not read here.
    /// </summary>
    private List<CardState> GetCardsWithCharacterSubtype(SubtypeData subtype, CardTypeTarget targetType, RelicManager relicManager, CardUpgradeMaskData cardFilter = null, TargetMode targetMode = TargetMode.Room)
    {
        cardsWithType.Clear();

        // Pile checks need the card manager, so with none mapped any pile query yields an empty
        // list.
        if (cardManager == null && targetMode.TargetModeIsACardPile())
        {
            return cardsWithType;
        }

        // Refreshes the deck entries first so newly added cards are searched too.
        UpdateDeckStats();

        foreach (var card in deckStats.Keys)
        {
            if (cardFilter == null || cardFilter.FilterCard(card, relicManager))
            {
                if (CheckSubtypeMatch(card, subtype, relicManager))
                {
                    // A card not found in the requested pile is skipped by continue. For Room, the
                    // default, no case applies here, so every matching card is kept.
                    switch (targetMode)
                    {
                        case TargetMode.DrawPile:
                            if (!cardManager.GetDrawPile(false).Contains(card))
                            {
                                continue;
                            }
                            break;
                        case TargetMode.Discard:
                            if (!cardManager.GetDiscardPile(false).Contains(card))
                            {
                                continue;
                            }
                            break;
                        case TargetMode.Hand:
                            if (!cardManager.GetHand(false).Contains(card))
                            {
                                continue;
                            }
                            break;
                        case TargetMode.Exhaust:
                            if (!cardManager.GetExhaustedPile(false).Contains(card))
                            {
                                continue;
                            }
                            break;
                        case TargetMode.Eaten:
                            if (!cardManager.GetEatenPile(false).Contains(card))
                            {
                                continue;
                            }
                            break;
                    }
                    cardsWithType.Add(card);
                }
            }
        }
        return cardsWithType;
    }

    /// <summary>
    /// Same search as GetCardsWithCharacterSubtype but filtered by card type, with Any matching
    /// every card.
    /// </summary>
    private List<CardState> GetCardsWithType(CardTypeTarget targetType, CardUpgradeMaskData cardFilter = null, TargetMode targetMode = TargetMode.Room)
    {
        cardsWithType.Clear();

        // Pile queries without a card manager return the empty buffer rather than dereferencing
        // null.
        if (cardManager == null && targetMode.TargetModeIsACardPile())
        {
            return cardsWithType;
        }

        UpdateDeckStats();

        foreach (var card in deckStats.Keys)
        {
            if (cardFilter == null || cardFilter.FilterCard(card, relicManager))
            {
                if (CheckTypeMatch(card, targetType))
                {
                    switch (targetMode)
                    {
                        case TargetMode.DrawPile:
                            if (!cardManager.GetDrawPile(false).Contains(card))
                            {
                                continue;
                            }
                            break;
                        case TargetMode.Discard:
                            if (!cardManager.GetDiscardPile(false).Contains(card))
                            {
                                continue;
                            }
                            break;
                        case TargetMode.Hand:
                            if (!cardManager.GetHand(false).Contains(card))
                            {
                                continue;
                            }
                            break;
                        case TargetMode.Exhaust:
                            if (!cardManager.GetExhaustedPile(false).Contains(card))
                            {
                                continue;
                            }
                            break;
                        case TargetMode.Eaten:
                            if (!cardManager.GetEatenPile(false).Contains(card))
                            {
                                continue;
                            }
                            break;
                        // Room mode keeps every card except those in the exhausted, eaten or
                        // purged piles. Without a card manager no card is excluded.
                        case TargetMode.Room:
                            if (cardManager != null)
                            {
                                if (cardManager.GetExhaustedPile(false).Contains(card) || cardManager.GetEatenPile(false).Contains(card) || cardManager.GetPurgedPile(false).Contains(card))
                                {
                                    continue;
                                }      
                            }
                            
                            break;
                    }
                    cardsWithType.Add(card);
                }
            }
        }
        return cardsWithType;
    }

    // general purpose get method for cards and such
    public int GetStatValue(StatValueData statValueData)
    {
        // Refreshes deck entries so per-card lookups and sums below include any card added since
        // the last call.
        UpdateDeckStats();

        var cardState = statValueData.cardState;
        var trackedValue = statValueData.trackedValue;
        var paramCardState = statValueData.paramCardData;
        var entryDuration = statValueData.entryDuration;
        var cardTypeTarget = statValueData.cardTypeTarget;
        var paramSubtype = statValueData.paramSubtype;
        var paramStatusEffects = statValueData.paramStatusEffects;
        var paramTeamType = statValueData.paramTeamType;
        var forPreviewText = statValueData.forPreviewText;
        var cardFilter = statValueData.cardFilter;

        
        // A single chain of branches on trackedValue; a branch that does not return falls through
        // to the final return 0, for example AnyMonsterSpawned with PreviousTurn.
        if (trackedValue == TrackedValueType.SubtypeInDeck)
        {
            return GetCardsWithCharacterSubtype(paramSubtype, cardTypeTarget, relicManager).Count;
        }
        else if (trackedValue == TrackedValueType.SubtypeInDiscardPile)
        {
            return GetCardsWithCharacterSubtype(paramSubtype, cardTypeTarget, relicManager, cardFilter, TargetMode.Discard).Count;
        }
        else if (trackedValue == TrackedValueType.SubtypeInExhaustPile)
        {
            return GetCardsWithCharacterSubtype(paramSubtype, cardTypeTarget, relicManager, cardFilter, TargetMode.Exhaust).Count;
        }
        else if (trackedValue == TrackedValueType.SubtypeInDrawPile)
        {
            return GetCardsWithCharacterSubtype(paramSubtype, cardTypeTarget, relicManager, cardFilter, TargetMode.DrawPile).Count;
        }
        else if (trackedValue == TrackedValueType.SubtypeInEatenPile)
        {
            return GetCardsWithCharacterSubtype(paramSubtype, cardTypeTarget, relicManager, cardFilter, TargetMode.Eaten).Count;
        }
        else if (trackedValue == TrackedValueType.TypeInDeck)
        {
            return GetCardsWithType(cardTypeTarget, cardFilter).Count;
        }
        else if (trackedValue == TrackedValueType.TypeInDiscardPile)
        {
            return GetCardsWithType(cardTypeTarget, cardFilter, TargetMode.Discard).Count;
        }
        else if (trackedValue == TrackedValueType.TypeInExhaustPile)
        {
            return GetCardsWithType(cardTypeTarget, cardFilter, TargetMode.Exhaust).Count;
        }
        else if (trackedValue == TrackedValueType.TypeInDrawPile)
        {
            return GetCardsWithType(cardTypeTarget, cardFilter, TargetMode.DrawPile).Count;
        }
        else if (trackedValue == TrackedValueType.TypeInEatenPile)
        {
            return GetCardsWithType(cardTypeTarget, cardFilter, TargetMode.Eaten).Count;
        }
        else if (trackedValue == TrackedValueType.AnyMonsterSpawned)
        {
            // Sums every floor: with {0: 2, 2: 3} spawned this battle, ThisBattle gives 5.
            if (entryDuration == EntryDuration.ThisTurn)
            {
                return GetSpawnDictionaryTotalSum(numMonstersSpawnedThisTurnPerFloor);
            }
            else if (entryDuration == EntryDuration.ThisBattle)
            {
                return GetSpawnDictionaryTotalSum(numMonstersSpawnedThisBattlePerFloor);
            }
        }
        else if (trackedValue == TrackedValueType.AnyMonsterSpawnedTopFloor)
        {
            if (entryDuration == EntryDuration.ThisTurn)
            {
                // Reads only the count stored under room index 2; with {0: 2, 2: 3} this gives 3,
                // and 0 when that key is absent.
                return GetSpawnDictionaryEntryOnFloor(numMonstersSpawnedThisTurnPerFloor, 2);
            }
            else if (entryDuration == EntryDuration.ThisBattle)
            {
                return GetSpawnDictionaryEntryOnFloor(numMonstersSpawnedThisBattlePerFloor, 2);
            }
        }
        else if (trackedValue == TrackedValueType.MonsterSubtypePlayed)
        {
            int value = 0;
            // While the relic effect is present, every spawned monster counts for any subtype, so
            // the per-subtype count is replaced by the total spawn count for the duration. With 3
            // monsters spawned this turn, 1 of them of the subtype, the result is 1 without the
            // relic and 3 with it.
            var allSubtypesRelicEffect = relicManager?.GetRelicEffect<RelicEffectMonstersAreAllSubtypes>();
            bool allSubtypesRelic = allSubtypesRelicEffect != null;
            if (entryDuration == EntryDuration.ThisTurn)
            {
                numMonsterSubtypesSpawnedThisTurn.TryGetValue(paramSubtype, out value);
                value = allSubtypesRelic ? GetSpawnDictionaryTotalSum(numMonstersSpawnedThisTurnPerFloor) : value;
            }
            else if (entryDuration == EntryDuration.ThisBattle)
            {
                numMonsterSubtypesSpawnedThisBattle.TryGetValue(paramSubtype, out value);
                value = allSubtypesRelic ? GetSpawnDictionaryTotalSum(numMonstersSpawnedThisBattlePerFloor) : value;
            }
            return value;
        }
        else if (trackedValue == TrackedValueType.PyreHeartResurrection)
        {
            int statValue = 0;
            var pyreheartRelicEffect = relicManager?.GetRelicEffect<RelicEffectPyreHeartResurrection>();
            if (pyreheartRelicEffect != null)
            {
                // Returns 1 when the relic reports resurrection is no longer allowed, otherwise 0;
                // without the relic effect it stays 0.
                statValue = !pyreheartRelicEffect.IsResurrectionAllowed(saveManager) ? 1 : 0;
            }
            return statValue;
        }
        else if (trackedValue == TrackedValueType.AnyMonsterDeath)
        {
            // Only ThisTurn and ThisBattle are tracked; any other duration falls through to 0.
            if (entryDuration == EntryDuration.ThisTurn)
            {
                return numMonstersDeadThisTurn;
            }
            else if (entryDuration == EntryDuration.ThisBattle)
            {
                return numMonstersDeadThisBattle;
            }
        }
        else if (trackedValue == TrackedValueType.PlayedCost)
        {
            // The recorded cost plus the relic, room and card modifiers, clamped at 0. Recorded 2
            // with modifiers -1, 0 and -3 gives -2, returned as 0.
            int retValue;
            if (playedCardCostStats.TryGetValue(cardState, out retValue))
            {
                retValue += relicManager.GetCardPlayedCostStatModifier();
                retValue += roomManager.GetRoomStateCardPlayedCostStatModifier(cardState);
                retValue += cardState.GetCardPlayedCostStatModifier();
            }
            else if (cardState.IsConsumeRemainingEnergyCostType() && GetIsInActiveBattle())
            {
                // Cards that consume all remaining energy have no recorded cost until played, so
                // in battle the current energy stands in. retValue starts at 0 after the failed
                // TryGetValue, so a missing PlayerManager yields only the modifiers.
                if (playerManager != null)
                {
                    retValue = playerManager.GetEnergy();
                }
                if (relicManager != null)
                {
                    retValue += relicManager.GetCardPlayedCostStatModifier();
                }

                if (roomManager != null)
                {
                    retValue += roomManager.GetRoomStateCardPlayedCostStatModifier(cardState);
                }

                retValue += cardState.GetCardPlayedCostStatModifier();
            }
            else
            {
                retValue = 0;
            }
            retValue = Mathf.Max(retValue, 0);
            return retValue;
        }
        else if (trackedValue == TrackedValueType.UnmodifiedPlayedCost)
        {
            // Same base as PlayedCost but with no modifiers; on a miss with no PlayerManager, cost
            // keeps the 0 that TryGetValue set.
            int cost;
            if (playedCardCostStats.TryGetValue(cardState, out cost))
            {
                return cost;
            }
            else if (cardState.IsConsumeRemainingEnergyCostType() && GetIsInActiveBattle())
            {
                if (playerManager != null)
                {
                    cost = playerManager.GetEnergy();
                }
            }
            else
            {
                cost = 0;
            }
            cost = Mathf.Max(cost, 0);
            return cost;
        }
        else if (trackedValue == TrackedValueType.CurrentCost)
        {
            // Room context is passed only during an active battle; outside it the card computes
            // its cost with a null room.
            RoomState roomForContext = GetIsInActiveBattle() ? roomManager.GetRoom(roomManager.CurrentSelectedRoom) : null;
            return cardState.GetCost(this, monsterManager, relicManager, roomForContext);
        }
        else if (trackedValue == TrackedValueType.StatusEffectCountInTargetRoom)
        {
            // Sums stacks of each listed effect over characters in the selected room, for heroes,
            // monsters or both depending on the flags in paramTeamType.
            if (paramStatusEffects != null && paramStatusEffects.Length > 0)
            {
                int statusEffectCount = 0;

                List<CharacterState> characters = new List<CharacterState>();

                if (paramTeamType.HasFlag(Team.Type.Heroes))
                {
                    heroManager?.AddCharactersInRoomToList(characters, roomManager.GetSelectedRoom());
                }

                if (paramTeamType.HasFlag(Team.Type.Monsters))
                {
                    monsterManager?.AddCharactersInRoomToList(characters, roomManager.GetSelectedRoom());
                }

                foreach (var character in characters)
                {
                    foreach (var statusEffect in paramStatusEffects)
                    {
                        var statusId = statusEffect.statusId;
                        // Negative stack counts are clamped to 0 per effect. Two characters with 3
                        // and 2 stacks of the one listed effect give 5.
                        statusEffectCount += Mathf.Max(0, character.GetStatusEffectStacks(statusId));
                    }
                }

                return statusEffectCount;
            }
            else
            {
                // With no effects listed this logs and falls through to return 0.
                Log.Error(LogGroups.Gameplay, "Scaling by status effects can't scale if no status effects are specified in data.");
            }
        }
        else if (trackedValue == TrackedValueType.StatusEffectCountOnLastAbilityActivator)
        {
            // Counts only while the last ability activator exists and is alive; otherwise the
            // result is 0.
            CharacterState character = combatManager.GetLastAbilityActivatorCharacter();
            if (character != null && combatManager.GetLastAbilityActivatorCharacter().IsAlive)
            {
                int statusEffectCount = 0;

                foreach (var statusEffect in paramStatusEffects)
                {
                    var statusId = statusEffect.statusId;
                    statusEffectCount += Mathf.Max(0, character.GetStatusEffectStacks(statusId));
                }

                return statusEffectCount;
            }
        }
        else if (trackedValue == TrackedValueType.CorruptionInTargetRoom)
        {
            if (roomManager != null)
            {
               // Reads the room the manager reports as selected and starts from its current
               // corruption.
               int corruption = roomManager.GetRoom(roomManager.GetSelectedRoom()).GetCurrentCorruption();
               if (forPreviewText && (cardState.HasTrait(typeof(CardTraitCorruptState))))
               {
                   corruption++;// need to do some pre-loading to account for card played
               }
               return corruption;
            }
            return 0;
        }
        else if (trackedValue == TrackedValueType.DragonsHoardAmount)
        {
            return saveManager.GetDragonsHoardAmount();
        }
        else if (trackedValue == TrackedValueType.MoonPhase)
        {
            return (int)playerManager.CurrentMoonPhase;
        }
        else if (trackedValue == TrackedValueType.MagicPowerInTargetRoom)
        {
            if (roomManager != null)
            {
                // The room's modified magic power for paramTeamType plus the relic manager's
                // global magic power modification.
                return roomManager.GetRoom(roomManager.GetSelectedRoom()).GetRoomStateModifiedMagicPower(statValueData.paramTeamType, allGameManagers.GetCoreManagers()) 
                    + allGameManagers.GetCoreManagers().GetRelicManager().GetMagicPowerModification();
            }
            return 0;
        }
        else if (trackedValue == TrackedValueType.TurnCount)
        {
            if (combatManager != null)
            {
                return combatManager.GetTurnCount();
            }
        } 
        else if (trackedValue == TrackedValueType.Gold)
        {
            // While combat runs the turn-start snapshot is returned, so gold gained or spent
            // during the turn does not change the value until the next turn.
            if (combatManager != null && combatManager.GetIsRunningCombat())
            {
                return goldStartOfThisTurn;
            }
            if (saveManager != null)
            {
                return saveManager.GetGold();
            }
        }
        else if (trackedValue == TrackedValueType.ForgePoints)
        {
            if (saveManager != null)
            {
                return saveManager.GetForgePoints();
            }
        }
        else if (trackedValue == TrackedValueType.LastAttackDamageDealt)
        {
            return lastAttackDamageDealt;
        }
        else if (trackedValue == TrackedValueType.NumSpecificCardsInDeck)
        {
            // Counts copies in the saved deck whose ID equals the given card data's ID; it reads
            // the save, not deckStats. A null card data or missing SaveManager falls through to 0
            // or returns 0.
            if (paramCardState != null)
            {
                int howManyCardsWithSameData = 0;
                if (saveManager != null)
                {
                    var deckState = saveManager.GetDeckState();
                    foreach (var card in deckState)
                    {
                        if (card.GetID() == paramCardState.GetID())
                        {
                            howManyCardsWithSameData++;
                        }
                    }
                }
                return howManyCardsWithSameData;
            }
        }
        else if (trackedValue == TrackedValueType.AnyCharacter)
        {
            // Constant 1 for any query of this kind.
            return 1;
        }
        else if (trackedValue == TrackedValueType.EnergyRemainingEndOfTurn)
        {
            return energyRemainingEndOfTurn;
        }
        else if (trackedValue == TrackedValueType.CapacityOfTargetRoom)
        {
            if (roomManager != null)
            {
                RoomState currentRoom = roomManager.GetRoom(roomManager.GetSelectedRoom());
                if (currentRoom != null)
                {
                    // Returns the maximum capacity for paramTeamType in the selected room, or 0
                    // when the room or manager is missing.
                    return currentRoom.GetCapacityInfo(paramTeamType).max;
                }
            }
            return 0;
        }
        else // all the tracked types
        {
            // Global Any values are answered by summing their card-level counterpart over all
            // matching cards.
            if (anyToCardTrackedValues.ContainsKey(trackedValue))
            {
                return GetTotalValue(paramSubtype, trackedValue, entryDuration, cardTypeTarget);
            }
            else
            {
                // Per-card values need a card with an entry; otherwise the result is 0.
                if (cardState != null && deckStats.ContainsKey(cardState))
                {
                    // A type mismatch is only logged; the card's own counter is still returned
                    // below.
                    if (cardTypeTarget != CardTypeTarget.Any)
                    {
                        var type = cardState.GetCardType();
                        var targetType = cardTargetToType[cardTypeTarget];

                        if (type != targetType)
                        {
                            Log.Error(LogGroups.Gameplay, $"Card <{cardState.GetTitle()}> should have Param Card Type set to [Any] or [{cardState.GetCardType()}] for non-global tracked value [{trackedValue}]!");
                        }
                    }
                    return deckStats[cardState].GetValue(trackedValue, entryDuration);
                }
            }
        }
        // Reached by every branch that did not return, and by tracked values with no handling
        // here.
        return 0;
    }

    /// <summary>
    /// Requires a mapped SaveManager; it is dereferenced without a null check.
    /// </summary>
    public bool GetIsInActiveBattle()
    {
        return saveManager.GetGameSequence() == SaveData.GameSequence.InBattle;
    }

    public int GetRelicBattleCount(RelicState relicState)
    {
        return saveManager.GetRelicBattleCount(relicState);
    }

    /// <summary>
    /// The six tracked values listed here can be shown on a card outside battle; every other value
    /// returns false.
    /// </summary>
    public static bool GetTrackedValueIsValidOutsideBattle(TrackedValueType trackedValueType)
    {
        switch (trackedValueType)
        {
            case TrackedValueType.SubtypeInDeck:
            case TrackedValueType.TypeInDeck:
            case TrackedValueType.Gold:
            case TrackedValueType.NumSpecificCardsInDeck:
            case TrackedValueType.ForgePoints:
            case TrackedValueType.CurrentCost:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// True for values valid outside battle, otherwise only while the game sequence is InBattle.
    /// </summary>
    public bool GetStatValueShouldDisplayOnCardNow(StatValueData statValueData)
    {
        if (GetTrackedValueIsValidOutsideBattle(statValueData.trackedValue))
        {
            return true;
        }
        return GetIsInActiveBattle();
    }

    /// <summary>
    /// Counts each entry of cardsPlayedThisTurn, so a Spell played twice this turn counts as 2.
    /// </summary>
    public int GetNumCardsPlayedThisTurnOfType(CardType cardType)
    {
        int numCardsPlayed = 0;
        foreach (CardState card in cardsPlayedThisTurn)
        {
            if (card.GetCardType() == cardType)
            {
                numCardsPlayed++;
            }
        }
        return numCardsPlayed;
    }

    /// <summary>
    /// Only takes the gold snapshot; turn counters are not touched here.
    /// </summary>
    public void UpdateStatsForFirstTurn()
    {
        if (saveManager != null)
        {
            goldStartOfThisTurn = saveManager.GetGold();
        }
    }

 
    public void UpdateStatsForNextTurn()
    {
        // Doing this here instead of OnGameRoundStart() because characters add themselves to the encounter at GameSequence.StartBattle
        // frame we'd actually want to include those in these values, but the value display machinery processes before characters actually get to submit information
        //
        // this means the "Nests Spent" scaling value on Nest Egg doesnt get updated until after combat phases in
        UpdateDeckStats();

        // Each entry rolls its own turn counters over before the shared turn-level collections are
        // cleared below.
        foreach (var kvp in deckStats)
        {
            deckStats[kvp.Key].UpdateTurnStats();
        }

        // Clears only turn-scoped data; battle totals keep accumulating.
        cardsPlayedThisTurn.Clear();
        ResetSpawnDictionary(numMonstersSpawnedThisTurnPerFloor);

        numMonstersDeadThisTurn = 0;

        numMonsterSubtypesSpawnedThisTurn.Clear();

        // By the time these signals fire, the turn counters above are already cleared.
        onEndDurationSignal.Dispatch(EntryDuration.PreviousTurn);
        onEndDurationSignal.Dispatch(EntryDuration.ThisTurn);

        // Gold is snapshotted after the rollover so the new turn's Gold stat starts from the
        // current amount.
        if (saveManager != null)
        {
            goldStartOfThisTurn = saveManager.GetGold();
        }
        energyRemainingEndOfTurn = 0;
    }

    /// <summary>
    /// Clears all turn and battle data, and the played cost records too. lastAttackDamageDealt is
    /// left as is; only ResetAllStats zeroes it.
    /// </summary>
    public void OnBattleEnd()
    {
        // Entries roll their battle counters over after UpdateDeckStats has synced the keys with
        // the current cards.
        UpdateDeckStats();

        foreach (var kvp in deckStats)
        {
            deckStats[kvp.Key].UpdateBattleStats();
        }

        playedCardCostStats.Clear();

        cardsPlayedThisTurn.Clear();

        ResetSpawnDictionary(numMonstersSpawnedThisTurnPerFloor);
        ResetSpawnDictionary(numMonstersSpawnedThisBattlePerFloor);

        numMonstersDeadThisTurn = 0;

        numMonstersDeadThisBattle = 0;
        
        numMonsterSubtypesSpawnedThisTurn.Clear();
        numMonsterSubtypesSpawnedThisBattle.Clear();

        goldStartOfThisTurn = 0;

        energyRemainingEndOfTurn = 0;
        
        // All three durations end together at battle end.
        onEndDurationSignal.Dispatch(EntryDuration.PreviousTurn);
        onEndDurationSignal.Dispatch(EntryDuration.ThisTurn);
        onEndDurationSignal.Dispatch(EntryDuration.ThisBattle);
    }

    #region StatIncrementing

    /// <summary>
    /// Adds additionalAmount to both the ThisTurn and ThisBattle counters of the card, then
    /// refreshes scaling traits, then dispatches the signal.
    /// </summary>
    public void IncrementStat(CardState cardState, TrackedValueType trackedValue, int additionalAmount = 1)
    {
        // Syncs entries first so a card created since the last update gets counted instead of
        // being skipped.
        UpdateDeckStats();


        // A null card or one without an entry skips the counter update but still goes through
        // trait refresh and the signal.
        if (cardState != null && deckStats.ContainsKey(cardState))
        {
            deckStats[cardState].IncrementValue(trackedValue, additionalAmount, EntryDuration.ThisTurn);
            deckStats[cardState].IncrementValue(trackedValue, additionalAmount, EntryDuration.ThisBattle);
        }

        UpdateScalingTraits(cardState, trackedValue);

        // Played cards are also logged for GetNumCardsPlayedThisTurnOfType.
        if (trackedValue == TrackedValueType.TimesPlayed)
        {
            cardsPlayedThisTurn.Add(cardState);
        }

        // Dispatched last, so listeners see counters and traits already updated.
        onIncrementedSignal.Dispatch(cardState, trackedValue);
    }

    /// <summary>
    /// Coroutine version of the trait refresh for player resource changes: it waits on each
    /// matching trait's update in order and refreshes the damage text once at the end if any trait
    /// ran.
    /// </summary>
    public IEnumerator OnPlayerResourceChanged(CardState cardContext, CharacterState characterContext, TrackedValueType trackedValue)
    {
        if (cardContext != null)
        {
            bool traitUpdated = false;
            foreach (var cardTrait in cardContext.GetTraitStates())
            {
                // Traits tied to PreviousTurn are skipped. The Any check must come first, because
                // Any has no entry in cardTargetToType.
                bool durationIsValid = cardTrait.GetParamEntryDuration() != EntryDuration.PreviousTurn;
                bool cardTypeMatch = cardTrait.GetParamCardType() == CardTypeTarget.Any || cardTargetToType[cardTrait.GetParamCardType()] == cardContext.GetCardType();
                if (cardTrait.GetParamTrackedValue() == trackedValue && durationIsValid && cardTypeMatch)
                {
                    yield return cardTrait.OnTraitUpdatedForPlayerResource(cardContext, characterContext, allGameManagers.GetCoreManagers());
                    traitUpdated = true;
                }
            }

            if (traitUpdated)
            {
                cardContext.UpdateDamageText();
            }
        }
    }

    #endregion

    #region SignalCallbacks

    /// <summary>
    /// Counts only monster spawns outside preview mode, and never the PyreHeart.
    /// </summary>
    public void OnCharacterAdded(CharacterState addedChar)
    {
        if (saveManager != null 
            && !saveManager.PreviewMode 
            && (addedChar.GetTeamType() == Team.Type.Monsters) 
            && !addedChar.IsPyreHeart())
        {
            // The spawn counters are keyed by the index of the room the monster is in at the
            // moment it is added.
            var roomIndex = addedChar.GetCurrentRoom(false).GetRoomIndex();
            IncrementSpawnDictionaryEntry(numMonstersSpawnedThisTurnPerFloor, roomIndex);
            IncrementSpawnDictionaryEntry(numMonstersSpawnedThisBattlePerFloor, roomIndex);
            // Both turn and battle subtype counts rise by one for each subtype the monster has.
            IncrementSubtypeDictionaryEntry(addedChar.GetSubtypes(), numMonsterSubtypesSpawnedThisTurn);
            IncrementSubtypeDictionaryEntry(addedChar.GetSubtypes(), numMonsterSubtypesSpawnedThisBattle);
        }
    }

    /// <summary>
    /// Empties the dictionary, so every floor reads as 0 afterwards.
    /// </summary>
    private void ResetSpawnDictionary(Dictionary<int, int> spawnDictionary)
    {
        spawnDictionary.Clear();
    }

    /// <summary>
    /// Adds up the counts of every floor; an empty dictionary gives 0.
    /// </summary>
    private int GetSpawnDictionaryTotalSum(Dictionary<int, int> spawnDictionary)
    {
        int sum = 0;
        foreach (var entry in spawnDictionary)
        {
            sum += entry.Value;
        }
        return sum;
    }

    /// <summary>
    /// Returns 0 for a floor with no spawns recorded.
    /// </summary>
    private int GetSpawnDictionaryEntryOnFloor(Dictionary<int, int> spawnDictionary, int floor)
    {
        if (spawnDictionary.TryGetValue(floor, out var retValue))
        {
            return retValue;
        }

        return 0;
    }

    /// <summary>
    /// Creates the floor's entry at 1 on its first spawn; later spawns add one.
    /// </summary>
    private void IncrementSpawnDictionaryEntry(Dictionary<int, int> spawnDictionary, int floor)
    {
        if (spawnDictionary.ContainsKey(floor))
        {
            spawnDictionary[floor]++;
        }
        else
        {
            spawnDictionary.Add(floor, 1);
        }
    }

    private void ResetSubtypeDictionaryEntry(List<SubtypeData> subtypes, Dictionary<SubtypeData, int> dictionary)
    {
        foreach (var subtype in subtypes)
        {
            if (dictionary.TryGetValue(subtype, out var retValue))
            {
                retValue = 0;
            }
        }
    }

    /// <summary>
    /// Adds a zero entry before incrementing, so a new subtype ends at 1; a subtype listed twice in
    /// subtypes is counted twice.
    /// </summary>
    private void IncrementSubtypeDictionaryEntry(List<SubtypeData> subtypes, Dictionary<SubtypeData, int> dictionary)
    {
        foreach (var subtype in subtypes)
        {
            if (!dictionary.ContainsKey(subtype))
            {
                dictionary.Add(subtype, 0);
            }
            dictionary[subtype]++;
        }
    }

    /// <summary>
    /// Coroutine so it can run in the death handling sequence; it does all its work at once and
    /// ends with yield break.
    /// </summary>
    public IEnumerator OnCharacterDeath(CharacterDeathParams deathParams)
    {
        // Dereferences SaveManager without a null check; in preview mode nothing is recorded.
        if (!saveManager.PreviewMode)
        {
            if (deathParams != null)
            {

                CharacterState deadCharacter = deathParams.deadCharacter;
                if (deadCharacter != null)
                {
                    // Monster deaths count as SpawnedMonsterDeaths and every other team's deaths
                    // as HeroesKilled.
                    TrackedValueType valueForTeam = deadCharacter.GetTeamType() == Team.Type.Monsters ? TrackedValueType.SpawnedMonsterDeaths : TrackedValueType.HeroesKilled;

                    OnCharacterKilled(deadCharacter, deathParams.attackingCard, valueForTeam);

                    // A sacrifice also records LastSacrificedMonsterStats on the attacking card,
                    // on top of the death counted above.
                    if (deadCharacter.IsSacrifice)
                    {
                        OnCharacterSacrificed(deadCharacter, deathParams.attackingCard, TrackedValueType.LastSacrificedMonsterStats);
                    }

                }
            }
            else
            {
                Log.Warning(LogGroups.Gameplay, "CardStatistics.OnCharacterDeath() received NULL death params!");
            }
        }

        yield break;
    }

    /// <summary>
    /// Records deathCount deaths one at a time through OnCharacterKilled, so each also refreshes
    /// traits and dispatches the signal. A count of 0 or less records nothing, and sacrifices are
    /// not handled here.
    /// </summary>
    public void OnCharacterDeathSimulated(CharacterState deadCharacter, CardState attackingCard, int deathCount = 1)
    {
        if (!saveManager.PreviewMode)
        {
            if (deadCharacter != null)
            {
                TrackedValueType valueForTeam = deadCharacter.GetTeamType() == Team.Type.Monsters ? TrackedValueType.SpawnedMonsterDeaths : TrackedValueType.HeroesKilled;
                for (int i = 0; i < deathCount; i++)
                {
                    OnCharacterKilled(deadCharacter, attackingCard, valueForTeam);
                }
            }
        }
    }

    #endregion

    #endregion

    #region Helpers

    /// <summary>
    /// Null callbacks are ignored rather than added as listeners.
    /// </summary>
    public void AddOnStatIncrementedSignal(Action<CardState, TrackedValueType> callback)
    {
        if (callback != null)
        {
            onIncrementedSignal.AddListener(callback);
        }
    }

    public void RemoveOnStatIncrementedSignal(Action<CardState, TrackedValueType> callback)
    {
        if (callback != null)
        {
            onIncrementedSignal.RemoveListener(callback);
        }
    }

    /// <summary>
    /// Overwrites any earlier cost recorded for the same card.
    /// </summary>
    public void UpdateCardPlayedCost(CardState cardState, int cost)
    {
        playedCardCostStats[cardState] = cost;
    }

    public void ClearCardPlayedCost(CardState cardState)
    {
        playedCardCostStats.Remove(cardState);
    }

    /// <summary>
    /// Matches the PlayedCost and UnmodifiedPlayedCost logic, with allowModifications choosing
    /// between them. It dereferences relicManager, roomManager and playerManager without null
    /// checks.
    /// </summary>
    public int GetCardPlayedCost(CardState cardState, bool allowModifications = true)
    {
        int retValue;
        if (playedCardCostStats.TryGetValue(cardState, out retValue))
        {
            if (allowModifications)
            {
                retValue += cardState.GetCardPlayedCostStatModifier();
                retValue += relicManager.GetCardPlayedCostStatModifier();
                retValue += roomManager.GetRoomStateCardPlayedCostStatModifier(cardState);
            }
            return Mathf.Max(retValue, 0);
        }
        else if (cardState.IsConsumeRemainingEnergyCostType() && GetIsInActiveBattle())
        {
            // Remaining-energy cards use current energy during an active battle; outside battle
            // they fall to the 0 branch below.
            retValue = playerManager.GetEnergy();
            if (allowModifications)
            {
                retValue += cardState.GetCardPlayedCostStatModifier();
                retValue += relicManager.GetCardPlayedCostStatModifier();
                retValue += roomManager.GetRoomStateCardPlayedCostStatModifier(cardState);
            }
            return Mathf.Max(retValue, 0);
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Reverse lookup by linear scan of cardTargetToType.
    /// </summary>
    public CardTypeTarget ConvertCardTypeToCardTargetType(CardType cardType)
    {
        foreach(var entry in cardTargetToType)
        {
            if(entry.Value == cardType)
            {
                return entry.Key;
            }
        }

        // A CardType with no mapping logs an error and falls back to Any.
        Log.Error(LogGroups.Gameplay, $"{nameof(CardStatistics)}: Failed to find matching {nameof(CardTypeTarget)} for [{cardType}]");
        return CardTypeTarget.Any;
    }

    /// <summary>
    /// False for a null card; Any accepts every card, and a target with no mapping is rejected
    /// instead of throwing.
    /// </summary>
    public bool IsCardTypeValid(CardState cardState, CardTypeTarget targetType)
    {
        return cardState != null && (targetType == CardTypeTarget.Any || (cardTargetToType.ContainsKey(targetType) && cardState.GetCardType() == cardTargetToType[targetType]));
    }

    private int GetTotalValue(SubtypeData subtype, TrackedValueType trackedValue, EntryDuration entryDuration, CardTypeTarget targetType)
    {
        // A null or None subtype means no subtype filter, so every card of a valid type
        // contributes.
        var isNoneSubtype = subtype == null || subtype.IsNone;

        UpdateDeckStats();

        // Only the six Any values have a card-level counterpart; anything else totals 0.
        if (!anyToCardTrackedValues.ContainsKey(trackedValue))
        {
            return 0;
        }

        var cardTrackedValue = anyToCardTrackedValues[trackedValue];
        int value = 0;
        // Sums the counterpart counter over matching cards: three Spells with TimesPlayed 1, 0 and
        // 2 give AnyCardPlayed = 3 for the Spell target.
        foreach (var entry in deckStats)
        {
            var card = entry.Key;
            if ((isNoneSubtype || CheckSubtypeMatch(card, subtype, relicManager)) && IsCardTypeValid(card, targetType))
            {
                value += deckStats[card].GetValue(cardTrackedValue, entryDuration);
            }
        }

        return value;
    }

    /// <summary>
    /// Stored as given and read back by the LastAttackDamageDealt stat.
    /// </summary>
    public void SetAttackDamageDealt(int damage)
    {
        lastAttackDamageDealt = damage;
    }

    #endregion

    #region Private Methods


    /// <summary>
    /// 
    /// These two methods update both the overarching stat and the card-specific stat
    /// 
    /// </summary>
    private void OnCharacterKilled(CharacterState deadCharacter, CardState attackingCard, TrackedValueType valueForTeam)
    {
        // Monster death counters rise even when no card is responsible.
        if (deadCharacter.GetTeamType() == Team.Type.Monsters)
        {
            numMonstersDeadThisTurn++;
            numMonstersDeadThisBattle++;
        }

        // the attacking card is the responsible party; without one, the card that spawned the dead character is used
        CardState cardReference = attackingCard != null ? attackingCard : deadCharacter.GetSpawnerCard();
        // With neither an attacking card nor a spawner card, no card stat is recorded.
        if (cardReference == null)
        {
            return;
        }

        IncrementStat(cardReference,  valueForTeam);
    }

    private void OnCharacterSacrificed(CharacterState deadCharacter, CardState attackingCard, TrackedValueType valueForTeam)
    {
        // Starts at one for the death itself; each status stack can add extra trigger counts.
        int addAmount = 1;

        // The pooled list is returned when the method exits through the using declaration.
        using var lease = GenericPools.GetList<CharacterState.StatusEffectStack>(out var deadCharacterStatuses);
        deadCharacter.GetStatusEffects(ref deadCharacterStatuses);

        // Asks each status for extra OnAnyUnitDeathOnFloor trigger fires for its stack count; one
        // status that adds 2 gives an amount of 3.
        foreach (var stack in deadCharacterStatuses)
        {
            addAmount += stack.State.GetAdditionalTriggerFireCountPerStack(deadCharacter, CharacterTriggerData.Trigger.OnAnyUnitDeathOnFloor, stack.Count);
        }

        // Passes the attacking card as given, unlike OnCharacterKilled, which falls back to the
        // spawner card.
        IncrementStat(attackingCard, valueForTeam, addAmount);
    }

    private void OnStatusEffectStacksAdded(CharacterState character, int stacks, CardState responsibleCard, TrackedValueType valueForTeam)
    {
        int addAmount = stacks;

        IncrementStat(responsibleCard, TrackedValueType.AnyStatusEffectStacksAdded, addAmount);
    }

    /// <summary>
    /// True when the card spawns a character that has the subtype, or when the all-subtypes relic
    /// is active and the subtype is not a champion. Cards without spawn character data never match.
    /// relicManager must not be null.
    /// </summary>
    private bool CheckSubtypeMatch(CardState card, SubtypeData subtype, RelicManager relicManager)
    {
        if (card != null && subtype != null)
        {
            var characterData = card.GetSpawnCharacterData();
            var allSubtypesRelic = relicManager.GetRelicEffect<RelicEffectMonstersAreAllSubtypes>() != null && !subtype.IsChampion; // avoid champions getting bugged here

            if (characterData != null)
            {
                var monsterTypes = characterData.GetSubtypes();
                if (allSubtypesRelic || monsterTypes?.Contains(subtype) == true)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Any matches every card, including null; any other target needs a non-null card of the mapped
    /// type.
    /// </summary>
    private bool CheckTypeMatch(CardState card, CardTypeTarget cardTypeTarget)
    {
        if (cardTypeTarget == CardTypeTarget.Any)
        {
            return true;
        }

        return card != null && card.GetCardType() == cardTargetToType[cardTypeTarget];
    }

    /// <summary>
    /// Runs OnTraitUpdated for each of the card's traits that tracks this value, has a
    /// non-PreviousTurn duration and a matching card type; damage text is refreshed once if any
    /// trait ran.
    /// </summary>
    private void TryApplyTrait(CardState cardState, TrackedValueType trackedValue)
    {
        if (cardState != null)
        {
            bool traitUpdated = false;
            foreach (var cardTrait in cardState.GetTraitStates())
            {
                // The Any check must come first, since cardTargetToType has no entry for Any.
                bool durationIsValid = cardTrait.GetParamEntryDuration() != EntryDuration.PreviousTurn;
                bool cardTypeMatch = cardTrait.GetParamCardType() == CardTypeTarget.Any || cardTargetToType[cardTrait.GetParamCardType()] == cardState.GetCardType();
                if (cardTrait.GetParamTrackedValue() == trackedValue && durationIsValid && cardTypeMatch)
                {
                    cardTrait.OnTraitUpdated(cardState, allGameManagers.GetCoreManagers());
                    traitUpdated = true;
                }
            }

            if (traitUpdated)
            {
                cardState.UpdateDamageText();
            }
        }
    }

    /// <summary>
    /// Update any cards in discard/draw/hands that have traits with a given trackedValue
    /// </summary>
    private void UpdateScalingTraits(CardState cardState, TrackedValueType trackedValue)
    {
        UpdateDeckStats();

        // The card's own traits for the exact value are refreshed first, before the global
        // handling below.
        TryApplyTrait(cardState, trackedValue);

        TrackedValueType anyTrackedValue;
        // Values with no global counterpart, such as PlayedCost, stop after the card's own traits.
        if(!cardToAnyTrackedValues.TryGetValue(trackedValue, out anyTrackedValue))
        {
            return;
        }
        
        if(cardState != null && deckStats.ContainsKey(cardState))
        {
            deckStats[cardState].IncrementValue(anyTrackedValue, 1, EntryDuration.ThisTurn);
            deckStats[cardState].IncrementValue(anyTrackedValue, 1, EntryDuration.ThisBattle);
        }

        // Every card with an entry then has its global counter raised by one and its traits for
        // the global value refreshed, so cards that scale with global events update wherever they
        // are.
        foreach (var entry in deckStats)
        {
            var card = entry.Key;
            if(card != null)
            {
                if(deckStats.ContainsKey(card))
                {
                    deckStats[card].IncrementValue(anyTrackedValue, 1, EntryDuration.ThisTurn);
                    deckStats[card].IncrementValue(anyTrackedValue, 1, EntryDuration.ThisBattle);
                }

                TryApplyTrait(card, anyTrackedValue);
            }
        }
    }

    #endregion

    #region MonoBehaviourMethods

    /// <summary>
    /// Registers this component as a provider so other clients can receive it through their
    /// provider callbacks.
    /// </summary>
    private void Start()
    {
        DepInjector.AddProvider(this);
    }

    /// <summary>
    /// Drops all increment listeners before leaving the provider registry, so nothing is called
    /// back after destruction.
    /// </summary>
    void OnDestroy()
    {
        onIncrementedSignal.RemoveAllListeners();
        DepInjector.Remove<CardStatistics>(this);
    }
    #endregion
}
