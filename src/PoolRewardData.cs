/*
 * Narrows a pool of reward candidates to a list and turns one random candidate into a grantable
 * reward. GenerateGrantableReward packs this asset's serialized filter settings into a
 * RandomChoiceData and hands it to an IRewardPool. RandomChoiceParameters carries the same kind of
 * settings, plus the item list, into the static GetFilteredChoices. That method unpacks them with
 * Extract, or uses Default when none are given, and then chains lazy LINQ filters: nulls, an
 * optional caller reduction, class, deck, rarity and excluded ids. A step that leaves nothing
 * makes the call return null. PregeneratedRewardID keys a pregenerated reward by giver id and
 * location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

/// <summary>
/// Value key for a pregenerated reward: two instances are equal when their giver ids and locations
/// are equal.
/// </summary>
[Serializable]
public sealed class PregeneratedRewardID
{
    public string rewardGiverID;
    public RewardState.Location location;

    public PregeneratedRewardID(string relicRewardGiverID, RewardState.Location location)
    {
        this.rewardGiverID = relicRewardGiverID;
        this.location = location.Copy();
    }

    /// <summary>
    /// Without explicit values the location gets branch 0 and index -1.
    /// </summary>
    public PregeneratedRewardID(IRewardGiver giver, int distance, int branch = 0, int index = -1) : this(giver.GetRewardGiverID(), new RewardState.Location(distance, branch, index)) { }

    /// <summary>
    /// A call with only a giver and a distance binds to this overload rather than the one above, so
    /// the index is 0 instead of the -1 default.
    /// </summary>
    public PregeneratedRewardID(IRewardGiver giver, int distance) : this(giver, distance, 0, 0) { }

    public override bool Equals(object obj)
    {
        return obj is PregeneratedRewardID id
            && rewardGiverID == id.rewardGiverID
            && location.Equals(id.location);
    }

    /// <summary>
    /// Hashes the same two fields that Equals compares, so equal IDs hash alike; rewardGiverID must
    /// be non-null here, because GetHashCode is called on it directly.
    /// </summary>
    public override int GetHashCode()
    {
        int hashCode = -724666421;
        hashCode = hashCode * -1521134295 + rewardGiverID.GetHashCode();
        hashCode = hashCode * -1521134295 + location.GetHashCode();
        return hashCode;
    }

    public override string ToString()
    {
        return $"{rewardGiverID}.{location}";
    }
}

/// <summary>
/// Base for reward assets that draw from a pool; the serialized fields below are the per-asset
/// filter settings copied into each RandomChoiceData.
/// </summary>
public abstract class PoolRewardData : RewardData
{
    /// <summary>
    /// Lets a caller supply the cost array passed to SetDataFromPool for the chosen item; when no
    /// function is given, null is passed.
    /// </summary>
    public delegate int[] GetCostOverride<TBaseData>(TBaseData baseData);

    /// <summary>
    /// Caller-supplied first filter in GetFilteredChoices; it runs after nulls are dropped and
    /// before the class, deck and rarity checks, and it receives the save manager, which may be
    /// null.
    /// </summary>
    public delegate IEnumerable<T> ReductionDelegate<T>(IEnumerable<T> listQuery, SaveManager saveManager) where T : GameData, IUnlockableData, IHasRarity;

    /// <summary>
    /// Bits 1, 2 and 4 combined give the value 7.
    /// </summary>
    public const GrantableClass AllGrantableClasses = GrantableClass.Generic | GrantableClass.Main | GrantableClass.Sub;
    public const GrantableRarity AllGrantableRarities = GrantableRarity.Common | GrantableRarity.Uncommon | GrantableRarity.Rare;

    /// <summary>
    /// Generic covers items with no linked class; Main and Sub cover items linked to the run's main
    /// or sub class.
    /// </summary>
    [Flags]
    public enum GrantableClass
    {
        Generic = 1 << 0,
        Main = 1 << 1,
        Sub = 1 << 2
    }

    /// <summary>
    /// Flag form of the allowed rarities; it is converted to a CollectableRarity list before
    /// filtering.
    /// </summary>
    [Flags]
    public enum GrantableRarity
    {
        Common = 1 << 0,
        Uncommon = 1 << 1,
        Rare = 1 << 2
    }

    /// <summary>
    /// When set, class-linked items pass the class check even if they match neither class or lack
    /// the level, and generated rewards are marked ForceContentUnlocked.
    /// </summary>
    [Header("Pool Reward Data")]
    [SerializeField] private bool ignoreClassFilter;
    [SerializeField, EnumFlag] private GrantableClass classFilter = AllGrantableClasses;
    [SerializeField, Tooltip("Ignore the rarity tickets/RNG. Still respects the rarity filter.")]
    private bool allRaritiesEquallyLikely;
    [SerializeField, Tooltip("Don't choose a card that's already in the player's deck.")]
    private bool onlyCardsNotInDeck;
    [SerializeField, EnumFlag] private GrantableRarity rarityFilter = AllGrantableRarities;
    /// <summary>
    /// Turns off both rarity paths in GetFilteredChoices; the class, deck and exclusion filters
    /// still run.
    /// </summary>
    [SerializeField] private bool skipFiltering;

    /// <summary>
    /// Maps each set flag to the matching rarity, always in Common, Uncommon, Rare order; no flags
    /// gives an empty list, which later filters out every item.
    /// </summary>
    public static List<CollectableRarity> GrantableToCollectableRarities(GrantableRarity grantableRarity)
    {
        var collectableRarityList = new List<CollectableRarity>();

        if (grantableRarity.HasFlag(GrantableRarity.Common))
        {
            collectableRarityList.Add(CollectableRarity.Common);
        }

        if (grantableRarity.HasFlag(GrantableRarity.Uncommon))
        {
            collectableRarityList.Add(CollectableRarity.Uncommon);
        }

        if (grantableRarity.HasFlag(GrantableRarity.Rare))
        {
            collectableRarityList.Add(CollectableRarity.Rare);
        }

        return collectableRarityList;
    }

    /// <summary>
    /// Returns a new list of the items that pass every filter, or null when the input is null or
    /// empty or any step leaves nothing. The query stays lazy, so each CheckForQueryError call
    /// re-runs the whole chain built so far through Count().
    /// </summary>
    public static List<T> GetFilteredChoices<T>(RandomChoiceParameters<T> parameters) where T : GameData, IUnlockableData, IHasRarity
    {
        IList<T> list = parameters.list;
        RandomChoiceData randomChoiceData = parameters.randomChoiceData;
        ReductionDelegate<T> initialReduction = parameters.initialReduction;
        RarityTicketType rarityTicketType = parameters.rarityTicketType;

        if (CheckForQueryError(list))
        {
            return null;
        }

        // Defaults come first so every out variable is set even without settings: no save manager,
        // all classes and rarities, and nothing excluded.
        RandomChoiceData.Default(
            out var saveManager, 
            out var ignoreClassFilter, 
            out var allRaritiesEquallyLikely, 
            out var onlyCardsNotInDeck,
            out var classFilter, 
            out var rarityFilter, 
            out var excludedList,
            out var isFromReroll,
            out var skipFiltering);

        if (randomChoiceData != null)
        {
            randomChoiceData.Extract(
                out saveManager, 
                out ignoreClassFilter, 
                out allRaritiesEquallyLikely, 
                out onlyCardsNotInDeck,
                out classFilter, 
                out rarityFilter, 
                out excludedList,
                out isFromReroll,
                out skipFiltering);
        }

        var query = list.Where(item => item != null);

        if (CheckForQueryError(query))
        {
            return null;
        }

        if (initialReduction != null)
        {
            query = initialReduction(query, saveManager);

            if (CheckForQueryError(query))
            {
                return null;
            }
        }

        // The class check needs the save manager for the run's classes, so without one class
        // filtering is skipped entirely.
        if (saveManager != null)
        {
            query = query.Where(item => CheckLinkedClass(item, saveManager, classFilter, ignoreClassFilter));

            if (CheckForQueryError(query))
            {
                return null;
            }
        }

        // Drops items whose id already has one or more copies in the deck.
        if (onlyCardsNotInDeck && saveManager != null)
        {
            query = query.Where(item => !CheckInDeck(item, saveManager));

            if (CheckForQueryError(query))
            {
                return null;
            }
        }

        // The ticket-weighted roll runs only with a save manager, two or more allowed rarities,
        // and neither flag disabling it; otherwise the else branch just keeps the allowed
        // rarities.
        if (saveManager != null && rarityFilter.Count > 1 && !allRaritiesEquallyLikely && !skipFiltering)
        {
            // Finds the lowest allowed rarity by enum order, starting from Rare; for example, with
            // Common and Rare allowed the floor is Common, and the floor is passed to
            // SelectCardRarity.
            CollectableRarity rarityFloor = CollectableRarity.Rare;

            foreach(var rarity in rarityFilter)
            {
                if (rarity < rarityFloor)
                {
                    rarityFloor = rarity;
                }
            }

            var hasRarityFltered = false;

            // The temporary ticket values for this ticket type are disposed when the using block
            // ends.
            using (var rarityTicketsUsingObject = saveManager.GetTempRarityTicketValues(rarityTicketType))
            {
                // Up to 20 rolls are made, and a roll counts only if its rarity is allowed and at
                // least one remaining item has it. The first such roll narrows the query to that
                // rarity. Example: with Uncommon and Rare allowed, a Common roll is rejected,
                // while a Rare roll with a Rare item present keeps only Rare items.
                for (int i = 0; i < 20; i++)
                {
                    var selectedRarity = DraftRewardData.SelectCardRarity(rarityTicketsUsingObject.Get(), rarityFloor);

                    if (rarityFilter.Contains(selectedRarity))
                    {
                        // Scans the current query for an item of the rolled rarity before
                        // committing to it, so this narrowing cannot empty the list.
                        foreach (var data in query)
                        {
                            if (CheckSingularRarity(data, selectedRarity))
                            {
                                hasRarityFltered = true;
                                break;
                            }
                        }

                        if (hasRarityFltered)
                        {
                            query = query.Where(item => CheckSingularRarity(item, selectedRarity));
                            break;
                        }
                    }
                }

                // All 20 rolls failed: fall back to the floor rarity, and if no item has it, fall
                // back to the items as they were before this step.
                if (!hasRarityFltered)
                {
                    // Materialized before the floor filter so the fallback keeps the pre-floor
                    // items even though query is reassigned.
                    var queryResult = query.ToList();
                    query = query.Where(item => CheckSingularRarity(item, rarityFloor));

                    if (CheckForQueryError(query))
                    {
                        // Keeps the snapshot items whose implicit bool conversion is true.
                        query = queryResult.Where(item => item);
                    }
                }
            }
        }
        else if (!skipFiltering)
        {
            // A plain membership test; with an empty rarity list every item fails and the method
            // returns null.
            query = query.Where(item => CheckMultipleRarities(item, rarityFilter));
        }

        if (CheckForQueryError(query))
        {
            return null;
        }

        // A normal draw always drops excluded ids, but a reroll drops them only if something
        // remains, so a reroll can return an excluded item rather than nothing.
        if (!isFromReroll)
        {
            query = query.Where(item => !excludedList.Contains(item.GetID()));
        }
        else
        {
            var queryResult = query.Where(item => !excludedList.Contains(item.GetID()));

            if (!CheckForQueryError(queryResult))
            {
                query = queryResult;
            }
        }

        if (CheckForQueryError(query))
        {
            return null;
        }

        return query.ToList();
    }

    /// <summary>
    /// Null and empty both count as failure, but only null is logged; Count() enumerates the whole
    /// lazy chain on each call.
    /// </summary>
    private static bool CheckForQueryError(IEnumerable<GameData> query)
    {
        if (query == null)
        {
            LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.Gameplay, "Set used for reward pool filtering is null.");

            return true;
        }

        if (query.Count() == 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// An item linked to a class passes when that class is the run's main or sub class, the
    /// matching flag is set, and that class's level reaches the item's unlock level. Failing both
    /// checks, it passes only with ignoreClassFilter, and an unlinked item passes only when Generic
    /// is allowed. Example: with filter Main and a main class at level 3, an item for that class
    /// with unlock level 4 fails.
    /// </summary>
    private static bool CheckLinkedClass(IUnlockableData data, SaveManager saveManager, GrantableClass classFilter, bool ignoreClassFilter)
    {
        var linkedClass = data.GetLinkedClass();
        var minClassLevel = data.GetUnlockLevel();

        if (linkedClass != null)
        {
            if (classFilter.HasFlag(GrantableClass.Main))
            {
                var mainClass = saveManager.GetMainClass();
                var mainClassLevel = saveManager.GetMainClassLevelInRun();
                if (mainClass.GetID() == linkedClass.GetID() && mainClassLevel >= minClassLevel)
                {
                    return true;
                }
            }

            if (classFilter.HasFlag(GrantableClass.Sub))
            {
                var subClass = saveManager.GetSubClass();
                var subClassLevel = saveManager.GetSubClassLevelInRun();
                if (subClass.GetID() == linkedClass.GetID() && subClassLevel >= minClassLevel)
                {
                    return true;
                }
            }

            if (ignoreClassFilter)
            {
                return true;
            }
        }
        else if (classFilter.HasFlag(GrantableClass.Generic))
        {
            return true;
        }

        return false;
    }

    private static bool CheckSingularRarity(IHasRarity data, CollectableRarity rarity)
    {
        return data.GetRarity() == rarity;
    }

    /// <summary>
    /// A null filter list rejects every item.
    /// </summary>
    private static bool CheckMultipleRarities(IHasRarity data, List<CollectableRarity> rarityFilter)
    {
        return rarityFilter?.Contains(data.GetRarity()) ?? false;
    }

    /// <summary>
    /// True when the deck holds one or more cards with this item's id.
    /// </summary>
    private static bool CheckInDeck(GameData data, SaveManager saveManager)
    {
        var cardsFilteredToCardData = saveManager.GetCardCountById(data.GetID());

        return cardsFilteredToCardData > 0;
    }

    /// <summary>
    /// Draws one pool item using this asset's filters and appends it as a new, saved reward
    /// instance. If the pool yields nothing even after ignoring the FTUE pool, it logs an error and
    /// appends nothing.
    /// </summary>
    protected void GenerateGrantableReward<TBaseData, TRewardData>(IRewardPool<TBaseData> pool, ICollection<GrantableRewardData> rewardsList, SaveManager saveManager,
        bool isFromReroll, ICollection<string> excludedIds = null, GetCostOverride<TBaseData> costsOverrideFn = null)
        where TBaseData : GameData, IUnlockableData, IHasRarity
        where TRewardData : GrantableRewardData, IGrantableDataFromFileLoadable
    {
        var randomChoiceData = new RandomChoiceData
        {
            saveManager = saveManager,
            ignoreClassFilter = this.ignoreClassFilter,
            allRaritiesEquallyLikely = this.allRaritiesEquallyLikely,
            onlyCardsNotInDeck = onlyCardsNotInDeck,
            classFilter = this.classFilter,
            rarityFilter = this.rarityFilter,
            excludedIds = excludedIds ?? new List<string>(),
            isFromReroll = isFromReroll,
            skipFiltering = skipFiltering
        };
        
        List<TBaseData> allChoices = pool.GetFilteredChoices(randomChoiceData);
        
        // The second attempt only sets ignoreFtuePool; the other settings, including exclusions,
        // stay the same.
        if (allChoices.IsNullOrEmpty())
        {
            LansaLix.Logging.Log.Warning(LogGroups.Save, $"Ran out of filtered choices in pool for: {typeof(TRewardData)}.  Trying again ignoring the FTUE pool.");
            randomChoiceData.ignoreFtuePool = true;
            allChoices = pool.GetFilteredChoices(randomChoiceData);
        }

        if (allChoices.IsNullOrEmpty())
        {
            LansaLix.Logging.Log.Error(LogGroups.Save, $"Could not generate any filtered choices in pool for: {typeof(TRewardData)}");
            return;
        }

        // Shuffling with the Rewards RNG and then taking the first entry picks one candidate at
        // random from that stream.
        allChoices.Shuffle(RngId.Rewards);

        TBaseData selectedItem = allChoices[0];

        TRewardData reward = ScriptableObject.CreateInstance<TRewardData>();
        reward.SetSaveManager(saveManager);
        reward.SetDataFromPool(selectedItem, _rewardSprite, costsOverrideFn != null ? costsOverrideFn(selectedItem) : null);
        reward.ShowRewardAnimationInEvent = ShowRewardAnimationInEvent;
        reward.CanBeSkippedOverride = _showCancelOverride;
        // A reward drawn with the class filter ignored is flagged ForceContentUnlocked.
        reward.ForceContentUnlocked = ignoreClassFilter;
        saveManager.SaveGeneratedGrantableReward(reward);

        rewardsList.Add(reward);
    }

    /// <summary>
    /// Compares pool data ids with ==; a null or empty list, a null reward, or one with no pool
    /// data id yields false.
    /// </summary>
    bool RewardsListContainsGameData(ref ICollection<GrantableRewardData> rewardsList, GrantableRewardData gameData)
    {
        if (rewardsList == null || rewardsList.Count == 0 || gameData == null || gameData.GetPoolDataID() == null)
        {
            return false;
        }
        foreach (var reward in rewardsList)
        {
            if (reward.GetPoolDataID() == gameData.GetPoolDataID())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Turns every entry the pool reports into a reward instance; unlike GenerateGrantableReward,
    /// nothing is filtered, given a save manager, or saved.
    /// </summary>
    protected void GenerateAllPossibleRewards<TBaseData, TRewardData>(IRewardPool<TBaseData> pool, ICollection<GrantableRewardData> rewardsList, GetCostOverride<TBaseData> costOverrideFn = null)
        where TBaseData : GameData, IUnlockableData, IHasRarity
        where TRewardData : GrantableRewardData
    {
        // The rented list goes back to the pool when the method exits, and GetAllChoices receives
        // it to work with.
        using var _ = GenericPools.GetList(out List<TBaseData> allPossibleRewards);

        var allPossibleMerchantChoices = pool.GetAllChoices(allPossibleRewards);

        foreach (TBaseData data in allPossibleMerchantChoices)
        {
            TRewardData reward = ScriptableObject.CreateInstance<TRewardData>();

            reward.SetDataFromPool(data, _rewardSprite, costOverrideFn != null ? costOverrideFn(data) : null);
            
            rewardsList.Add(reward);
        }
    }

    /// <summary>
    /// GenerateGrantableReward may call GetFilteredChoices twice, the second time with
    /// ignoreFtuePool set.
    /// </summary>
    public interface IRewardPool<T> where T : GameData, IUnlockableData, IHasRarity
    {
        List<T> GetFilteredChoices(RandomChoiceData randomChoiceData = null);
        List<T> GetAllChoices(List<T> allChoices);
    }

    /// <summary>
    /// Inputs for the static GetFilteredChoices; rarityTicketType picks which ticket values drive
    /// the rarity roll.
    /// </summary>
    public sealed class RandomChoiceParameters<T> where T : GameData, IUnlockableData, IHasRarity
    {
        public IList<T> list;
        public RandomChoiceData randomChoiceData;
        public ReductionDelegate<T> initialReduction;
        public RarityTicketType rarityTicketType;
    }

    /// <summary>
    /// Mutable settings passed from an asset to a pool; Extract does not pass on ignoreFtuePool.
    /// </summary>
    public class RandomChoiceData
    {
        public SaveManager saveManager;
        public bool ignoreClassFilter;
        public bool allRaritiesEquallyLikely;
        public bool onlyCardsNotInDeck;
        public GrantableClass classFilter;
        public GrantableRarity rarityFilter;
        public bool ignoreFtuePool;
        public ICollection<string> excludedIds;
        public bool isFromReroll;
        public bool skipFiltering;

        /// <summary>
        /// Unpacks the settings into the shapes that filtering uses: rarity flags become a list,
        /// and excludedIds is copied into a fresh list.
        /// </summary>
        public void Extract(
            out SaveManager saveManager,
            out bool ignoreClassFilter,
            out bool allRaritiesEquallyLikely,
            out bool onlyCardsNotInDeck,
            out GrantableClass classFilter,
            out List<CollectableRarity> rarityFilter,
            out List<string> excludedIds,
            out bool isFromReroll,
            out bool skipFiltering)
        {
            saveManager = this.saveManager;
            ignoreClassFilter = this.ignoreClassFilter;
            allRaritiesEquallyLikely = this.allRaritiesEquallyLikely;
            onlyCardsNotInDeck = this.onlyCardsNotInDeck;
            classFilter = this.classFilter;
            rarityFilter = GrantableToCollectableRarities(this.rarityFilter);
            excludedIds = new List<string>(this.excludedIds);
            isFromReroll = this.isFromReroll;
            skipFiltering = this.skipFiltering;
        }

        /// <summary>
        /// Settings used when no RandomChoiceData is given; with no save manager, the class, deck
        /// and ticket-roll steps are all skipped.
        /// </summary>
        public static void Default(
            out SaveManager saveManager,
            out bool ignoreClassFilter,
            out bool allRaritiesEquallyLikely,
            out bool onlyCardsNotInDeck,
            out GrantableClass classFilter,
            out List<CollectableRarity> rarityFilter,
            out List<string> excludedList,
            out bool isFromReroll,
            out bool skipFiltering)
        {
            saveManager = null;
            ignoreClassFilter = false;
            allRaritiesEquallyLikely = false;
            onlyCardsNotInDeck = false;
            classFilter = AllGrantableClasses;
            rarityFilter = GrantableToCollectableRarities(AllGrantableRarities);
            excludedList = new List<string>();
            isFromReroll = false;
            skipFiltering = false;
        }
    }
}
