/*
 * Run setup asset holding the starting reward and story event pools, per-distance data, candidate
 * map node bucket lists and card rarity floors. Distance lookups read the region run's list when
 * the region run is active and this asset's own list otherwise. The list getters return new lists,
 * so callers can add or remove entries without editing the asset's arrays.
 */
using Malee;
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName="RunData", menuName="Hades/RunData", order=2302)]
public sealed class RunData : ScriptableObject, IArchivable
{
    [SerializeField] bool isArchived = false;
    public bool IsArchived { get { return isArchived; } }

    [SerializeField] ChampionUpgradeRewardData startingChampionUpgradeRewardData;
    [SerializeField] StoryEventPoolData requiredStartingEventPoolData;
    [SerializeField] StoryEventPoolData startingEventPoolData;
    [SerializeField] int maxStartingEventCount;

    [Space]
    [SerializeField, Reorderable, Tooltip("Each element represents a distance from the first battle")] NodeDistanceDataList nodeDistanceData;
    [Space]
    [SerializeField, Reorderable, Tooltip("Determines which map nodes appear where and when")] MapNodeBucketLists mapNodeBucketLists;
    [Space]
    [SerializeField, Reorderable, Tooltip("Define the rarity floors for drafts shown in the game.")] CardRarityBucketList cardRarityBucketList;

    [SerializeField] RegionRunData regionRunData;
    public RegionRunData RegionRunData { get { return regionRunData; } }

    public ChampionUpgradeRewardData GetStartingChampionUpgradeRewardData()
    {
        return startingChampionUpgradeRewardData;
    }

    public StoryEventPoolData GetRequiredStartingEventPool()
    {
        return requiredStartingEventPoolData;
    }

    public StoryEventPoolData GetStartingEventPoolData()
    {
        return startingEventPoolData;
    }

    public int GetMaxStartingEventCount()
    {
        return maxStartingEventCount;
    }

    public int GetNumDistances()
    {
        // GetNumDistances and GetDistanceData must pick the same list, or indices taken from one
        // won't match the other.
        NodeDistanceDataList distancesList = (RegionRunData.IsRegionRun) ? RegionRunData.NodeDistanceData : nodeDistanceData;
        return distancesList.Length;
    }

    public NodeDistanceData GetDistanceData(int atIndex)
    {
        NodeDistanceDataList distancesList = (RegionRunData.IsRegionRun) ? RegionRunData.NodeDistanceData : nodeDistanceData;

        // An index that fails the range check yields null instead of throwing, e.g. index 5 when
        // there are five entries.
        if (!CoreUtil.INRANGE(atIndex, 0, distancesList.Length - 1))
        {
            return null;
        }

        return distancesList[atIndex];
    }
    
    public List<MapNodeBucketContainer> GetRandomMapNodeData()
    {
        // One bucket list is chosen with the SetupRun RNG, and RunState.Setup then removes
        // filtered-out containers from the returned copy.
        return new List<MapNodeBucketContainer>(CoreUtil.RandomElement<MapNodeBucketList>(mapNodeBucketLists, RngId.SetupRun).BucketList);
    }

    public List<CardDraftRarityBucketData> GetCardDraftRarityData()
    {
        return new List<CardDraftRarityBucketData>(this.cardRarityBucketList);
    }

    /// <summary>
    /// Adds each non-null treasure cherub override from the region run's mutators. Nothing is
    /// cleared first, and whether duplicates are kept depends on the collection passed in.
    /// </summary>
    public void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        foreach (var mutationData in RegionRunData.RunDistanceMutators)
        {
            if (mutationData.TreasureCherubOverride != null)
            {
                collected.Add(mutationData.TreasureCherubOverride);
            }
        }
    }

    // Reorderable List Classes
    [Serializable] public class NodeDistanceDataList : ReorderableArray<NodeDistanceData> { }

    /// <summary>
    /// Non-generic subclasses of ReorderableArray let Unity serialize these fields and draw them as
    /// reorderable lists.
    /// </summary>
    [Serializable] class MapNodeBucketLists : ReorderableArray<MapNodeBucketList> { }

    [Serializable] class CardRarityBucketList : ReorderableArray<CardDraftRarityBucketData> { }
}
