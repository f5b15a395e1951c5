/*
 * Renders one map section as a minimap row: a label, a track variant picked from the section's
 * position in the run, left and right branch node lists, a shared center node, a pact node and a
 * battle node. Set fills all of these from the save data for one section index and stores the
 * branch marker lists. SetNavigation, GetDefaultGameUISelectable and RefreshLocalizedContent read
 * those lists, so they reflect the last Set call. SetNavigation links the markers and the center,
 * pact and battle nodes for directional input, keeping the external navigation for any direction
 * it does not set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class MinimapSection : MonoBehaviour, IDataView<MapDisplayData.SectionDisplayData, SaveManager>, IDataViewBase, IExplicitNavElement
{
	[SerializeField]
	[AssertNotNull]
	private HorizontalOrVerticalLayoutGroup sectionNameLayoutGroup;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI sectionNameLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI sectionNumberLabel;

	[SerializeField]
	[AssertNotNull]
	private GameObject splitTrack;

	[SerializeField]
	[AssertNotNull]
	private GameObject singleTrack;

	[SerializeField]
	[AssertNotNull]
	private GameObject finalTrack;

	[SerializeField]
	[AssertNotNull]
	private GameObject bottomBorder;

	[Header("Nodes")]
	[SerializeField]
	[AssertNotNull]
	private LayoutGroup leftNodeLayout;

	[SerializeField]
	[AssertNotNull]
	private LayoutGroup rightNodeLayout;

	[SerializeField]
	[AssertNotNull]
	private MinimapNodeMarker centerNode;

	[SerializeField]
	[AssertNotNull]
	private MinimapNodeMarker pactNode;

	[SerializeField]
	[AssertNotNull]
	private MinimapBattleNode battleNode;

	[Header("Player anchors")]
	[SerializeField]
	[AssertNotNull]
	private Transform battleAnchor;

	[SerializeField]
	[AssertNotNull]
	private Transform centerAnchor;

	[SerializeField]
	[AssertNotNull]
	private Transform leftAnchor;

	[SerializeField]
	[AssertNotNull]
	private Transform rightAnchor;

	[Header("Branches")]
	[SerializeField]
	[AssertNotNull]
	private Image leftTrack;

	[SerializeField]
	[AssertNotNull]
	private Image rightTrack;

	[SerializeField]
	[AssertNotNull]
	private CanvasGroup leftCanvasGroup;

	[SerializeField]
	[AssertNotNull]
	private CanvasGroup rightCanvasGroup;

	/// <summary>
	/// Each non-final Set replaces these lists. Set returns before reaching them on the final
	/// section.
	/// </summary>
	private List<MinimapNodeMarker> leftNodeMarkers = new List<MinimapNodeMarker>();

	private List<MinimapNodeMarker> rightNodeMarkers = new List<MinimapNodeMarker>();

	public IGameUIComponent GetDefaultGameUISelectable()
	{
		// The first left marker is preferred only when it exists and can be selected. Otherwise
		// the battle node is used, then the final track's selectable.
		MinimapNodeMarker firstLeftMarker = leftNodeMarkers.GetValueOrDefault(0);
		if (firstLeftMarker != null && firstLeftMarker.SelectableUI.CanBeSelected())
		{
			return firstLeftMarker.SelectableUI;
		}
		return GetDefaultSelectableNode();
	}

	public void Set(MapDisplayData.SectionDisplayData displayData, SaveManager saveManager, int index)
	{
		base.gameObject.SetActive(value: true);
		int sectionIndex = index;
		battleNode.name = "Battle Node " + index;
		TextMeshProHelper.SetLocKey(sectionNameLabel, displayData.SectionNameKey);
		TextMeshProHelper.SetTextSafe(sectionNumberLabel, LocalizationUtil.FormatNumber(sectionIndex + 1));
		bool isFirst = index == 0;
		// Index 0 shows the single track and the final index shows the final track. Every other
		// index shows the split track. For example, with a run length of 3, index 3 is final and
		// indices 1 and 2 are split.
		bool isFinal = index == saveManager.GetRunLengthWithoutTrueFinalBoss();
		singleTrack.SetActive(isFirst);
		finalTrack.SetActive(isFinal);
		splitTrack.SetActive(!isFirst && !isFinal);
		bottomBorder.SetActive(!isFinal);
		// The final section has no branch nodes, so the layouts and the center and battle nodes
		// are emptied and the method returns early.
		if (isFinal)
		{
			GameObjectUtil.ClearViewList<MinimapNodeMarker>(leftNodeLayout);
			GameObjectUtil.ClearViewList<MinimapNodeMarker>(rightNodeLayout);
			centerNode.Clear();
			battleNode.Clear();
			return;
		}
		List<MapSection.NodeDataAtLocation> leftBranchNodes = MapSection.GetMapNodeDataForBranch(sectionIndex, MapScreen.BranchSelection.LeftBranch, saveManager);
		List<MapSection.NodeDataAtLocation> rightBranchNodes = MapSection.GetMapNodeDataForBranch(sectionIndex, MapScreen.BranchSelection.RightBranch, saveManager);
		// Data common to both branches feeds the center node, and the pact data feeds the pact
		// node.
		List<MapSection.NodeDataAtLocation> sharedNodes = MapSection.ExtractSharedMapNodeData(leftBranchNodes, rightBranchNodes, 1);
		List<MapSection.NodeDataAtLocation> pactNodes = MapSection.ExtractPactMapNodeData(1, leftBranchNodes, rightBranchNodes, sharedNodes);
		List<MapNodeData> leftNodeData = GetNodeDataInOrder(leftBranchNodes, displayData.GetLeftNodeSlotOrder());
		// When the right branch is empty, the right column is built from the left branch's data,
		// ordered by the right slot order.
		List<MapNodeData> rightNodeData = GetNodeDataInOrder(rightBranchNodes.IsNullOrEmpty() ? leftBranchNodes : rightBranchNodes, displayData.GetRightNodeSlotOrder());
		// In that case the first pact entry moves into the right column, and the pact node shows
		// the next entry if there is one.
		if (rightBranchNodes.IsNullOrEmpty() && !pactNodes.IsNullOrEmpty())
		{
			rightNodeData.Add(pactNodes[0].data);
			pactNodes.RemoveAt(0);
		}
		leftNodeMarkers = GameObjectUtil.PopulateViewList<MapNodeData, MinimapNodeMarker>(leftNodeLayout, leftNodeData);
		rightNodeMarkers = GameObjectUtil.PopulateViewList<MapNodeData, MinimapNodeMarker>(rightNodeLayout, rightNodeData);
		centerNode.Set(sharedNodes.GetValueOrDefault(0).data);
		pactNode.Set(pactNodes?.GetValueOrDefault(0).data);
		battleNode.Set(saveManager.GetScenarioData(sectionIndex));
	}

	public void RefreshLocalizedContent()
	{
		foreach (MinimapNodeMarker leftNodeMarker in leftNodeMarkers)
		{
			leftNodeMarker.RefreshLocalizedContent();
		}
		foreach (MinimapNodeMarker rightNodeMarker in rightNodeMarkers)
		{
			rightNodeMarker.RefreshLocalizedContent();
		}
		if (centerNode != null)
		{
			centerNode.RefreshLocalizedContent();
		}
		if (pactNode != null)
		{
			pactNode.RefreshLocalizedContent();
		}
	}

	public void AddPlayerMarker(Transform playerMarker, int branch, bool isInBattle)
	{
		// The battle anchor takes priority. The branch anchors are used only on split-track
		// sections: branch 0 goes left and any other value goes right. All other sections use the
		// center anchor.
		Transform parent = centerAnchor;
		if (isInBattle)
		{
			parent = battleAnchor;
		}
		else if (splitTrack.activeSelf)
		{
			parent = ((branch != 0) ? rightAnchor : leftAnchor);
		}
		playerMarker.SetParent(parent);
		// Zeroing the local position after reparenting places the marker exactly on its anchor.
		playerMarker.localPosition = UnityEngine.Vector3.zero;
		playerMarker.gameObject.SetActive(value: true);
	}

	private List<MapNodeData> GetNodeDataInOrder(IReadOnlyList<MapSection.NodeDataAtLocation> nodes, IReadOnlyList<int> order)
	{
		// Slots are 1-based node positions. A node is kept only if its slot appears in order, and
		// its index in order becomes its sort key. For example, with three nodes and order [3,1],
		// the result is [node3, node1] and node2 is dropped.
		SortedDictionary<int, MapNodeData> orderedNodes = new SortedDictionary<int, MapNodeData>();
		for (int i = 0; i < nodes.Count; i++)
		{
			int slot = i + 1;
			if (order.Contains(slot))
			{
				orderedNodes.Add(order.IndexOfValue(slot), nodes[i].data);
			}
		}
		return orderedNodes.Values.ToList();
	}

	public void SetChosenBranch(int branch)
	{
		// Branch 0 dims the right side to 0.5 and branch 1 dims the left side. Any other value
		// leaves both sides at full alpha.
		float leftAlpha = ((branch != 1) ? 1 : 0.5f);
		float rightAlpha = ((branch != 0) ? 1 : 0.5f);
		leftTrack.color = leftTrack.color.SetAlpha(leftAlpha);
		rightTrack.color = rightTrack.color.SetAlpha(rightAlpha);
		leftCanvasGroup.alpha = leftAlpha;
		rightCanvasGroup.alpha = rightAlpha;
	}

	public void Clear()
	{
		base.gameObject.SetActive(value: false);
	}

	public void EnableLayoutGroups(bool enable)
	{
		// Every horizontal or vertical layout group below this object is toggled, inactive ones
		// included. The section name group is left as it is.
		HorizontalOrVerticalLayoutGroup[] layoutGroups = this.gameObject.GetComponentsInChildren<HorizontalOrVerticalLayoutGroup>(includeInactive: true);
		foreach (HorizontalOrVerticalLayoutGroup layoutGroup in layoutGroups)
		{
			if (layoutGroup != sectionNameLayoutGroup)
			{
				layoutGroup.enabled = enable;
			}
		}
	}

	public void OnLanguageChanged()
	{
		// Without includeInactive, only active markers are found. The battle node is refreshed
		// separately.
		MinimapNodeMarker[] markers = this.GetComponentsInChildren<MinimapNodeMarker>();
		foreach (MinimapNodeMarker minimapNodeMarker in markers)
		{
			minimapNodeMarker.RefreshLocalizedContent();
		}
		battleNode.RefreshLocalizedContent();
	}

	public bool CanBeNavigated()
	{
		return this.isActiveAndEnabled;
	}

	public UnityEngine.UI.Selectable GetNavigationTarget(NavigationGroup.Direction direction)
	{
		// Up goes to the battle node. Down prefers the pact node, then the center node, then the
		// default node. Any other direction returns null.
		switch (direction)
		{
		case NavigationGroup.Direction.Up:
			return battleNode.SelectableUI;
		case NavigationGroup.Direction.Down:
		{
			if (pactNode.SelectableUI.CanBeSelected())
			{
				return pactNode.SelectableUI;
			}
			if (centerNode.SelectableUI.CanBeSelected())
			{
				return centerNode.SelectableUI;
			}
			return GetDefaultSelectableNode();
		}
		default:
			return null;
		}
	}

	public GameUISelectableWithNavigation GetDefaultSelectableNode()
	{
		if (battleNode.SelectableUI.CanBeSelected())
		{
			return battleNode.SelectableUI;
		}
		// This can return null if no such component sits under the final track.
		return finalTrack.GetComponentInChildren<GameUISelectableWithNavigation>();
	}

	public void SetNavigation(UnityEngine.UI.Navigation externalNav)
	{
		// After the reverse, index 0 is the last marker in layout order. Higher indices lead up
		// toward the battle node, as SetBranchNodesNavigation links them.
		List<UnityEngine.UI.Selectable> leftSelectables = (from n in leftNodeMarkers
			where n.SelectableUI.CanBeNavigated()
			select (UnityEngine.UI.Selectable)n.SelectableUI).Reverse().ToList();
		List<UnityEngine.UI.Selectable> rightSelectables = (from n in rightNodeMarkers
			where n.SelectableUI.CanBeNavigated()
			select (UnityEngine.UI.Selectable)n.SelectableUI).Reverse().ToList();
		// The offset shifts which node in the opposite list a branch node reaches sideways: +1 for
		// the left branch and -1 for the right.
		SetBranchNodesNavigation(externalNav, leftSelectables, rightSelectables, onLeft: true, 1);
		SetBranchNodesNavigation(externalNav, rightSelectables, leftSelectables, onLeft: false, -1);
		// Navigation is a struct, so these three are independent copies that start from the
		// external targets.
		UnityEngine.UI.Navigation battleNav = externalNav;
		UnityEngine.UI.Navigation centerNav = externalNav;
		UnityEngine.UI.Navigation pactNav = externalNav;
		// Rows match by index. On the left side, pact, center and battle map to indices 0, 1 and
		// 2. On the right side they map one step higher, to 1, 2 and 3.
		if (leftSelectables.Count > 0)
		{
			pactNav.selectOnLeft = leftSelectables.First();
			centerNav.selectOnLeft = leftSelectables.GetValueInRange(1);
			battleNav.selectOnLeft = leftSelectables.GetValueInRange(2);
		}
		if (rightSelectables.Count > 0)
		{
			pactNav.selectOnRight = rightSelectables.GetValueInRange(1);
			centerNav.selectOnRight = rightSelectables.GetValueInRange(2);
			battleNav.selectOnRight = rightSelectables.GetValueInRange(3);
		}
		// The vertical chain runs battle, then center, then pact, and skips the center node when
		// it cannot be navigated.
		if (centerNode.SelectableUI.CanBeNavigated())
		{
			battleNav.selectOnDown = centerNode.SelectableUI;
			centerNav.selectOnUp = battleNode.SelectableUI;
			if (pactNode.SelectableUI.CanBeNavigated())
			{
				centerNav.selectOnDown = pactNode.SelectableUI;
				pactNav.selectOnUp = centerNode.SelectableUI;
			}
		}
		else if (pactNode.SelectableUI.CanBeNavigated())
		{
			battleNav.selectOnDown = pactNode.SelectableUI;
			pactNav.selectOnUp = battleNode.SelectableUI;
		}
		battleNode.SelectableUI.SetNavigation(battleNav);
		centerNode.SelectableUI.SetNavigation(centerNav);
		pactNode.SelectableUI.SetNavigation(pactNav);
		// The final section's single selectable receives only the external navigation.
		if (finalTrack.activeSelf)
		{
			UnityEngine.UI.Selectable finalSelectable = finalTrack.GetComponentInChildren<UnityEngine.UI.Selectable>();
			if (finalSelectable)
			{
				finalSelectable.navigation = externalNav;
			}
		}
	}

	/// <summary>
	/// For each node, down goes to the previous index and up goes to the next index, or to the
	/// battle node from the last one. Index 0 keeps the external down target.
	/// </summary>
	private void SetBranchNodesNavigation(UnityEngine.UI.Navigation externalNav, List<UnityEngine.UI.Selectable> currentNodes, List<UnityEngine.UI.Selectable> otherNodes, bool onLeft, int offset)
	{
		for (int i = 0; i < currentNodes.Count; i++)
		{
			UnityEngine.UI.Navigation nav = externalNav;
			if (currentNodes.HasIndex(i - 1))
			{
				nav.selectOnDown = currentNodes[i - 1];
			}
			nav.selectOnUp = (currentNodes.HasIndex(i + 1) ? currentNodes[i + 1] : battleNode.SelectableUI);
			// This is the fallback side target: the battle node for the left branch, or the first
			// opposite node for the right branch.
			UnityEngine.UI.Selectable sideTarget = ((offset > 0) ? battleNode.SelectableUI : otherNodes.FirstOrDefault());
			// Left index 0 and right indices 0 and 1 count as near the pact node. For example,
			// right index 1 with a navigable pact node links left to the pact node.
			bool isNearPact = i == 0 || (i == 1 && offset < 0);
			bool pactNavigable = pactNode.SelectableUI.CanBeNavigated();
			bool usePact = pactNavigable;
			if (usePact)
			{
				// The pact node is also used from any row when the center node cannot be
				// navigated.
				usePact = isNearPact || !centerNode.SelectableUI.CanBeNavigated();
			}
			if (usePact)
			{
				sideTarget = pactNode.SelectableUI;
			}
			else if (centerNode.SelectableUI.CanBeNavigated())
			{
				sideTarget = centerNode.SelectableUI;
			}
			else if (otherNodes.HasIndex(i + offset))
			{
				sideTarget = otherNodes[i + offset];
			}
			if (onLeft)
			{
				nav.selectOnRight = sideTarget;
			}
			else
			{
				nav.selectOnLeft = sideTarget;
			}
			currentNodes[i].navigation = nav;
		}
	}
}
