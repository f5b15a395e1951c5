/*
 * Compendium page for choosing the mastery card frame. Every frame type except None is listed and
 * split into pages of optionsPerPage tiles. Each page refresh rebuilds the tile views and marks
 * the frame stored in the metagame save. Clicking a tile or the no-mastery button writes that
 * choice to the save and refreshes the marks, and navigation input can turn the page only from an
 * edge tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class CompendiumSectionCardFrames : PaginatedCompendiumSection
{
	[SerializeField]
	[AssertNotNull]
	private GridLayoutGroup optionsLayout;

	[SerializeField]
	[AssertNotNull]
	private GameUISelectableButton noMasteryFrameButton;

	[SerializeField]
	[AssertNotNull]
	private TMPro.TextMeshProUGUI noMasteryFrameButtonLabel;

	[Space]
	[SerializeField]
	private int optionsPerPage = 4;

	[SerializeField]
	[LocalizedTextKey(true)]
	private string disableMasteryButtonKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(true)]
	private string masteryDisabledKey = string.Empty;

	/// <summary>
	/// Filled once in InitializeImpl; every page slice and index lookup reads from it.
	/// </summary>
	private List<MasteryFrameType> frameTypes = new List<MasteryFrameType>();
	/// <summary>
	/// Holds the views for the current page only and is rebuilt on each RefreshPage.
	/// </summary>
	private List<CardFrameOptionUI> cardFrameOptionUIs = new List<CardFrameOptionUI>();

	/// <summary>
	/// Rounds up so that a partial last page still counts, e.g. 9 frames at 4 per page gives 3
	/// pages. optionsPerPage must be positive because it is the divisor.
	/// </summary>
	protected override int PageCount => frameTypes == null ? 1 : Mathf.CeilToInt((float)frameTypes.Count / optionsPerPage);

	protected override void InitializeImpl()
	{
		// Enumerate all valid mastery frames (excluding MasteryFrameType.None)
		frameTypes = Enum.GetValues(typeof(MasteryFrameType))
			.Cast<MasteryFrameType>()
			.Where(t => t != MasteryFrameType.None)
			.ToList();
	}

	// Set the initial page so the active frame is on screen when the compendium opens
	protected override int GetInitialPage()
	{
		if (metagameSave != null && !frameTypes.IsNullOrEmpty())
		{
			MasteryFrameType activeType = metagameSave.GetActiveMasteryFrameType();
			int activeIndex = frameTypes.IndexOf(activeType);
			// Integer division maps the list position to its page, e.g. index 5 at 4 per page is
			// page 1. When the active frame is None, IndexOf gives -1, which truncates to page 0.
			return activeIndex / optionsPerPage;
		}
		return 0;
	}

	protected override void RefreshPage()
	{
		base.RefreshPage();

		if (saveManager == null)
		{
			return;
		}

		// Slice the current page's frame types
		List<MasteryFrameType> pageFrames = frameTypes
			.Skip(currentPageIndex * optionsPerPage)
			.Take(optionsPerPage)
			.ToList();

		// The returned views replace the previous page's list, so the selection marks are
		// reapplied straight after.
		cardFrameOptionUIs = optionsLayout.PopulateViewList<MasteryFrameType, CardFrameOptionUI, SaveManager>(pageFrames, saveManager);
		RefreshSelectedCardFrame();
	}

	public override bool CanNavigationTurnPage(PageTurnZone.TurnDir dir)
	{
		if (!CanTurnPage(dir) || cardFrameOptionUIs.IsNullOrEmpty())
		{
			return false;
		}

		// Ignore the turn when the selection changed this frame.
		IGameUIComponent currentlySelected = InputManager.Inst.GetSelectedGameUIComponent();
		IGameUIComponent previousSelected = InputManager.Inst.GetSelectedGameUIComponentLastFrame();
		if (currentlySelected != previousSelected)
		{
			return false;
		}

		// Only allow navigation turns when the first or last tile is selected
		int selectedIndex = cardFrameOptionUIs.FindIndex(ui => ui.Button == currentlySelected);
		return (selectedIndex == 0 && dir == PageTurnZone.TurnDir.Left)
			|| (selectedIndex == optionsPerPage - 1 && dir == PageTurnZone.TurnDir.Right);
	}

	public override void TurnPage(int dir)
	{
		base.TurnPage(dir);

		// Auto-select the first or last card frame on page change
		if (InputManager.Inst.currentInputModeUsesNavigation)
		{
			// Turning forward lands on the first tile and turning back lands on the last, which
			// matches the edge the previous page was left from.
			int selectedIndex = dir > 0 ? 0 : optionsPerPage - 1;
			CardFrameOptionUI cardFrameOptionUi = cardFrameOptionUIs.GetValueInRange(selectedIndex);
			GameUISelectableButton selectableButton = cardFrameOptionUi != null ? cardFrameOptionUi.Button : null;

			if (selectableButton != null && selectableButton.CanBeSelected())
			{
				InputManager.Inst.SelectGameUIComponent(selectableButton, allowClearingSelection: true);
			}
		}
	}

	private void SelectFrame(MasteryFrameType frame)
	{
		if (metagameSave == null)
		{
			return;
		}

		metagameSave.SetActiveMasteryFrameType(frame);
		RefreshSelectedCardFrame();
	}

	private void RefreshSelectedCardFrame()
	{
		if (metagameSave == null)
		{
			return;
		}

		if (!cardFrameOptionUIs.IsNullOrEmpty())
		{
			// Falls back to the first tile when the active frame is not on this page, so
			// navigation still has a default target.
			IGameUIComponent defaultSelected = cardFrameOptionUIs[0].Button;
			MasteryFrameType activeType = metagameSave.GetActiveMasteryFrameType();
			foreach (CardFrameOptionUI option in cardFrameOptionUIs)
			{
				bool isSelected = option.FrameType == activeType;
				option.SetSelected(isSelected);
				if (isSelected)
				{
					defaultSelected = option.Button;
				}
			}

			mainNavLayer.SetDefaultGameSelectable(defaultSelected);
		}

		if (noMasteryFrameButton)
		{
			// While no frame is active, the button shows the disabled label and cannot be pressed
			// again.
			bool noMasteryActive = metagameSave.GetActiveMasteryFrameType() == MasteryFrameType.None;
			noMasteryFrameButtonLabel.SetTextSafe((noMasteryActive ? masteryDisabledKey : disableMasteryButtonKey).Localize());
			noMasteryFrameButton.interactable = !noMasteryActive;
		}
	}

	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// Checked first. A press on this button stores None as the active frame and consumes the
		// input.
		if (noMasteryFrameButton && noMasteryFrameButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false))
		{
			SelectFrame(MasteryFrameType.None);
			return true;
		}

		if (InputHelper.IsClickInput(triggeredMappingID, mapping) && triggeredUI != null)
		{
			CardFrameOptionUI clickedUi = triggeredUI.GetUISubComponent<CardFrameOptionUI>();
			// None is excluded so that a tile click picks only a real frame. The click sound plays
			// before the save is updated.
			if (clickedUi != null && clickedUi.FrameType != MasteryFrameType.None)
			{
				SoundManager.PlayButtonActivatedSfxSignal.Dispatch(triggeredUI);
				SelectFrame(clickedUi.FrameType);
				return true;
			}
		}

		switch (triggeredMappingID)
		{
			// Hover enter and exit change only the tile's hover look and consume the input when
			// the pointer is over a frame tile. Any other input falls through to the base section.
			case InputManager.Controls.PointerEnter:
			{
				CardFrameOptionUI hoveredUi = triggeredUI != null ? triggeredUI.GetUISubComponent<CardFrameOptionUI>() : null;
				if (hoveredUi != null)
				{
					hoveredUi.SetHovered(true);
					return true;
				}
				break;
			}
			case InputManager.Controls.PointerExit:
			{
				CardFrameOptionUI exitedUi = triggeredUI != null ? triggeredUI.GetUISubComponent<CardFrameOptionUI>() : null;
				if (exitedUi != null)
				{
					exitedUi.SetHovered(false);
					return true;
				}
				break;
			}
		}

		return base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
	}
}
