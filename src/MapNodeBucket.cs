/*
 * Hands out map nodes from an ordered series of pools, drawing at random from the first pool that
 * still has nodes before moving on to the next. MapNodeBucketContainer.Initialize wraps each
 * authored MapNodeBucketData in a MapNodeBucketState, which keeps its own working copy of the
 * nodes plus a parallel list of their IDs. Only the ID lists are meant to survive a save, so
 * LoadFromFile must run after loading to turn IDs back into node references through AllGameData.
 * Once every state is drained, a fresh state is built from the last data entry, so that pool
 * repeats. The container also carries the distance, loop, DLC and relic rules that decide where
 * its bucket applies.
 */
using System.Collections.Generic;
using Malee;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Serialization;

[System.Serializable]
public sealed class MapNodeBucketData : IBucketNode<MapNodeData>, IFromFileLoadable
{
	public List<MapNodeData> MapNodes { get { return mapNodes; } }

	[SerializeField]
	private List<MapNodeData> mapNodes = new List<MapNodeData>();

	[SerializeField, HideInInspector]
	private List<string> mapNodeIds = new List<string>();

	/// <summary>
	/// Builds the ID list in the same order as the nodes, so index i in both lists names the same
	/// node; the passed list itself is kept, not a copy.
	/// </summary>
	public MapNodeBucketData(List<MapNodeData> data)
	{
		mapNodes = data;
		mapNodeIds = new List<string>( mapNodes.Count );
		foreach( var node in mapNodes )
		{
			mapNodeIds.Add( node.GetID() );
		}
	}

	/// <summary>
	/// Rebuilds the node list from the saved IDs; on a missing ID it stops and returns false,
	/// leaving only the nodes resolved before that ID.
	/// </summary>
	public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
	{
		mapNodes.Clear();
		foreach( string mapNodeId in mapNodeIds )
		{
			var mapNodeData = allGameData.FindMapNodeData(mapNodeId);
			if( mapNodeData == null )
			{
				Log.Error(LogGroups.Save, "Failed to find map node with ID " + mapNodeId + " while loading save file.");
				return false;
			}
			mapNodes.Add(mapNodeData);
		}
		return true;
	}
}

[System.Serializable]
public sealed class MapNodeBucketState : IBucketState<MapNodeBucketData, MapNodeData>, IFromFileLoadable
{
	public IReadOnlyList<MapNodeData> MapNodes { get { return mapNodes; } }

	public bool IsEmpty
	{
		get { return mapNodes == null || mapNodes.Count == 0; }
	}

	[SerializeField]
	private List<string> mapNodeIds = new List<string>();

	/// <summary>
	/// Not marked for serialization, so after a load it is rebuilt by LoadFromFile; IsEmpty and
	/// LoadFromFile both cope with it being null.
	/// </summary>
	private List<MapNodeData> mapNodes = new List<MapNodeData>();

	public MapNodeBucketState(MapNodeBucketData bucketData)
	{
		Setup(bucketData);
	}

	/// <summary>
	/// Copies the data's node list, so popping from this state never shrinks the authored data.
	/// </summary>
	public void Setup(MapNodeBucketData bucketData)
	{
		mapNodes = new List<MapNodeData>( bucketData.MapNodes );
		mapNodeIds = new List<string>( mapNodes.Count );
		foreach( var node in mapNodes )
		{
			mapNodeIds.Add( node.GetID() );
		}
	}

	/// <summary>
	/// Removes the first match only, at the same index in both lists to keep them aligned; a node
	/// not in the list is ignored.
	/// </summary>
	public void RemoveSpecificNode(MapNodeData node)
	{
		int index = mapNodes.IndexOf( node );
		if( index >= 0 )
		{
			mapNodes.RemoveAt( index );
			mapNodeIds.RemoveAt( index );
		}
	}

	/// <summary>
	/// Callers only pop a state whose IsEmpty is false, so the index always has a node to read.
	/// </summary>
	public MapNodeData Pop()
	{
		var index = RandomManager.Range(0, mapNodes.Count, RngId.Rewards);
		var nodeData = mapNodes[index];
		mapNodes.RemoveAt( index );
		mapNodeIds.RemoveAt( index );
		return nodeData;
	}

	/// <summary>
	/// The ID list is left as saved; only the node references are rebuilt.
	/// </summary>
	public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
	{
		mapNodes = mapNodes ?? new List<MapNodeData>();
		mapNodes.Clear();
		foreach( string mapNodeId in mapNodeIds )
		{
			var mapNodeData = allGameData.FindMapNodeData(mapNodeId);
			if( mapNodeData == null )
			{
				Log.Error(LogGroups.Save, "Failed to find map node with ID " + mapNodeId + " while loading save file.");
				return false;
			}
			mapNodes.Add(mapNodeData);
		}
		return true;
	}
}

