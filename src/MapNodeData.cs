/*
 * Base for every node shown on the map: it holds authored icons, tooltip keys, a selection sound
 * and flags that other code reads, along with virtual hooks that subclasses override to decide
 * whether a node can be triggered, whether it was visited and which rewards it can give.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using LansaLix;
using UnityEngine;

public abstract class MapNodeData : GameData
{
	/// <summary>
	/// Flags combine, e.g. IfFullHealth | IfNoChampion is 6.
	/// </summary>
	[System.Flags]
	public enum SkipCheckSettings
	{
		Always = 1,
		IfFullHealth = 2,
		IfNoChampion = 4,
	}

	[Header("Map Node Data"), SerializeField]
	private Sprite mapIcon;

	[SerializeField]
	private MapNodeIcon mapIconPrefab;

	[SerializeField]
	private Sprite minimapIcon;

	[SerializeField]
	private SkipCheckSettings skipCheckSettings;

	[SerializeField]
	private DLC requiredDlc;

	[SerializeField]
	private bool isBannerNode;

	[SerializeField]
	private bool isSoulSaviorUpgradedNode;

	[Space, SerializeField, LocalizedTextKeyAttribute, UsedImplicitly]
	private string tooltipTitleKey;

	[SerializeField, LocalizedTextKeyAttribute, UsedImplicitly]
	protected string tooltipBodyKey;

	[SerializeField]
	protected bool usePyreHeartHpTooltipKey;

	[SerializeField]
	private string nodeSelectedSfxCue;
	public Sprite GetUIIcon() { return mapIcon; }
	public MapNodeIcon GetMapIconPrefab() { return mapIconPrefab; }
	public Sprite GetMinimapIcon() { return minimapIcon; }
	/// <summary>
	/// A null key gives a null title rather than localizing; subclasses may override both tooltip
	/// getters.
	/// </summary>
	public virtual string GetTooltipTitle() { return tooltipTitleKey?.Localize(); }
	public virtual string GetTooltipBody() { return tooltipBodyKey?.Localize(); }
	public string GetNodeSelectedSfxCue() { return nodeSelectedSfxCue; }
	public SkipCheckSettings GetSkipCheckSettings() { return skipCheckSettings; }
	public List<MapNodeData> GetIgnorableNodes() { return ignoreIfNodesPresent; }
	public DLC GetRequiredDlc() { return requiredDlc; }
	public bool GetIsPyreHeartHp() { return usePyreHeartHpTooltipKey; }
	public bool GetIsBannerNode() { return isBannerNode; }
	public bool GetIsSoulSaviorUpgradedNode() { return isSoulSaviorUpgradedNode; }
	public bool GetUpdateMapIconImmediatelyOnClick() { return updateMapIconImmediatelyOnClick; }
	[SerializeField]
	private bool updateMapIconImmediatelyOnClick;

	[SerializeField]
	private List<MapNodeData> ignoreIfNodesPresent = new List<MapNodeData>();

	/// <summary>
	/// Defaults: not collectable from the map, never triggerable and never visited until a subclass
	/// says otherwise.
	/// </summary>
	public virtual bool CanCollectDirectlyFromMap() { return false; } 
	public virtual bool CanBeTriggered(RewardState.Location location, SaveManager saveManager) { return false; }
	public virtual bool HasBeenVisited(RewardState.Location location, SaveManager saveManager) { return false; }

	/// <summary>
	/// Only plays the selection sound; overrides call base to keep it.
	/// </summary>
	public virtual void TriggerNode(RewardState.Location identifier, SaveManager saveManager, ScreenManager screenManager, System.Action callback = null)
	{
		SoundManager.PlaySfxSignal.Dispatch(nodeSelectedSfxCue);
	}

	/// <summary>
	/// Adds nothing by default.
	/// </summary>
	public virtual void CollectAllPossibleRewardDatas( HashSet<GrantableRewardData> intoSet )
	{ }
}
