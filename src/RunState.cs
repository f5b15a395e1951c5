using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Class to house the current state of the current run
[Serializable]
public sealed class RunState
{
    /// <summary>
    /// Flags enum, so values can be OR'd together, for example MainClass | SubClass gives 3.
    /// </summary>
    [Flags]
    public enum ClassType : byte
    {
        None = 0,
        MainClass = 1 << 0,
        SubClass = 1 << 1,
        NonClass = 1 << 2,
    }

    public const int INVALID_INDEX = -1;

    public struct SetupData
    {
        public int loopIndex;
        public RunData runData;
        public List<RelicState> covenantsAndMutators;
        public List<DLC> enabledDlcs;
    }

    /// <summary>
    /// Stays -1 until Setup sets it to 0, so any value below 0 means the run has not begun.
    /// </summary>
    [SerializeField] private int distance = -1; // Start outside of bounds so HasDistanceStarted can tell if we've begun the run.
    [SerializeField] private List<NodeState> nodes = new List<NodeState>();

    // The initial loop index and number of battles completed by the player in this runState. Only run state value.
    [SerializeField] private int loopIndex = 0;
    /// <summary>
    /// Counts battles won in this run state only and is never reset here, so Setup keeps the old
    /// count.
    /// </summary>
    [SerializeField] private int numBattlesCompleted = 0;

    [SerializeField] private bool hasChosenToFightTfb = false;

    /// <summary>
    /// Both rarity buckets are given the same bucket data, but they are kept apart so main class
    /// and subclass drafts advance on their own.
    /// </summary>
    [SerializeField] private CardDraftRarityBucket draftRarityBucketMainClass = new CardDraftRarityBucket();
    [SerializeField] private CardDraftRarityBucket draftRarityBucketSubclass = new CardDraftRarityBucket();
    /// <summary>
    /// A list of id and bucket pairs rather than a dictionary, so it can be serialized. Lookups are
    /// linear and the first match wins.
    /// </summary>
    [SerializeField] private List<SerializableRewardSubBucket> rewardSubBuckets = new List<SerializableRewardSubBucket>();

    public void AddCardDraftRarityDataToRun(List<CardDraftRarityBucketData> bucketData)
    {
        draftRarityBucketMainClass.AddBucketData(bucketData);
        draftRarityBucketSubclass.AddBucketData(bucketData);
    }

    public int GetLoopIndex()
    {
        return loopIndex;
    }

    // Returns the current distance (a.k.a. the current level) of the player in the run
    //  RunState is a class stored in GameRunState, and is where the distance is held
    // Used in many states (ResourcesState, ChooseAttackTargetsState)
    public int GetCurrentDistance()
    {
        return distance;
    }

    public int GetRunLength()
    {
        return nodes.Count;
    }

    // Change the distance (a.k.a. the current level) of the player in the run
    // Use when loading, so see where the player is in the run.
    // Or debugging, see All.DebugCommand for use.
    public void SetDistance(int setDistance)
    {
        distance = setDistance;
    }

    // Increments the distance (a.k.a. the current level) of the player in the run
    // Used in ResourcesState after finishing a resource node,
    // used in RoomMapState after finishing a battle, and OnCombatFinished()
    // Removes distance updating issues when entering and exiting the shop
    //  where there also was distance incrementing logic there that shouldn't be there.
    public void IncrementDistance()
    {
        distance += 1;
    }

    public int GetNumBattlesCompleted()
    {
        return numBattlesCompleted;
    }

    public void IncrementNumBattlesCompleted()
    {
        numBattlesCompleted += 1;
    }

    /// <summary>
    /// Asking for the distance one past the last node is allowed and gives 1, so the final section
    /// counts as a single branch without logging a warning.
    /// </summary>
    public int GetNumBranchesAtDistance(int distance)
    {
        var nodeState = GetNodeStateAtDistance(distance, true);
        return nodeState == null ? 1 : nodeState.mapNodes.Count;
    }

    public int GetEndlessBattlesWon()
    {
        // The first loop is not counted as cleared. For example, loop 3 with 10 nodes at distance
        // 4 gives 2 * 10 + 4 = 24.
        int clearedLoops = Math.Max(0, GetLoopIndex() - 1);
        int runLength = GetRunLength();
        int currentDist = GetCurrentDistance();
        int val = clearedLoops * runLength + currentDist;
        return val;
    }