[System.Serializable]
public sealed class MapNodeBucket : IBucket<MapNodeBucketData, MapNodeData>, IFromFileLoadable
{
	[SerializeField]
	private List<MapNodeBucketState> buckets;

	[SerializeField]
	private MapNodeBucketData lastBucket;

	public bool AllBucketsEmpty
	{
		get
		{
			// Also true when the list holds no states at all, which is the normal case after
			// CleanStates has removed the last drained one.
			bool allEmpty = true;
			foreach (var bucket in buckets)
			{
				allEmpty &= bucket.IsEmpty;
			}
			return allEmpty;
		}
	}

	public MapNodeBucket()
	{
		buckets = new List<MapNodeBucketState>();
	}

	/// <summary>
	/// Stops at the first state that fails; the last data entry is loaded as well because it keeps
	/// its own ID list.
	/// </summary>
	public bool LoadFromFile( AllGameData allGameData, SaveManager saveManager )
	{
		foreach( var bucket in buckets )
		{
			if( !bucket.LoadFromFile( allGameData, saveManager ) )
			{
				return false;
			}
		}
		return lastBucket.LoadFromFile( allGameData, saveManager );
	}

	/// <summary>
	/// Appends to any states already present, and lastBucket becomes the final entry of the passed
	/// list.
	/// </summary>
	public void AddBucketData(List<MapNodeBucketData> bucketData)
	{
		if (bucketData == null)
		{
			Log.Error(LogGroups.Gameplay, "Cannot init bucket with null data.");
			return;
		}

		foreach (var data in bucketData)
		{
			buckets.Add(new MapNodeBucketState(data));
		}

		lastBucket = bucketData[bucketData.Count - 1];
	}

	/// <summary>
	/// Filtering works on the pooled list tempMapNodeDataList, and the state itself changes only
	/// through RemoveSpecificNode or Pop. Example: the state holds [A, B, C] and the filter is [B],
	/// so the pick is made from [A, C]; with the filter [A, B, C] nothing is left and a plain
	/// random Pop ignores the filter.
	/// </summary>
	public MapNodeData PopWithAdditionalFilter( IReadOnlyList<MapNodeData> additionalFilterNodes )
	{
		if (AllBucketsEmpty)
		{	// this shouldn't usually happen, but if the last bucket that had entries got depleted, then moments before this function is called, a new bucket with the same entries will be created.
			buckets.Add(new MapNodeBucketState(lastBucket));
		}

		// First pop a node (with whatever map node specific rules are involved)
		MapNodeBucketState nextBucketToPopFrom = null;
		foreach (var bucket in buckets)
		{
			if (!bucket.IsEmpty)
			{
				nextBucketToPopFrom = bucket;
				break;
			}
		}

		if (nextBucketToPopFrom == null)
		{
			Log.Error(LogGroups.Gameplay, "Cannot find non-empty bucket state.");
			return null;
		}

		using ( GenericPools.GetList( out List<MapNodeData> tempMapNodeDataList, nextBucketToPopFrom.MapNodes ) )
		{
			foreach( var additionalFilterNode in additionalFilterNodes )
			{
				for (int i = tempMapNodeDataList.Count - 1; i >= 0; i--)
				{
					// Nodes are compared with ==, and every copy of a filtered node is removed.
					if (tempMapNodeDataList[i] == additionalFilterNode)
					{
						tempMapNodeDataList.RemoveAt(i);
					}
				}
			}

			// Account for an edge case where we filtered away everything.
			if( tempMapNodeDataList.Count == 0 )
			{
				var popped = nextBucketToPopFrom.Pop();
				CleanStates();
				return popped;
			}
			
			var mapNode = tempMapNodeDataList[RandomManager.Range(0, tempMapNodeDataList.Count, RngId.Rewards)];
			nextBucketToPopFrom.RemoveSpecificNode( mapNode );
			// Drops the state if this pick emptied it.
			CleanStates();
			return mapNode;
		}
	}

	/// <summary>
	/// Same pool choice as PopWithAdditionalFilter, with no filtering.
	/// </summary>
	public MapNodeData Pop()
	{
		if (AllBucketsEmpty)
		{	// this shouldn't usually happen, but if the last bucket that had entries got depleted, then moments before this function is called, a new bucket with the same entries will be created.
			buckets.Add(new MapNodeBucketState(lastBucket));
		}

		MapNodeBucketState nextBucketToPopFrom = null;
		foreach (var bucket in buckets)
		{
			if (!bucket.IsEmpty)
			{
				nextBucketToPopFrom = bucket;
				break;
			}
		}

		if (nextBucketToPopFrom == null)
		{
			Log.Error(LogGroups.Gameplay, "Cannot find non-empty bucket state.");
			return null;
		}

		var data = nextBucketToPopFrom.Pop();
		CleanStates();
		return data;
	}

