/*
 * Holds the saved state of one map node: its branch groups, chosen branch, scenario index, trial
 * settings and boss id. Each BranchGroup saves only node ids, and the MapNodeData they stand for
 * sits in unsaved lists. So after a save is read, NodeState.LoadFromFile must run before Nodes is
 * used; it resolves each id through AllGameData.
 */
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class TrialInfo
{
    [SerializeField, HideInInspector]
	public string trialDataId;
	[SerializeField]
	public bool trialEnabled = false;
	[SerializeField]
	public int rewardIndex = 0;
}

[Serializable]
public class NodeState : IFromFileLoadable
{
	[Serializable]
	public class BranchGroup : IFromFileLoadable
	{
        [SerializeField] private List<string> _nodes = new List<string>();
		[SerializeField] private List<string> _randomizedNodes = new List<string>();
		/// <summary>
		/// Kept parallel to _nodes, entry for entry, by Add, Replace and ClearMapNodeData; it is
		/// not saved, so LoadFromFile fills it again from the ids.
		/// </summary>
		private List<MapNodeData> _mapNodeData = new List<MapNodeData>();

		public List<MapNodeData> RandomizedNodesData { get; private set; } = new List<MapNodeData>();
		
		/// <summary>
		/// A new list on each call, with the fixed nodes first and the randomized ones after;
		/// changing it leaves the group as it is.
		/// </summary>
		public List<MapNodeData> Nodes => _mapNodeData.Concat(RandomizedNodesData).ToList();

        public void Add(MapNodeData data)
        {
			_mapNodeData.Add(data);
			_nodes.Add(data.GetID());
        }

		/// <summary>
		/// The index must already exist in both lists; nothing is appended.
		/// </summary>
		public void Replace(MapNodeData data, int index)
		{
			_mapNodeData[index] = data;
			_nodes[index] = data.GetID();
		}

		public void ClearMapNodeData()
		{
			_mapNodeData.Clear();
			_nodes.Clear();
		}

		public void AddRandomizedNodes(IEnumerable<MapNodeData> data)
		{
			RandomizedNodesData.AddRange(data);
			foreach(MapNodeData d in data)
			{
				_randomizedNodes.Add(d.GetID());
			}
		}
		
		public void ResetRandomizedNodes()
		{
			// Clears both the saved ids and the loaded RandomizedNodesData.
			_randomizedNodes.Clear();
			RandomizedNodesData.Clear();
		}

        /// <summary>
        /// Logs and returns false at the first id with no node data; data found before that stays
        /// added.
        /// </summary>
        public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
        {
			foreach (string id in _nodes)
			{
				MapNodeData data = allGameData.FindMapNodeData(id);
				if (data == null)
				{
					Log.Error(LogGroups.Save, $"Failed to find map node with ID {id} while loading save file.");
					return false;
				}
				_mapNodeData.Add(data);
			}

			foreach (string id in _randomizedNodes)
			{
				MapNodeData data = allGameData.FindMapNodeData(id);
				if (data == null)
				{
					Log.Error(LogGroups.Save, $"Failed to find map node with ID {id} while loading save file.");
					return false;
				}
				RandomizedNodesData.Add(data);
			}

			return true;
		}
    }

	[SerializeField]
	public int chosenBranch = -1;
	[SerializeField]
	public List<BranchGroup> mapNodes = new List<BranchGroup>();
	[SerializeField]
	public int scenarioIndex;

	[SerializeField]
	public TrialInfo trialInfo;

	[SerializeField]
    public bool titanTrialEnabled;

	[SerializeField]
	public string bossId; // ID for the boss for this node
    /// <summary>
    /// Stops at the first group that fails, so later groups are left unloaded.
    /// </summary>
    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
		foreach (BranchGroup branchGroup in mapNodes)
		{
			if (!branchGroup.LoadFromFile(allGameData, saveManager))
			{
				return false;
			}
		}

		return true;
	}
}
