/*
 * A soul HUD count that lists the player's soul states as item views in a layout and shows a
 * dropdown and a hint button when any souls exist. SetSoulEquipUI rebuilds the item list and sets
 * downward navigation so that only the last active item stops it. Other members expose the items,
 * button and layout, decide visibility from the top screen, and look up an item's button by its
 * index and a hash of its relic data ID.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LansaLix;
using IEVO.UI.uGUIDirectedNavigation;

public class SoulEquipUI : HudCountUI, IGameUISubComponent
{
	public override RewardType rewardType => RewardType.Soul;
	public SelectablesCollection SelectablesCollection { private get; set; }

	[SerializeField][AssertNotNull]
	private LayoutGroup soulHudItemUILayout = null;
	[SerializeField][AssertNotNull]
	private GameUISelectableButton soulDropdownButton = null;
	[SerializeField][AssertNotNull]
	private GameUIControlMapping hintButton = null;
	private List<SoulHudItemUI> soulHudItems = new List<SoulHudItemUI>();
	
	public void SetSoulEquipUI(IReadOnlyList<SoulState> soulStates, SaveManager saveManager)
	{
		soulHudItems.Clear();


		// The count label and the item layout are both hidden on every call, including when souls
		// exist.
		countLabel.gameObject.SetActive(false);
		soulHudItemUILayout.gameObject.SetActive(false);

		if (soulStates.IsNullOrEmpty() == false)
		{
			soulHudItems = soulHudItemUILayout.PopulateViewList<SoulState, SoulHudItemUI, SaveManager>(soulStates, saveManager, SelectablesCollection);

			for (int i = 0; i < soulHudItems.Count; i++)
			{
				// Each item first gets custom downward navigation; the backward loop then sets
				// None only on the last active item, so with items 0 to 2 active and item 3
				// inactive, item 2 gets None.
				soulHudItems[i].DirectedNavigation.ConfigDown.Type = DirectedNavigationType.Value.Custom;
			}
			for (int i = soulHudItems.Count - 1; i >= 0; i--)
			{
				if (soulHudItems[i].gameObject.activeSelf)
				{
					soulHudItems[i].DirectedNavigation.ConfigDown.Type = DirectedNavigationType.Value.None;
					break;
				}
			}
			soulDropdownButton.gameObject.SetActive(true);
			hintButton.gameObject.SetActive(true);
		}
		else
		{
			soulDropdownButton.gameObject.SetActive(false);
			hintButton.gameObject.SetActive(false);
		}
	}

	public List<SoulHudItemUI> GetSoulHudItems()
	{
		return soulHudItems;
	}

	public GameUISelectableButton GetDropdownButton()
	{
		return soulDropdownButton;
	}

	public LayoutGroup GetSoulHudItemsLayout()
	{
		return soulHudItemUILayout;
	}

	public bool ShouldShowEquipUI(SaveData.GameSequence gameSequence, ScreenManager screenManager)
	{
		var topScreen = screenManager.GetTopScreen();
		// Only the battle intro, region selection and soul savior map screens return true; the
		// game sequence argument does not affect the result.
		switch (topScreen)
		{
			case ScreenName.BattleIntro:
			case ScreenName.RegionSelection:
			case ScreenName.SoulSaviorMap:
				return true;
		}
		return false;
	}

	public bool TryFindSoulUISelectable(byte index, byte hash, out MonoBehaviour result)
	{
		result = null;

		// An index outside the current item list returns false with a null result.
		if (index < 0 || index >= soulHudItems.Count)
		{
			return false;
		}

		var soulHudItem = soulHudItems[index];
		if (soulHudItem == null || soulHudItem.GetSoulState() == null)
		{
			return false;
		}

		// The hash must match the hashed relic data ID of the item at that index, so an index that
		// now points to a different soul is rejected.
		var soulHash = ReplayManager.HashString(soulHudItem.GetSoulState()?.GetRelicDataID() ?? "");
		if (hash != soulHash)
		{
			return false;
		}

		result = soulHudItem.SoulItemButton;
		return result != null;
	}

	public RectTransform GetSoulEquipTutorialRect()
	{
		return gameObject.GetComponent<RectTransform>();
	}
}