    // It's strongly encouraged that you go through the below methods to
    //  get nodes instead of getting the map node group directly from nodes,
    //  because they are setup for loading in from a save file
    // Returns all map nodes of type T at the given distance and branch.
    List<T> GetMapNodesAtDistanceOfType<T>(int distance, int branch, int index = INVALID_INDEX)  where T : MapNodeData
    {
        List<T> outNodes = new List<T>();
        var nodeState = GetNodeStateAtDistance(distance);
        if (nodeState != null)
        {
            // Get the nodes at this distance of type T
            var mapNodes = nodeState.mapNodes[Mathf.Min(branch, nodeState.mapNodes.Count - 1)];
            foreach (var node in mapNodes.Nodes)
            {
                if (node is T validNode)
                {
                    outNodes.Add(validNode);
                }
            }
            // Filter the node by the index if applicable
            if (index != INVALID_INDEX)
            {
                RewardState.Location location = new RewardState.Location(distance, branch, index);
                if (outNodes.HasIndex(index))
                {
                    T filteredNode = outNodes[index];
                    outNodes.Clear();
                    outNodes.Add(filteredNode);
                }
                else
                {
                    Log.Error(LogGroups.Gameplay, $"Tried to get map node at {location}, but index out of range. Returned list is of size {outNodes.Count}");
                    outNodes.Clear();
                }
            }
        }
        return outNodes;
    }

    // Convenience method to get the map node at a distance of type RandomMapDataContainer
    public List<RandomMapDataContainer> RandomMapNodesAtDistance(int distance, int branch)
    {
        return GetMapNodesAtDistanceOfType<RandomMapDataContainer>(distance, branch);
    }

    // Convenience method to get the map node at a distance of type RewardNodeData
    public List<RewardNodeData> RewardsAtDistance(int distance, int branch)
    {
        return GetMapNodesAtDistanceOfType<RewardNodeData>(distance, branch);
    }

    // Convenience method to get the map node at a distance of type StoryEventPoolData
    public List<StoryEventPoolData> EventsAtDistance(int distance, int branch)
    {
        return GetMapNodesAtDistanceOfType<StoryEventPoolData>(distance, branch);
    }

    // Convenience method to get the map node at a distance of type MerchantData
    public List<MerchantData> MerchantsAtDistance(int distance, int branch, int index = INVALID_INDEX)
    {
        return GetMapNodesAtDistanceOfType<MerchantData>(distance, branch, index);
    }

    // Returns the scenario index at the current distance.
    //	When setting up a run, the scenario index is where we grab combat encounters from in ScenarioData.
    //	Used in CommandQueueExtensions.AddSceneCombatToQueue to grab combat encounters, and in RouteMap,
    //	To determine colors on the map nodes, split up runs in stages.
    // See GetScenarioIndex for more information
    public int GetScenarioIndexAtCurrentDistance()
    {
        return GetScenarioIndex(distance);
    }

    // Returns the scenario index atDistance.
    //	When setting up a run, the scenario index is where we grab combat encounters from in ScenarioData.
    //	Used in CommandQueueExtensions.AddSceneCombatToQueue to grab combat encounters, and in RouteMap,
    //	To determine colors on the map nodes, split up runs in stages.
    //  Also hraadcoded in NarrativeSetupLogic when winning the game. (SCENARIO_INDEX_FINAL_BOSS)
    public int GetScenarioIndex(int atDistance)
    {
        var nodeState = GetNodeStateAtDistance(atDistance);
        return nodeState == null ? INVALID_INDEX : nodeState.scenarioIndex;
    }

    public CardDraftRarityBucket GetMainClassCardRarityBucket()
    {
        return draftRarityBucketMainClass;
    }

    public CardDraftRarityBucket GetSubclassCardRarityBucket()
    {
        return draftRarityBucketSubclass;
    }

    public MapNodeBucket GetMapNodeBucket(string id)
    {
        foreach(var nodeBucket in rewardSubBuckets)
        {
            if(nodeBucket.rewardId == id)
            {
                return nodeBucket.bucket;
            }
        }

        return null;
    }

    /// <summary>
    /// Does not check for an existing id. Because lookups return the first match, a second entry
    /// with the same id is never found.
    /// </summary>
    public void AddMapNodeBucket(string id, MapNodeBucket mapNodeBucket)
    {
        var subBucket = new SerializableRewardSubBucket { rewardId = id, bucket = mapNodeBucket };
        rewardSubBuckets.Add(subBucket);
    }

