/*
 * Shows a map node's state by switching between three icon objects, with a hover highlight and an
 * optional selection indicator. Complete takes priority over active, and every state change clears
 * the highlight.
 */
using UnityEngine;

public class BattleNodeIcon : MonoBehaviour
{
	[SerializeField]
	private GameObject inactiveIcon;

	[SerializeField]
	private GameObject activeIcon;

	[SerializeField]
	private GameObject completedIcon;

	[SerializeField]
	private GameObject highlight;

	[SerializeField]
	private GameObject selectionIndicator;

	private bool complete;

	private bool active;
	
	private void Awake()
	{
		SetSelected(false);
	}

	public void SetComplete(bool complete)
	{
		this.complete = complete;
		Refresh();
	}

	public void SetState(bool enabled)
	{
		active = enabled;
		Refresh();
	}

	private void Refresh()
	{
		completedIcon.SetActive(complete);
		// Completed wins, so complete=true with active=true shows only the completed icon.
		activeIcon.SetActive(active && !complete);
		inactiveIcon.SetActive(!active && !complete);
		highlight.SetActive(value: false);
	}

	public void SetHovered(bool hovered)
	{
		highlight.SetActive(hovered);
	}

	public void SetSelected(bool selected)
	{
		GameObjectUtil.OrNull(selectionIndicator)?.SetActive(selected);
	}
}
