/*
 * Shows relics a page at a time in a grid whose page size follows the rect's width. A size change
 * only stores the new per-page count and sets a flag, and the next Update rebuilds the icons
 * through Refresh. The up and down arrows, reached through ApplyScreenInput, change the page and
 * then restore selection by slot index, since Refresh replaces the icon list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Loading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class PaginatedRelicCollectionUI : RelicCollectionUI {
	[Space]
	[SerializeField] GameObject paginationRoot;

	[SerializeField] GameUISelectableButton upArrow;
	[SerializeField] GameUISelectableButton downArrow;
	[SerializeField] BidirectionalButtonHint buttonHint;

	/// <summary>
	/// Zero-based page. Refresh clamps it to the existing pages and resets it to 0 when everything
	/// fits on one page.
	/// </summary>
	int currentPage;

	int relicsPerPage;
	bool needsRefresh;

	/// <summary>
	/// Example: 7 relics at 3 per page give ceil(2.33) = 3 pages.
	/// </summary>
	int totalPages => Mathf.CeilToInt((float)relics.Count / relicsPerPage);

	protected override RelicIconUI GetFirstVisibleRelic() {
		// Takes the icon at the current page's first relic index and returns it only if it exists
		// and is active, otherwise null.
		RelicIconUI firstRelic = IEnumerableUtility.GetValueOrDefault(relicIcons, GetFirstIndexOnPage());

		if (firstRelic && firstRelic.gameObject.activeSelf) {
			return firstRelic;
		}

		return null;
	}

	public RectTransform GetFirstVisibleTransform() => GetFirstVisibleRelic()?.transform as RectTransform;

	private void OnRectTransformDimensionsChange() {
		if (!gameObject) {
			return;
		}

		rectTransform ??= GetComponent<RectTransform>();
		gridLayoutGroup ??= GetComponent<GridLayoutGroup>();

		// One spacing is added first, since n cells need only n-1 gaps, and then the count is
		// floored, so a partly fitting cell is never shown. Example: width 330, cell 100, spacing
		// 10 gives (330+10)/110 = 3.09, so 3 per page.
		float width = rectTransform.rect.width + gridLayoutGroup.spacing.x;
		float cellWidth = gridLayoutGroup.cellSize.x + gridLayoutGroup.spacing.x;

		int grid = Mathf.FloorToInt(width / cellWidth);

		// Only a changed count marks the grid stale, so repeated resize callbacks with the same
		// result cause no rebuild.
		if (grid != relicsPerPage) {
			relicsPerPage = grid;
			needsRefresh = true;
		}
	}

	private void Update() {
		if (needsRefresh) {
			Refresh();
		}
	}

	protected override void Refresh() {
		// Only the first GetAdjustedDisplayCount relics are used, and the arrows show only when
		// those exceed one page.
		var adjustedRelics = relics.Take(GetAdjustedDisplayCount(relics.Count));
		bool requiresPagination = adjustedRelics.Count() > relicsPerPage;
		paginationRoot.gameObject.SetActive(requiresPagination);

		if (requiresPagination) {
			currentPage = Mathf.Clamp(currentPage, 0, Mathf.Max(0, totalPages - 1));
			// Example: with 7 relics at 3 per page, page 2 skips 6 and takes 3, leaving one relic.
			adjustedRelics = adjustedRelics.Skip(relicsPerPage * currentPage).Take(relicsPerPage);

			upArrow.interactable = currentPage > 0;
			downArrow.interactable = currentPage < totalPages - 1;

			buttonHint.EnableDirections(upArrow.interactable, downArrow.interactable);
		}
		else {
			currentPage = 0;
		}

		// The icon list is rebuilt from this page's relics alone, so icon indices count from the
		// page start.
		relicIcons = GameObjectUtil.PopulateViewList<RelicState, RelicIconUI>(this, adjustedRelics.ToList(), true, SelectablesCollection);
		ApplyStatusEffectManagerToRelicIcons();

		bool isInBattle = false;

		if (saveManager != null) {
			isInBattle = saveManager.IsInBattle();
		}

		RefreshConditionLabels(isInBattle);
		RefreshVisibility();

		needsRefresh = false;
	}

	protected override int GetFinalIndexInGrid() {
		// Counts the relics on the current page, clamped to 0..relicsPerPage. For example, 7
		// relics at 3 per page on page 2 give 7 - 6 = 1.
		return Mathf.Clamp(GetAdjustedDisplayCount(relics.Count) - relicsPerPage * currentPage, 0, relicsPerPage);
	}

	int GetFirstIndexOnPage() {
		return relicsPerPage * currentPage;
	}

	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID, bool hudHasNavigationFocus) {
		bool targetingArrows = triggeredUI != null && (triggeredUI.IsGameUIComponent(upArrow) || triggeredUI.IsGameUIComponent(downArrow));

		// The arrows react only while the HUD holds navigation focus or the input came from an
		// arrow itself.
		if (hudHasNavigationFocus || targetingArrows) {
			if (upArrow.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
				AdjustPage(-1);
				return true;
			}

			if (downArrow.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
				AdjustPage(1);
				return true;
			}

			// When neither arrow triggered but the mapping is one of their click mappings, the
			// press still returns true while pagination is visible.
			if (paginationRoot.activeSelf && (triggeredMappingID == upArrow.GetOnClickedMappingID() || triggeredMappingID == downArrow.GetOnClickedMappingID())) {
				return true;
			}
		}

		return false;
	}

	bool AdjustPage(int adjustment) {
		// Steps outside the page range change nothing and return false.
		if (CoreUtil.INRANGE(currentPage + adjustment, 0, totalPages - 1)) {
			// The selected slot is read before Refresh, because Refresh replaces relicIcons and
			// the old slot must be mapped onto the new icons.
			int currentSelectionIndex = TryFindCurrentSelectionIndex();

			currentPage += adjustment;
			Refresh();

			ReestablishSelection(currentSelectionIndex);
			return true;
		}

		return false;
	}

	public void SetPage(int page) {
		if (CoreUtil.INRANGE(page, 0, totalPages - 1)) {
			currentPage = page;
			Refresh();
		}
	}

	int TryFindCurrentSelectionIndex() {
		for (int i = 0; i < relicIcons.Count; i++) {
			if (relicIcons[i].TryGetComponent(out GameUISelectableWithNavigation selectable) && selectable.IsCurrentlySelected()) {
				return i;
			}
		}

		return -1;
	}

	void ReestablishSelection(int previousSelectionIndex) {
		if (InputManager.Inst == null) {
			return;
		}

		GameUISelectableWithNavigation escapeSelectable = null;

		if (previousSelectionIndex >= 0) {
			// First check index, then fallback in case there are fewer items
			if (previousSelectionIndex < relicIcons.Count && relicIcons[previousSelectionIndex] != null && relicIcons[previousSelectionIndex].isActiveAndEnabled &&
			    relicIcons[previousSelectionIndex].TryGetComponent(out escapeSelectable)) {
				InputManager.Inst.DeselectedEventSystemGameObject();
				escapeSelectable.Select();
			}
			else if (relicIcons.Count > 0) {
				// Falls back to the last active icon, scanning from the end. For example, if slot
				// 2 was selected and the new page holds one relic, the scan lands on slot 0.
				for (int i = relicIcons.Count - 1; i >= 0; i--) {
					if (relicIcons[i] != null && relicIcons[i].isActiveAndEnabled && relicIcons[i].TryGetComponent(out escapeSelectable)) {
						InputManager.Inst.DeselectedEventSystemGameObject();
						escapeSelectable.Select();
						break;
					}
				}
			}
		}
	}
}