    // Sets up the run using the provided run data
    // See RouteMap.Setup using NarrativeSaveSetupLogic or NarrativeStartSetupLogic
    //  for callstack
    public void Setup(SetupData setupData)
    {
        var runData = setupData.runData;
        loopIndex = setupData.loopIndex;
        distance = 0; // HasDistanceStarted needs to be true for retro music to work.
        
        Log.Info(LogGroups.Gameplay, "Running RunState.Setup for " + runData.name);

        // Rebuilds the whole map, so calling Setup again throws away earlier nodes and branch
        // choices.
        nodes.Clear();

        // Determine what randomized buckets of map nodes will be used
        var potentialRandomizedNodes = runData.GetRandomMapNodeData();
        // Walks backward so RemoveAt does not skip the next element. Nodes that pass the filters
        // are initialized before any distance pops from them.
        for (int i = potentialRandomizedNodes.Count - 1; i >= 0; i--)
        {
            var randomizedNode = potentialRandomizedNodes[i];
            if (randomizedNode.HasRequiredDlcs(setupData.enabledDlcs) &&
                randomizedNode.HasRequiredCovenantOrMutator(setupData.covenantsAndMutators) &&
                !randomizedNode.HasExcludedCovenantOrMutator(setupData.covenantsAndMutators) &&
                randomizedNode.IsLoopInRange(setupData.loopIndex))
            {
                randomizedNode.Initialize();
            }
            else
            {
                potentialRandomizedNodes.RemoveAt(i);
            }
        }

        // Run setup is broken up into chunks of distance: distance 0, 1, 2 .... GetNumDistances()
        //  RunState.distance currently being out of date with its distance vs RouteMap.distance
        for (int d = 0; d < runData.GetNumDistances(); d++)
        {
            var dist = runData.GetDistanceData(d);

            // Create all branch groups
            NodeState state = new NodeState();
            // A distance has at most two branches, and each branch gets the same nodes below.
            int branches = dist.WillBranch() ? 2 : 1;

            for (int b = 0; b < branches; b++)
            {
                state.mapNodes.Add(new NodeState.BranchGroup());
            }

            // Setup the banner flag so we don't get banner combats back to back in the case of a late insert (like we did for act2)
            bool assignedBannerThisDistance = false;
            // for the current distance, match it with the nodes that are within its range.
            // Then, pop a map node off of the randomized map node and assign it to all branch groups.
            foreach (var randomNode in potentialRandomizedNodes)
            {
                if (randomNode.DistanceInRange(d))
                {
                    // Grab a map node from the randomized node.
                    var mapNodeData = randomNode.Bucket.Pop();

                    // Don't allow banner combat back to back, try to get a different combat if it's not initialized.
                    if (mapNodeData != null && mapNodeData.GetIsBannerNode())
                    {
                        if (assignedBannerThisDistance)
                        {
                            // Tries up to 20 more pops. If all of them are banner nodes, the last
                            // one popped is still used.
                            for (int i = 0; i < 20; ++i) // THE MAX 20 XD
                            {
                                mapNodeData = randomNode.Bucket.Pop();
                                if (mapNodeData == null || !mapNodeData.GetIsBannerNode())
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            assignedBannerThisDistance = true;
                        }
                    }

                    // A pop may give null, which is logged, and that randomized node adds nothing
                    // at this distance.
                    if (mapNodeData != null)
                    {
                        // ...and assign it to all branch groups.
                        for (int b = 0; b < branches; b++)
                        {
                            state.mapNodes[b].Add(mapNodeData);
                        }
                    }
                    else
                    {
                        Log.Error(group: LogGroups.Gameplay, message: $"Failed to get map node at distance {d} for run state setup.");
                    }
                }
            }

            // Setup the scenario index. Basically, for Early Access, we iterate through all of
            // the distances and assign the same scenario to each distance, but randomized.
            // For a full release, we will have discrete scenario data that doesn't need to be randommized.
            List<ScenarioData> scenarioList = new();
            List<int> validScenarios = new List<int>();
            dist.GetAllScenarioDatas(scenarioList);

            // Only the indices of scenarios that are set are listed; the pick is then a position in
            // the full list.
            for (int index = 0; index < scenarioList.Count; index++)
            {
                if (scenarioList[index] != null)
                {
                    validScenarios.Add(index);
                }
            }

            // Assign a scenario index that matches the scenarios that are valid at this distance.
            int selectedTypeIndex = GetRandomValidIndex(validScenarios);

            int randomScenarioIndex = validScenarios[selectedTypeIndex];
            state.scenarioIndex = randomScenarioIndex;

            // Done, add this nodestate to the runstate
            nodes.Add(state);
        }
    }

    /// <summary>
    /// True once Setup or a load has filled at least one distance. An empty run state counts as not
    /// set up.
    /// </summary>
    public bool IsSetUp()
    {
        return nodes.Count > 0;
    }

    //This logic should be filtering in a bundleloc to check if that map node is loaded in, but there's currently no 
    //way to do this on the active node.  So we're filtering blind and then removing them if they aren't usable.
    public void LoadMapNodesFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        // Walks backward so nodes can be removed while looping. Removing a node moves every later
        // node to a lower distance.
        for (int i = nodes.Count - 1; i >= 0; i--)
        {
            if(!nodes[i].LoadFromFile(allGameData, saveManager))
            {
                nodes.RemoveAt(i);
            }
        }

        for (int i = rewardSubBuckets.Count - 1; i >= 0; i--)
        {
            if(!rewardSubBuckets[i].LoadFromFile(allGameData, saveManager))
            {
                rewardSubBuckets.RemoveAt(i);
            }
        }
    }

