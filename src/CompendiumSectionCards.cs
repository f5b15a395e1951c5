/*
 * Shows the compendium's card grid one page at a time. InitializeImpl builds and sorts the full
 * card list once, HandleFilterChanged narrows it into filteredCards, and each RefreshPage restarts
 * the LoadFilteredAssets coroutine. That coroutine waits for the page's discovered-card assets,
 * then spawns pooled card or locked-card UIs into the layout. ApplyScreenInput moves
 * focusedCardUIIndex through the grid by row and column, and TurnPage carries the focused row over
 * to the next page. cardToSelectAfterTurningPage passes the cell to select from Open or TurnPage
 * to the coroutine, which resets it to -1 once the page is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Loading;

public sealed class CompendiumSectionCards : PaginatedCompendiumSection
{
	[Space]

	[SerializeField]
	private int cardsPerPage;

	[SerializeField]
	private int rowCount = 2;

	[SerializeField, AssertNotNull]
	private FilterToolbar filterToolbar;

	[SerializeField, AssertNotNull]
	private FocusableNavigationLayer sidebarNavLayer;

	[SerializeField, AssertNotNull]
	private CardUI cardPrefab;

	[SerializeField, AssertNotNull]
	private RectTransform cardRoot;

	[SerializeField, AssertNotNull]
	private LayoutGroupReplacementElement cardLayoutGroup;

	[SerializeField, AssertNotNull]
	private LockedCardUI lockedCardUI;

	[SerializeField, AssertNotNull]
	private Spinner loadingSpinner;

	/// <summary>
	/// Handle of the running LoadFilteredAssets; IsLoading checks it to block grid moves and
	/// previews while a page is being built.
	/// </summary>
	private CoroutineController loadingCoroutine;

	/// <summary>
	/// Every card the compendium can show, sorted once; RefreshLockedCards clears it so the next
	/// InitializeImpl rebuilds it.
	/// </summary>
	private List<CardState> allCards = new List<CardState>();
	/// <summary>
	/// Cards from allCards that pass the toolbar filter, kept in allCards order; each page is a
	/// slice of this list.
	/// </summary>
	private List<CardState> filteredCards = new List<CardState>();
	/// <summary>
	/// Previous filter result, compared with the new one in HandleFilterChanged to decide whether
	/// to jump back to the first page.
	/// </summary>
	private List<CardState> cachedFilteredCards = new List<CardState>();
	private AllGameData allGameData;
	private ObjectPoolPrefabs<LockedCardUI> lockedCardUIPool;
	private readonly CardPoolUtility cardUIPool = new CardPoolUtility();
	/// <summary>
	/// Selectables of the current page in spawn order, so an index is a grid cell: row = index /
	/// ColumnCount, column = index % ColumnCount.
	/// </summary>
	private readonly List<IGameUIComponent> cardSelectableUIs = new List<IGameUIComponent>();
	private CardUI focusedCardUI;
	/// <summary>
	/// Index into cardSelectableUIs of the card under pointer or navigation focus, -1 when none;
	/// PointerEnter sets it and PointerExit clears it.
	/// </summary>
	private int focusedCardUIIndex = -1;
	/// <summary>
	/// Cell to select once the next page finishes loading, -1 for none.
	/// </summary>
	private int cardToSelectAfterTurningPage = -1;

	private int ColumnCount => cardsPerPage / rowCount;
	
	protected override void OnDestroy()
	{
		base.OnDestroy();

		cardUIPool.DestroyAllCardUIs();
	}

	/// <summary>
	/// Ceiling of filtered count over cardsPerPage, e.g. 23 cards at 10 per page gives 3 pages; an
	/// empty filter still reports one page, so the label reads 1 of 1.
	/// </summary>
	protected override int PageCount => (filteredCards.Count > 0) ? Mathf.CeilToInt((float)filteredCards.Count / cardsPerPage) : 1;

	public override void Open(bool openedFromGameplay)
	{
		// Selects the first cell when the opening page has loaded; the stop keeps an earlier load
		// from running on beside the one base.Open starts through RefreshPage.
		cardToSelectAfterTurningPage = 0;
		StopLoadingFilteredAssets();
		base.Open(openedFromGameplay);
		filterToolbar.filterChangedSignal.AddListener(HandleFilterChanged);
	}
	
	protected override void InitializeImpl()
	{
		// Without a save manager there is no card data, so the lists are left as they were.
		if (saveManager == null)
		{
			return;
		}
		
		allGameData = saveManager.GetAllGameData();
		cachedFilteredCards.Clear();
		filteredCards.Clear();

		filterToolbar.InitializeForCards(allGameData, saveManager);
		filterToolbar.Reset();

		// Class IDs in balance-data order group the sort below; cards with an empty linked class
		// ID sort after every class, while an ID not in the list gets -1 from IndexOf and sorts
		// before them.
		List<string> classIDOrder = allGameData.GetBalanceData().GetClassDatas().Select(cd => cd.GetID()).ToList();
		classIDOrder.Add("");

		// Built only when empty, on first initialize or after RefreshLockedCards, so reopening
		// keeps the earlier sort and filter.
		if (allCards.Count == 0)
		{
			List<CardData> cardDatas = allGameData.CollectAllAccessibleCardDatas();

			// Keeps classless cards, non-crew launch clan cards, cards of a DLC clan whose DLC is
			// installed, and crew cards once the crew feature is unlocked; any other class card is
			// dropped.
			cardDatas = cardDatas.Where(cardData =>
			{
				ClassData linkedClass = cardData.GetLinkedClass();
				if (linkedClass == null)
				{
					return true;
				}
				
				// In the compendium, player clan and computer cards should only be visible if crew unlocked
				bool isCrew = linkedClass.IsCrew();
				bool isLaunchClan = linkedClass.IsLaunchClan();
				if (!isCrew && isLaunchClan)
				{
					return true;
				}
				// Cards from Railforged clans should show if the DLC is installed
				if (linkedClass.GetRequiredDlc() == DLC.Railforged && saveManager.IsDlcInstalled(DLC.Railforged))
				{
					return true;
				}
				
				bool isCrewUnlocked = saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew);
				return isCrew && isCrewUnlocked;
			}).ToList();

			// Log suppression covers only the sort and CardState construction, and is restored
			// right after.
			AssetLoadingManager.SuppressLogs = true;
			// Discovered cards come first, then by class order, champions first within a class,
			// then by cost with the consume-remaining-energy cost type first at equal cost, then
			// by name; cards whose required DLC is not installed are removed afterwards.
			allCards = cardDatas.OrderByDescending(c => IsCardUnlockedAndDiscovered(c))
				.ThenBy(c => classIDOrder.IndexOf(c.GetLinkedClassID()))
				.ThenByDescending(c => 
				{
					CharacterData characterData = c.GetSpawnCharacterData();
					return characterData != null && characterData.IsChampion();
				})
				.ThenBy(c => c.GetCost())
				.ThenByDescending(c => c.GetCostType() == CardData.CostType.ConsumeRemainingEnergy)
				.ThenBy(c => c.Cheat_GetNameEnglish())
				.Where(c => saveManager.IsDlcInstalled(c.GetRequiredDLC()))
				.Select(cardData => new CardState(cardData, saveManager, true)).ToList();
			AssetLoadingManager.SuppressLogs = false;
		}
		
		// An existing filter result survives reinitialization; only an empty list is refilled with
		// every card, so a filter that matched nothing is also replaced until the filter next
		// changes.
		filteredCards = (filteredCards.Count > 0) ? filteredCards : new List<CardState>(allCards);
		cachedFilteredCards = (cachedFilteredCards.Count > 0) ? cachedFilteredCards : new List<CardState>(allCards);

		// The callback handed to the pool enables a card UI's ToggleObjectOnSelect child, found
		// even when inactive.
		cardUIPool.InitCardPool(cardPrefab, cardUI =>
		{
			ToggleObjectOnSelect toggleObjectOnSelect = cardUI.GetComponentInChildren<ToggleObjectOnSelect>(true);
			if (toggleObjectOnSelect)
			{
				toggleObjectOnSelect.enabled = true;
			}
		}, cardLayoutGroup.transform, (uint)cardsPerPage, 1);

		// The locked-card pool is created once and reused across initializations.
		if (lockedCardUIPool == null)
		{
			lockedCardUIPool = new ObjectPoolPrefabs<LockedCardUI>(lockedCardUI, cardLayoutGroup.transform,
				(uint)cardsPerPage, 1);
		}
		// lockedCardUI is the pool's prefab, so the scene instance itself is hidden.
		lockedCardUI.gameObject.SetActive(false);
		// A newly discovered card clears allCards, so the next initialize re-sorts it among the
		// discovered.
		metagameSave?.CardDiscoveredSignal.AddListener(RefreshLockedCards);
	}

	public override void RemoveListeners()
	{
		base.RemoveListeners();
		metagameSave?.CardDiscoveredSignal.RemoveListener(RefreshLockedCards);
		filterToolbar.filterChangedSignal.RemoveListener(HandleFilterChanged);
	}
	
	public void RefreshLockedCards()
	{
		allCards.Clear();
	}

	/// <summary>
	/// Moves focus by whole rows; the target is clamped to the page and counts only on another row.
	/// With 5 columns and 7 cards, Down from 4 clamps 9 to 6 and moves, while Down from 6 stays on
	/// row 1 and returns false, leaving the input unhandled.
	/// </summary>
	private bool AdjustFocusedRow(int rowAdjustment)
	{
		if (focusedCardUIIndex > -1 && !IsLoading())
		{
			int currentRow = focusedCardUIIndex / ColumnCount;
			int rowIndexAdjustment = rowAdjustment * ColumnCount;
			int newIndex = Mathf.Clamp(focusedCardUIIndex + rowIndexAdjustment, 0, cardSelectableUIs.Count-1);
			if (newIndex / ColumnCount != currentRow)
			{
				SelectCardUIAtIndex(newIndex);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Moves one step within the row. Left from index 0 gives -1, which divides to row 0 in C#, so
	/// the HasIndex check is what stops it at the first cell.
	/// </summary>
	private bool AdjustFocusedColumn(int columnAdjustment)
	{
		if (focusedCardUIIndex > -1 && !IsLoading())
		{
			int currentRow = focusedCardUIIndex / ColumnCount;
			int newIndex = focusedCardUIIndex + columnAdjustment;
			int newRow = newIndex / ColumnCount;
			if (cardSelectableUIs.HasIndex(newIndex) && newRow == currentRow)
			{
				SelectCardUIAtIndex(newIndex);
				return true;
			}
		}
		return false;
	}
	
	public override void Close()
	{
		base.Close();
		
		// Detaches the filter listener and leaves the sidebar, so a closed section reacts to
		// neither.
		filterToolbar.filterChangedSignal.RemoveListener(HandleFilterChanged);
		sidebarNavLayer.SetFocused(false);
		
		// Stops any page load and drops the focus visuals and examine cursor.
		StopLoadingFilteredAssets();
		ResetFocusedCard();
	}
	
	/// <summary>
	/// Moves focus visuals, tooltip and examine cursor to cardUI; a null cardUI just clears the
	/// current focus.
	/// </summary>
	private void UpdateFocusedCard(CardUI cardUI)
	{
		// Early out if this card already has focus
		if (cardUI == focusedCardUI)
		{
			return;
		}

		// Reset the scale of the previously focused card
		ResetFocusedCard();
		
		if (cardUI != null)
		{
			UIScreen.FocusCardInLayoutGroup(cardUI, cardLayoutGroup, CardTooltipContainer.LoreTooltipSetting.Always, skipTooltipDelay: true);
			InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Examine);
			focusedCardUI = cardUI;
		}
	}

	private void ResetFocusedCard()
	{
		if (focusedCardUI != null)
		{
			focusedCardUI.ResetFocus();
			focusedCardUI.ResetFocusedScale();
			focusedCardUI = null;
			InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Default);
		}
	}

	private void HandleFilterChanged()
	{
		// Skips while the card list has not been built.
		if (saveManager == null || allCards.Count <= 0)
		{
			return;
		}
		
		// See if the new filter changes, and if it does, reset the card grid
		cachedFilteredCards.Clear();
		cachedFilteredCards.AddRange(filteredCards);

		filteredCards.Clear();
		foreach (CardState card in allCards)
		{
			if (filterToolbar.FilterCard(card, saveManager))
			{
				filteredCards.Add(card);
			}
		}

		// Only a different result resets to the first page; an unchanged list keeps the current
		// page.
		if (!filteredCards.SequenceEqual(cachedFilteredCards))
		{
			currentPageIndex = 0;
		}
		
		// Rebuilds the page and tells listeners the page count may have changed.
		RefreshPage();
		PageCountChangedSignal.Dispatch();
	}
	
	protected override void RefreshPage()
	{
		// rebuild pagination first, then try to load
		base.RefreshPage();
		
		// Unity cannot start a coroutine on an inactive object, so loading waits for the next
		// RefreshPage.
		if (!GameObjectUtil.IsDestroyedOrInactive(this))
		{
			StartLoadingFilteredAssets();
		}
	}

	private bool IsLoading()
	{
		return loadingCoroutine != null && loadingCoroutine.IsRunning();
	}
	
	private void StartLoadingFilteredAssets()
	{
		// Only one page load runs at a time; a new refresh cancels the previous one.
		StopLoadingFilteredAssets();
		loadingCoroutine = this.StartCoroutineController(LoadFilteredAssets());
	}
	
	private void StopLoadingFilteredAssets()
	{
		loadingCoroutine?.Stop();
	}
	
	/// <summary>
	/// Clears every pooled card and locked card, then spawns the current page. Page 2 at 10 per
	/// page with 23 filtered cards gives firstIndex 20 and numCards 3. Only discovered cards need
	/// loaded assets, and the loading-screen task runs while this waits.
	/// </summary>
	private IEnumerator LoadFilteredAssets()
	{
		if (assetLoadingManager == null) yield break;
		if (allGameData == null) yield break;
		if (compendiumScreen == null) yield break;
		
		loadingSpinner.Toggle(true);
		
		cardUIPool.DespawnAllCardUIs(true);
		lockedCardUIPool?.ToList().ForEach(ui =>
		{
			ui.Clear();
		});
		lockedCardUIPool?.ReleaseAll();

		cardLayoutGroup.EnableLayoutGroup();
		
		int firstIndex = currentPageIndex * cardsPerPage;
		int numCards = Mathf.Min(cardsPerPage, filteredCards.Count - firstIndex);
	
		Log.Info(LogGroups.Compendium, $"Showing cards {firstIndex}-{firstIndex + numCards - 1} with filters: {filterToolbar.GetFilterString()}");

		List<CardState> cardStates = filteredCards.GetRange(firstIndex, numCards);
		
		List<CardData> cardDatas = new List<CardData>();
		List<CardData> unlockedCardDatas = new List<CardData>();
		foreach (CardState cardState in cardStates)
		{
			CardData cardData = allGameData.FindCardData(cardState.GetCardDataID());
			if (cardData != null)
			{
				cardDatas.Add(cardData);
				if (IsCardUnlockedAndDiscovered(cardData))
				{
					unlockedCardDatas.Add(cardData);
				}
			}
		}

		// If any unlocked cards are not loaded, start loading them with the loading screen
		if (!assetLoadingManager.AreAllLoaded(unlockedCardDatas))
		{
			LoadingScreen.AddTask(new LoadCardsForCompendium(unlockedCardDatas));
			yield return new WaitUntil(() => assetLoadingManager.AreAllLoaded(unlockedCardDatas));
		}
		loadingSpinner.Toggle(false);
		
		// The section may have been closed while waiting, so nothing is spawned.
		if (GameObjectUtil.IsDestroyedOrInactive(this))
			yield break;
		
		// Spawns in slice order, so cardSelectableUIs indexes match grid cells.
		cardSelectableUIs.Clear();
		for (int i = 0; i < numCards; ++i)
		{
			IGameUIComponent selectableUI = SpawnCard(cardStates[i], cardDatas[i], i, out var _);
			if (selectableUI != null)
			{
				cardSelectableUIs.Add(selectableUI);

				if (selectableUI is IGameUISelectableCommon selectableCommonUI)
				{
					selectableCommonUI.ClearCachedNavigation();
					// Explicit navigation with no targets stops Unity's automatic navigation
					// between cards; focus moves only through ApplyScreenInput.
					selectableCommonUI.GetSelectable().navigation = new Navigation
					{
						mode = Navigation.Mode.Explicit,
					};

					// Cards spawned while the main layer is not navigatable start with navigation
					// off.
					if (!compendiumScreen.IsLayerNavigatable(mainNavLayer))
					{
						selectableCommonUI.ToggleNavigation(false);
					}
				}
			}
		}

		IGameUIComponent selectableUIToSelect = cardSelectableUIs.GetValueInRange(cardToSelectAfterTurningPage);
		if (selectableUIToSelect != null)
		{
			// The requested cell also becomes the main layer's default selectable.
			mainNavLayer.SetDefaultGameSelectable(selectableUIToSelect);
		}
		
		// A null from GetValueInRange means no spawned card matches the index, so nothing is
		// selected.
		if (cardToSelectAfterTurningPage != -1 && selectableUIToSelect != null && selectableUIToSelect.CanBeSelected())
		{
			// Rebuilds the layout before selecting, so the card is selected at its final position.
			LayoutRebuilder.ForceRebuildLayoutImmediate(cardRoot);
			InputManager.Inst.SelectGameUIComponent(selectableUIToSelect, true, true);
		}
		
		// Consumed here, so later reloads such as a filter change select nothing.
		cardToSelectAfterTurningPage = -1;
	}

	private bool IsCardUnlockedAndDiscovered(CardData card)
	{
		// With no metagame save, every card counts as locked.
		return metagameSave?.HasDiscoveredCard(card) ?? false;
	}
	
	/// <summary>
	/// Discovered cards get a pooled card UI with refetched assets and localized text; others get a
	/// locked placeholder. Both take sibling index index, so layout order matches the page. Returns
	/// null, and cardUI stays null for locked cards, when data, the save manager or a pooled locked
	/// UI is missing.
	/// </summary>
	private IGameUIComponent SpawnCard(CardState cardState, CardData cardData, int index, out CardUI cardUI)
	{
		cardUI = null;
		if (cardState == null || cardData == null) return null;
		if (saveManager == null) return null;

		if (IsCardUnlockedAndDiscovered(cardData))
		{
			cardState.RefetchAssets(cardData);
			cardState.RefreshCardBodyTextLocalization();

			cardUI = cardUIPool.SpawnCardUI();
			cardUI.SetCardVisibleAndInteractable(true);
			cardUI.SetUIState(CardUI.CardUIState.Screen);
			cardUI.ApplyStateToUI(cardState, null, null, null, null, saveManager, saveManager.GetMastery(cardState), cleanupTweens: true);
			cardUI.transform.SetSiblingIndex(index);
			// On screens wider than 2:1 only the last column puts its tooltip on the right,
			// otherwise the last two do; with 5 columns at 16:9, columns 3 and 4 go right.
			if ((float)Screen.width / Screen.height > 2f)
			{
				cardUI.SetTooltipSide(index % ColumnCount == ColumnCount - 1 ? TooltipSide.Right : TooltipSide.Left);
			}
			else
			{
				cardUI.SetTooltipSide(index % ColumnCount == ColumnCount - 1 || index % ColumnCount == ColumnCount - 2 ? TooltipSide.Right : TooltipSide.Left);
			}

			return cardUI.SelectableUI;
		}

		LockedCardUI lockedUI = lockedCardUIPool?.Retrieve();
		if (lockedUI != null)
		{
			lockedUI.Set(cardData, saveManager.IsItemUnlockedInMetagame(cardData));
			lockedUI.transform.SetSiblingIndex(index);
			return lockedUI.SelectableUI;
		}
		return null;
	}

	public override bool CanNavigationTurnPage(PageTurnZone.TurnDir dir)
	{
		// A navigation page turn needs a page in that direction, plus either a load in progress or
		// focus at the row's edge.
		return this.CanTurnPage(dir) && this.ShouldNavigationTurnPage((int)dir);
	}

	private bool ShouldNavigationTurnPage(int dir)
	{
		// If the pages are loading, we haven't checked them tto see if they are valid for navigation,
		// and so we want to make sure we wait for them to load before continuing navigation
		if (IsLoading())
		{
			return true;
		}
		
		// Turn page if the current card is at the edge of the page
		if (focusedCardUIIndex > -1)
		{
			// With 5 columns, focus at index 9 is column 4, so dir +1 reaches 5 and turns the
			// page, while dir -1 does not.
			int indexInRow = focusedCardUIIndex % ColumnCount;
			if (indexInRow + dir < 0 || indexInRow + dir >= ColumnCount)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Keeps the row across pages: turning forward targets the first column of the same row and
	/// turning back targets the last. With 5 columns, index 7 turning forward targets 5, and the
	/// coroutine selects it once the new page is spawned.
	/// </summary>
	public override void TurnPage(int dir)
	{
		ResetFocusedCard();
		
		// Hide all visible tooltips - CardUI has a bunch of tooltip contained in it that won't
		// be hidden otherwise by the tooltip triggers because the children will get destroyed
		CoreSignals.HideAllTooltips.Dispatch();

		int selectedCardIndex = focusedCardUIIndex;
		
		base.TurnPage(dir);
		
		if (selectedCardIndex > -1)
		{
			int selectedRow = selectedCardIndex / ColumnCount;
			int cardColumn = dir > 0 ? 0 : ColumnCount - 1;
			cardToSelectAfterTurningPage = selectedRow * ColumnCount + cardColumn;
			SelectCardUIAtIndex(Mathf.Clamp(cardToSelectAfterTurningPage, 0, cardSelectableUIs.Count));
		}
	}

	/// <summary>
	/// Selects only in input modes that use navigation, and only an existing cell that accepts
	/// selection.
	/// </summary>
	private void SelectCardUIAtIndex(int index)
	{
		if (InputManager.Inst.currentInputModeUsesNavigation 
			&& cardSelectableUIs.HasIndex(index)
			&& cardSelectableUIs[index].CanBeSelected())
		{
			InputManager.Inst.SelectGameUIComponent(cardSelectableUIs[index], true, false);
		}
	}
	
	public override void SetLayerNavigatable(bool navigatable)
	{
		base.SetLayerNavigatable(navigatable);
		// Making the card layer navigatable turns the toolbar's layer off; turning it off leaves
		// the toolbar unchanged.
		if (navigatable)
		{
			this.filterToolbar.SetLayerNavigatable(false);
		}
	}
			
	public override void DiscoverAllCheat(MetagameSaveData saveData)
	{
		// Marks every card in allCards, which holds only cards that passed the visibility rules
		// and DLC check.
		foreach (CardState cardState in allCards)
		{
			saveData.MarkCardDiscovered(cardState.GetCardDataID());
		}
	}

	/// <summary>
	/// Handles input in priority order: the toolbar first, then the HUD key toggling the sidebar.
	/// While the sidebar has focus, every input is consumed and only close leaves it. The remaining
	/// cases drive the card grid, and false leaves the input unhandled.
	/// </summary>
	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// Delegate to general filter toolbar
		if (filterToolbar.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
		{
			return true;
		}

		if (triggeredMappingID == InputManager.Controls.AccessHud)
		{
			sidebarNavLayer.SetFocused(!sidebarNavLayer.Focused);
			if (sidebarNavLayer.Focused)
			{
				sidebarNavLayer.SetDefaultGameSelectable(filterToolbar.GetDefaultGameUISelectable());
				ResetFocusedCard();
			}
			return true;
		}
		
		if (sidebarNavLayer.Focused)
		{
			if (InputHelper.IsCloseInput(triggeredMappingID))
			{
				sidebarNavLayer.SetFocused(false);
			}
			return true;
		}

		switch (triggeredMappingID)
		{
			case InputManager.Controls.PointerEnter:
			{
				// IndexOf gives -1 for a selectable not on this page.
				focusedCardUIIndex = triggeredUI != null ? cardSelectableUIs.IndexOf(triggeredUI): -1;
				CardUI cardUI = triggeredUI?.GetUISubComponent<CardUI>();
				if (cardUI != null)
				{
					UpdateFocusedCard(cardUI);
					SoundManager.PlaySfxSignal.Dispatch("UI_HighlightVeryLight");
					return true;
				}

				break;
			}
			case InputManager.Controls.PointerExit:
			{
				focusedCardUIIndex = -1;
				CardUI triggeredCardUI = triggeredUI?.GetUISubComponent<CardUI>();
				// For directional input (its exits are the fake pointer exits, of input type None),
				// leaving a card keeps its focus visuals until the next card gets focus.
				if (triggeredCardUI != null && mapping.inputTypeID != InputType.None)
				{
					ResetFocusedCard();
					return true;
				}
				break;
			}
			case InputManager.Controls.Up:
			{
				return AdjustFocusedRow(-1);
			}
			case InputManager.Controls.Down:
			{
				return AdjustFocusedRow(1);
			}
			case InputManager.Controls.Left:
			{
				return AdjustFocusedColumn(-1);
			}
			case InputManager.Controls.Right:
			{
				return AdjustFocusedColumn(1);
			}
			case InputManager.Controls.ShowCardPreview:
			{
				// The preview is built from the focused card UI's state, and focus is dropped once
				// the details screen shows it.
				if (focusedCardUI != null && screenManager != null && !IsLoading())
				{
					screenManager.ShowScreen(ScreenName.CardDetails,
						screen =>
						{
							CardDetailsScreen screenAsCardDetailsScreen = screen as CardDetailsScreen;
							if (screenAsCardDetailsScreen != null)
							{
								screenAsCardDetailsScreen.ShowCard(focusedCardUI.GetCardState(), null, null, null, null);
								ResetFocusedCard();
							}
						});
					return true;
				}
				break;
			}
		}
		return false;
	}
}