	/// <summary>
	/// Runs after every pop, so the first-non-empty scan and AllBucketsEmpty only ever see pools
	/// that still hold nodes.
	/// </summary>
	public void CleanStates()
	{
		buckets.RemoveAll( bucket => bucket.IsEmpty );
	}
}

[System.Serializable]
public sealed class MapNodeBucketContainer
{
	[System.Serializable]
	private class MapNodeBucketContainerList : Malee.ReorderableArray<MapNodeBucketData> { }

	public MapNodeBucket Bucket
	{
		// Null until Initialize runs.
		get; private set;
	}

	[SerializeField]
	private string id;

	/// <summary>
	/// Assets that stored this value under requiredCovenant still load into this field.
	/// </summary>
	[SerializeField, FormerlySerializedAs("requiredCovenant")]
	private RelicData requiredCovenantOrMutator;
	
	[SerializeField]
	private DLC requiredDlc;

	[SerializeField]
	private List<RelicData> excludedCovenantOrMutators = new List<RelicData>();

	[SerializeField]
	private Vector2 mapRange = new Vector2(0, 100);

	[SerializeField]
	private Vector2 loopRange = new Vector2(0, 1000);

	[Reorderable, SerializeField]
	private MapNodeBucketContainerList mapNodeBucketContainerList;

	/// <summary>
	/// Builds a new runtime bucket each call, from a copy of the authored list.
	/// </summary>
	public void Initialize()
	{
		Bucket = new MapNodeBucket();
		Bucket.AddBucketData(new List<MapNodeBucketData>(mapNodeBucketContainerList));
	}

	/// <summary>
	/// Reads the authored data, not the runtime bucket, so nodes that were already popped still
	/// count; null nodes are skipped.
	/// </summary>
	public void CollectAllPossibleRewardDatas( HashSet<GrantableRewardData> intoSet )
	{
		foreach( var data in mapNodeBucketContainerList )
		{
			foreach( var node in data.MapNodes )
			{
				if( node != null )
				{
					node.CollectAllPossibleRewardDatas( intoSet );
				}
			}
		}
	}

	/// <summary>
	/// Both ends are inclusive: with the default (0, 100), distances 0 and 100 pass and 101 fails.
	/// </summary>
	public bool DistanceInRange(int distance)
	{
		return distance >= mapRange.x && distance <= mapRange.y;
	}

	/// <summary>
	/// DLC.None means no requirement; a null list fails whenever a DLC is required.
	/// </summary>
	public bool HasRequiredDlcs( List< DLC> enabledDlcs )
	{
		if( requiredDlc == DLC.None )
		{
			return true;
		}
		if( enabledDlcs == null )
		{
			return false;
		}
		return enabledDlcs.Contains( requiredDlc );
	}

	/// <summary>
	/// Matches by relic data ID; a null list counts as empty, so a required entry then fails.
	/// </summary>
	public bool HasRequiredCovenantOrMutator(List<RelicState> relicStates)
	{
		if (requiredCovenantOrMutator == null)
		{
			return true;
		}

		relicStates = relicStates ?? new List<RelicState>();

		foreach (var relicState in relicStates)
		{
			if( relicState.GetRelicDataID() == requiredCovenantOrMutator.GetID() )
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// True if any held relic's ID matches any excluded entry; an empty exclusion list always gives
	/// false.
	/// </summary>
	public bool HasExcludedCovenantOrMutator(List<RelicState> relicStates)
	{
		relicStates = relicStates ?? new List<RelicState>();

		foreach (var requiredCovenantOrMutator in excludedCovenantOrMutators)
		{
			foreach (var relicState in relicStates)
			{
				if (relicState.GetRelicDataID() == requiredCovenantOrMutator.GetID())
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Inclusive on both ends, like DistanceInRange.
	/// </summary>
	public bool IsLoopInRange( int loopIndex )
	{
		return loopIndex >= loopRange.x && loopIndex <= loopRange.y;
	}
}

[CreateAssetMenu(fileName = "MapNodeBucketList", menuName = "Hades/MapNodeBucketList", order = 2303)]
public sealed class MapNodeBucketList : ScriptableObject
{
	[System.Serializable]
	public sealed class ReorderableList : Malee.ReorderableArray<MapNodeBucketContainer> { }

	[Reorderable, SerializeField]
	private ReorderableList mapNodeBucketList;

	public ReorderableList BucketList
	{
		get { return mapNodeBucketList; }
	}
}
