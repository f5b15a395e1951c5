/*
 * Picks one map node from a configured list. Normally it makes a fresh random draw on each call.
 * When marked as a bucket, it instead pops from a pool stored in the save data under this asset's
 * ID, so picks are used up across the run. GetMapNodeData is the entry point: it returns the
 * forced node when asked, otherwise drops candidates tied to the caller's ignorable nodes and,
 * optionally, banner nodes, then draws. The bucket pool is built once with class and ignorable
 * filters, and later pops can avoid nodes seen in recent map sections. A drawn entry that is
 * itself a container is resolved by recursing into it.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Serialization;

[Serializable]
[CreateAssetMenu(fileName = "RandomMapDataContainer", menuName = "Hades/RandomMapDataContainer", order = 2110)]
public sealed class RandomMapDataContainer : MapNodeData
{
    /// <summary>
    /// Candidate nodes for this container; entries may be containers themselves and are resolved
    /// recursively once drawn.
    /// </summary>
    [Malee.Reorderable]
    [SerializeField]
    MapNodeDataList mapNodeDataList = new MapNodeDataList();
    [Space] [Header("Random Map Data Container")]
    [SerializeField] bool isBucket;
    [SerializeField] bool disallowDuplicatesOnSameSection;
    [Tooltip("Only specify if we will use the filter. None is the same as everything.")]
    [FormerlySerializedAs("classTypeOverride")]
    [SerializeField] RunState.ClassType _classTypeOverride;
    [SerializeField] bool allowMutatorOverride;
    [Tooltip("If set, will guarantee that this node will appear on one of the sides")]
    [SerializeField] MapNodeData forcedSingleSideNode;

    /// <summary>
    /// Number of earlier map sections to scan, e.g. 2 at distance 5 scans distances 4 and 3; 0
    /// disables the scan.
    /// </summary>
    [Range(0, 3)]
    [Tooltip("If set, will look back to previous map sections to filter out already chosen nodes from the bucket")]
    [SerializeField] int bucketLookbackBlock;
    
    public RunState.ClassType ClassTypeOverride => _classTypeOverride;
    public bool AllowMutatorOverride => allowMutatorOverride;
    public bool DisallowDuplicatesOnSameSection => disallowDuplicatesOnSameSection;

    /// <summary>
    /// Exposes only whether a forced node is assigned, not the node itself.
    /// </summary>
    public bool ForcedSingleSideNode => forcedSingleSideNode != null;

    

    [Serializable]
    private class MapNodeDataList : Malee.ReorderableArray<MapNodeData>
    {
    }

    /// <summary>
    /// Scratch list reused and cleared on every non-bucket call, so the serialized list is never
    /// altered by the filtering.
    /// </summary>
    List<MapNodeData> toProcessMapNodes = new List<MapNodeData>();

    /// <summary>
    /// Returns null when filtering leaves no candidates; a bucket may also yield null once its pool
    /// is empty.
    /// </summary>
    public MapNodeData GetMapNodeData(bool useForcedNode, int distance, int branch, SaveManager saveManager, RelicManager relicManager, List<MapNodeData> ignorableNodes = null, bool ignoreBannerNodes = false)
    {
        // The forced node bypasses every filter, including ignorable and banner nodes.
        if (useForcedNode && forcedSingleSideNode != null)
        {
            // Enforce skip-an-indirection
            RandomMapDataContainer containerNode = forcedSingleSideNode as RandomMapDataContainer;
            if (containerNode != null)
            {
                Log.Warning(LogGroups.Gameflow, $"Forced map node is a RandomMapDataContainer. This is not recommended, as it can lead to unexpected behavior.");
                // Recursing with useForcedNode true lets the inner container return its own forced
                // node, but no ignorable list is passed on.
                return containerNode.GetMapNodeData(true, distance, branch, saveManager, relicManager, null, ignoreBannerNodes);
            }
            
            
            return forcedSingleSideNode;
        }
        
        
        // Replacing null with an empty list lets the bucket path call Contains without null
        // checks.
        if (ignorableNodes == null)
        {
            ignorableNodes = new List<MapNodeData>();
        }
        
        if (isBucket)
        {
            return GetMapNodeBucketData(saveManager, relicManager, ignorableNodes, distance, branch);
        }
        
        // Copy to a separate list so we don't add removed nodes in the MapNodeData array
        toProcessMapNodes.Clear();
        toProcessMapNodes.AddRange(mapNodeDataList);
        
        if (ignorableNodes.Count > 0)
        {
            // Iterating from the end keeps the remaining indices valid after RemoveAt.
            for (int j = toProcessMapNodes.Count - 1; j >= 0; j--)
            {
                List<MapNodeData> iNodes = toProcessMapNodes[j].GetIgnorableNodes();
                // If we have some that are ignorable, let's not even consider it
                if (iNodes?.Count > 0)
                {
                    foreach (MapNodeData ignorableNode in ignorableNodes)
                    {
                        if (iNodes.Contains(ignorableNode))
                        {
                            // A candidate goes as soon as one of its own ignorable nodes appears
                            // in the caller's list; the break stops a second removal at the same
                            // index.
                            toProcessMapNodes.RemoveAt(j);
                            break;
                        }
                    }
                }
            }
        }

        if (ignoreBannerNodes)
        {
            for (int j = toProcessMapNodes.Count - 1; j >= 0; j--)
            {
                if (toProcessMapNodes[j].GetIsBannerNode())
                {
                    toProcessMapNodes.RemoveAt(j);
                }
            }
        }

        // Both filters can empty the list, e.g. when every entry is a banner node and
        // ignoreBannerNodes is set.
        if (toProcessMapNodes.Count <= 0)
        {
            return null;
        }
        
        // The index is drawn from the Rewards random stream over the filtered list only.
        int index = RandomManager.Range(0, toProcessMapNodes.Count, RngId.Rewards);
        MapNodeData node = toProcessMapNodes[index];

        if (node is RandomMapDataContainer randomMapDataContainer)
        {
            // The nested container gets neither the forced flag nor the caller's ignorable list,
            // so its pick is filtered only by the banner flag.
            return randomMapDataContainer.GetMapNodeData(false, distance, branch, saveManager, relicManager, null, ignoreBannerNodes);
        }

        return node;
    }

    private List<MapNodeData> GetCopyOfMapNodeDataList()
    {
        return new List<MapNodeData>(mapNodeDataList);
    }

    private MapNodeData GetMapNodeBucketData(SaveManager saveManager, RelicManager relicManager, List<MapNodeData> ignorableNodes, int distance, int branch)
    {
        RunState runState = saveManager.GetRunState();

        // The pool is keyed by this asset's ID in the save data, so it survives between calls and
        // keeps its remaining contents.
        MapNodeBucket bucket = saveManager.GetMapNodeBucket(GetID());
        if (bucket == null)
        {
            bucket = new MapNodeBucket();
            List<MapNodeData> toCopyMapNodes = GetCopyOfMapNodeDataList();
            // Class and ignorable filters apply only when the pool is created; later calls pop
            // from whatever was saved.
            for (int j = toCopyMapNodes.Count - 1; j >= 0; j--)
            {
                // If it requires classes, let's double check against all the class overrides
                if (toCopyMapNodes[j] is RewardNodeData rewardNodeData && rewardNodeData.RequiredClass != null)
                {
                    if (ClassTypeOverride == RunState.ClassType.MainClass)
                    {
                        if (saveManager.GetMainClass() != rewardNodeData.RequiredClass)
                        {
                            toCopyMapNodes.RemoveAt(j);
                        }
                    }
                    else if (ClassTypeOverride == RunState.ClassType.SubClass && saveManager.GetSubClass() != rewardNodeData.RequiredClass)
                    {
                        toCopyMapNodes.RemoveAt(j);
                    }
                }
                
            }

            // Same rule as the non-bucket path: a node goes when any node it lists as ignorable is
            // in the caller's list.
            for (int j = toCopyMapNodes.Count - 1; j >= 0; j--)
            {
                List<MapNodeData> iNodes = toCopyMapNodes[j].GetIgnorableNodes();
                // If we have some that are ignorable, let's not even consider it
                if (iNodes?.Count > 0)
                {
                    foreach (MapNodeData ignorableNode in iNodes)
                    {
                        if (ignorableNodes.Contains(ignorableNode))
                        {
                            toCopyMapNodes.RemoveAt(j);
                            break;
                        }
                    }
                }
            }
            
            bucket.AddBucketData(new List<MapNodeBucketData>() {new MapNodeBucketData(toCopyMapNodes)});
            saveManager.AddMapNodeBucket(GetID(), bucket);
        }
        
        MapNodeData data = null;
        bool badSoFar = false;
        // Each pass pops a node, so a rejected node is used up rather than returned to the pool.
        do
        {
            badSoFar = false;
            // The lookback filter is tried first; if it finds nothing, a plain Pop at 190 follows.
            if (bucketLookbackBlock > 0 && saveManager != null)
            {
                data = GetMapDataNodeWithLookbackFilter(distance, runState, bucket);
            }

            if (data == null)
            {
                data = bucket.Pop();
            }
            
            // If we have other constraints, let's just redo this until we get a valid node
            // Otherwise we need to return something 
            List<MapNodeData> bucketIgnorableNodes = data?.GetIgnorableNodes();
            // A popped node tied to any ignorable node is cleared and the loop pops again.
            if (bucketIgnorableNodes?.Count > 0)
            {
                foreach (MapNodeData ignorableNode in bucketIgnorableNodes)
                {
                    if (ignorableNodes.Contains(ignorableNode))
                    {
                        data = null;
                        badSoFar = true;
                    }
                }
            }
            
            // Has to be two parts because it depends on the above returning a not-null reference
            if (data is RandomMapDataContainer dataContainer)
            {
                // A popped container is resolved through its own bucket and returned without the
                // retry check.
                return dataContainer.GetMapNodeBucketData(saveManager, relicManager, ignorableNodes, distance, branch);
            }

        } while (badSoFar);

        return data;
    }

    /// <summary>
    /// Gathers the nodes chosen in recent sections and asks the bucket for a pop that avoids them.
    /// </summary>
    private MapNodeData GetMapDataNodeWithLookbackFilter(int distance, RunState runState, MapNodeBucket bucket)
    {
        using (GenericPools.GetList(out List<MapNodeData> lastBlockNodes))
        {
            for (int i = 1; i <= bucketLookbackBlock; i++)
            {
                int lookbackDistance = distance - i;
                // At distance 1 with a lookback of 3, only distance 0 is scanned before this
                // stops.
                if (lookbackDistance < 0)
                {
                    // We need to assume we reached the starting block 
                    break;
                }
                
                NodeState lookbackNode = runState.GetNodeStateAtDistance(lookbackDistance);
                if (lookbackNode != null)
                {
                    for (int j = lookbackNode.mapNodes.Count - 1; j >= 0; j--)
                    {
                        foreach (var node in lookbackNode.mapNodes[j].Nodes)
                        {
                            // Containers are skipped because they are not what ends up at a map
                            // position.
                            if (node is RandomMapDataContainer) continue;
                            lastBlockNodes.Add(node);
                        }
                    }
                }
            }
            
            return bucket.PopWithAdditionalFilter(lastBlockNodes);
        }
    }

    
    /// <summary>
    /// Visits each non-null list entry; container entries expand their own lists through the same
    /// override.
    /// </summary>
    public override void CollectAllPossibleRewardDatas(HashSet<GrantableRewardData> intoSet)
    {
        foreach (var node in mapNodeDataList)
        {
            if (node != null) node.CollectAllPossibleRewardDatas(intoSet);
        }
        
    }
}

/// <summary>
/// Float form of a rarity ticket, so ticket values can be scaled by fractional multipliers before
/// being converted back.
/// </summary>
public struct RarityTicketFloat
{
    public CollectableRarity rarityType;
    public float ticketValue;
    
    public static RarityTicketFloat Create(RarityTicket rarityTicketInt)
    {
        return new RarityTicketFloat()
        {
            rarityType = rarityTicketInt.rarityType,
            ticketValue = rarityTicketInt.ticketValue
        };
    }

    public RarityTicket CreateRarityTicket()
    {
        // Rounds up when converting, e.g. 2.1 becomes 3 while 2.0 stays 2.
        return new RarityTicket()
        {
            rarityType = rarityType,
            ticketValue = (int) Mathf.Ceil(ticketValue)
        };
    }
}

/// <summary>
/// A multiplier of 1, the default, leaves a rarity's ticket value unchanged.
/// </summary>
[Serializable]
public class RarityTicketMultiplier
{
    [SerializeField]
    public CollectableRarity rarityType;
    [SerializeField]
    public float ticketValueMultiplier = 1;
}