    // Adds nodes to the map at a distance. This is used by lore events to append combat nodes to a list at a given distance.
    public void AddRandomizedMapNodesToDistance(int distance, int branch, List<MapNodeData> nodes)
    {
        var nodeState = GetNodeStateAtDistance(distance);
        if (nodeState == null)
        {
            Log.Error(LogGroups.Gameplay, $"No distance node exists in run state for distance {distance}");
            return;
        }

        // Uses the branch count so a branch that is too high is rejected rather than clamped,
        // unlike the getter above.
        if (GetNumBranchesAtDistance(distance) <= branch)
        {
            Log.Error(LogGroups.Gameplay, $"No branch index {branch} exists in run state for distance {distance}");
            return;
        }

        var mapNodes = nodeState.mapNodes[branch];
        mapNodes.ResetRandomizedNodes();
        mapNodes.AddRandomizedNodes(nodes);
    }

    // Sets the chosen map branch at the current distance (a.k.a. level)
    //  We can have multiple branches to choose from at (a.k.a. level), so this sets which one we chose
    public void SetChosenBranchAtCurrentDistance(int branch)
    {
        var nodeState = GetNodeStateAtDistance(distance);
        if (nodeState != null)
        {
            nodeState.chosenBranch = branch;
        }
    }

    // Returns the chosen map branch (a.k.a. level) at a certain distance.
    // Used in ResourcesState to get which branch you chose at the resource node.
    public int GetChosenBranchAtDistance(int distance)
    {
        // Returns -1 for any distance with no node state.
        return nodes.HasIndex(distance) ? nodes[distance].chosenBranch : -1;
    }

    public bool HasChosenToFightTfb()
    {
        return hasChosenToFightTfb;
    }

    public void SetChosenToFightTfb()
    {
        hasChosenToFightTfb = true;
    }

    public override string ToString()
    {
        return nodes.Print(", ");
    }

    /// <summary>
    /// Picks one random non-null element using the run setup RNG stream. If an equal value appears
    /// twice, IndexOf gives its first position.
    /// </summary>
    int GetRandomValidIndex<T>(List<T> dataList)
    {
        var validData = dataList?.Where(d => d != null).ToList();
        if (validData == null || validData.Count == 0) return INVALID_INDEX;

        var randomValidData = validData.RandomElement(RngId.SetupRun);
        return dataList.IndexOf(randomValidData);
    }

    // Returns the run state at a distance.
    public NodeState GetNodeStateAtDistance(int distance, bool canBeFinalSection = false)
    {
        if (!distance.INRANGE(0, nodes.Count - 1))
        {
            bool isFinal = canBeFinalSection && distance == nodes.Count;
            if (IsSetUp() && !isFinal)
            {
                Log.Warning(LogGroups.Gameplay, $"No NodeState has been set up in RunState for distance {distance}");
            }
            return null;
        }

        return nodes[distance];
    }
}
