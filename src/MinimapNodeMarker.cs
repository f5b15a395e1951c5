/*
 * Minimap marker bound to one map node. Set shows it, swaps in the node's minimap icon when there
 * is one, and keeps the node so RefreshLocalizedContent can refill the label and tooltip body.
 * Null data, or Clear, hides the marker.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class MinimapNodeMarker : MonoBehaviour, IDataView<MapNodeData>
{
	[SerializeField, AssertNotNull] private Image icon;
	[SerializeField, AssertNotNull] private TextMeshProUGUI label;
	[SerializeField, AssertNotNull] private TooltipProviderComponent tooltipProvider;
	[SerializeField, AssertNotNull] private GameUISelectableWithNavigation selectableUI;

	private MapNodeData mapNodeData;

	public GameUISelectableWithNavigation SelectableUI => selectableUI;
	
	public void Set(MapNodeData data, int index = 0)
	{
		if (data == null)
		{
			Clear();
			return;
		}

		gameObject.SetActive(true);

		this.mapNodeData = data;
		
		// A null minimap icon leaves the Image's current sprite in place, even one left over from
		// a node shown earlier.
		if(data.GetMinimapIcon() != null)
		{
			icon.sprite = data.GetMinimapIcon();
		}

		RefreshLocalizedContent();
	}

	public void RefreshLocalizedContent()
	{
		if (mapNodeData != null)
		{
			label.SetTextSafe(mapNodeData.GetTooltipTitle());
			tooltipProvider.SetTooltipLocalized(null, mapNodeData.GetTooltipBody());
		}
	}

	public void Clear()
	{
		gameObject.SetActive(false);

		mapNodeData = null;
	}
}
