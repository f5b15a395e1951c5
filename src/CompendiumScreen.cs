/*
 * A tabbed logbook screen. Awake indexes child tabs and sections by Section, hides the sections
 * and hooks page-count and page-turn signals, which OnDestroy unhooks. Initialization waits for
 * the save manager, the status effect manager and the asset loader, then hands them to every
 * section. SetSection closes the old section and tab, opens the new ones and refreshes the
 * page-turn zones. ApplyScreenInput routes input in a fixed priority order and ends by consuming
 * it. While checklist changes animate, directional navigation and the default selection are
 * suppressed.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using LansaLix.Loading;
using UnityEngine;

public sealed class CompendiumScreen : UIScreen
{
	public enum Section
	{
		NONE,
		Checklist,
		Cards,
		Enemies,
		Blessings,
		Stats,
		ChampUpgrades,
		CardFrames
	}

	[SerializeField]
	[AssertNotNull]
	private CompendiumSectionChecklist checklistSection;

	[SerializeField]
	[AssertNotNull]
	private GameUISelectableButton backButton;

	[SerializeField]
	[AssertNotNull]
	private GameObject enemiesButtonRoot;

	[SerializeField]
	private List<PageTurnZone> pageTurnZones = new List<PageTurnZone>();

	[SerializeField]
	private List<Section> sectionOrder = new List<Section>();

	private SaveManager saveManager;

	private StatusEffectManager statusEffectManager;

	/// <summary>
	/// Empty until Awake fills it from the children, so the loop in OnDestroy has an array to walk.
	/// </summary>
	private PaginatedCompendiumSection[] paginatedSections = System.Array.Empty<PaginatedCompendiumSection>();

	private readonly Dictionary<Section, CompendiumTab> tabsBySection = new Dictionary<Section, CompendiumTab>();

	private readonly Dictionary<Section, CompendiumSection> pagesBySection = new Dictionary<Section, CompendiumSection>();

	/// <summary>
	/// Starts as NONE, the first enum value, so the first SetSection call for any real section
	/// passes the change check.
	/// </summary>
	private Section currentSection;

	/// <summary>
	/// True while checklist changes animate. GetUISelectableOnLayerChange then returns null and
	/// directional input is swallowed.
	/// </summary>
	private bool isAnimatingChecklistChanges;

	private void Awake()
	{
		CompendiumTab[] tabs = GetComponentsInChildren<CompendiumTab>(includeInactive: true);
		foreach (CompendiumTab compendiumTab in tabs)
		{
			// Keyed by Section, so if two tabs share a section the one found last wins. The same
			// rule applies to sections below.
			tabsBySection[compendiumTab.Section] = compendiumTab;
		}
		CompendiumSection[] sections = GetComponentsInChildren<CompendiumSection>(includeInactive: true);
		foreach (CompendiumSection compendiumSection in sections)
		{
			pagesBySection[compendiumSection.Section] = compendiumSection;
			// Each section starts inactive until SetSection opens the current one.
			compendiumSection.gameObject.SetActive(value: false);
		}
		paginatedSections = GetComponentsInChildren<PaginatedCompendiumSection>(includeInactive: true);
		PaginatedCompendiumSection[] array = paginatedSections;
		foreach (PaginatedCompendiumSection obj in array)
		{
			// A change in page count can change which directions can still turn, so the zones are
			// re-evaluated.
			obj.PageCountChangedSignal.AddListener(RefreshPageTurnZones);
		}
		foreach (PageTurnZone pageTurnZone in pageTurnZones)
		{
			pageTurnZone.pageTurnSignal.AddListener(TurnPage);
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		foreach (PageTurnZone pageTurnZone in pageTurnZones)
		{
			pageTurnZone.pageTurnSignal.RemoveListener(TurnPage);
		}
		PaginatedCompendiumSection[] array = paginatedSections;
		foreach (PaginatedCompendiumSection obj in array)
		{
			obj.PageCountChangedSignal.RemoveListener(RefreshPageTurnZones);
		}
		foreach (CompendiumSection value in pagesBySection.Values)
		{
			value.RemoveListeners();
		}
		// Covers the case where the screen is destroyed while ShowChecklistChanges is still
		// waiting for the loading transition.
		LoadingScreen.TransitionCompleteSignal?.RemoveListener(AnimateChecklistChanges);
	}

	private void PreloadScenes()
	{
		LoadingScreen.AddTask(new PreloadAdditiveScreen(ScreenName.CardDetails));
	}

	public override void SetScreenActive(bool active)
	{
		if (active)
		{
			// forceOpen reopens Checklist even when it is already current, so each activation
			// lands on the checklist.
			SetSection(Section.Checklist, forceOpen: true);
		}
		base.SetScreenActive(active);
	}

	public override ScreenName GetScreenName()
	{
		return ScreenName.Compendium;
	}

	public override Hud.State GetHudState()
	{
		return Hud.State.Hidden;
	}

	public override void NewProviderAvailable(IProvider newProvider)
	{
		base.NewProviderAvailable(newProvider);
		// The card details preload is queued only when this mapping call returns true for the save
		// manager.
		if (DepInjector.MapProvider(newProvider, ref saveManager))
		{
			PreloadScenes();
		}
		DepInjector.MapProvider(newProvider, ref statusEffectManager);
	}

	protected override bool CanInitialize()
	{
		if (base.CanInitialize() && assetLoadingManager != null && saveManager != null)
		{
			return statusEffectManager != null;
		}
		return false;
	}

	protected override void Initialize()
	{
		if (saveManager != null && statusEffectManager != null)
		{
			Log.Info(LogGroups.Gameflow, "Entered Logbook");
			base.Initialize();
			saveManager.UpdateUnlockedMasteryCriteria();
			AppManager.PlayerStatsManager.RefreshFriendStats(shouldBypassNetworkOfflineIndicator: true);
			foreach (KeyValuePair<Section, CompendiumSection> item in pagesBySection)
			{
				item.Value.Initialize(this, screenManager, saveManager, assetLoadingManager, statusEffectManager, soundManager);
			}
		}
	}

	protected override IGameUIComponent GetUISelectableOnLayerChange(bool restorePrevious)
	{
		// Returning null here keeps focus from moving while the checklist animation runs.
		if (isAnimatingChecklistChanges)
		{
			return null;
		}
		return pagesBySection[currentSection].GetDefaultGameUISelectable() ?? base.GetUISelectableOnLayerChange(restorePrevious);
	}

	private bool TryTriggerTab(IGameUIComponent triggeredUI)
	{
		if (triggeredUI != null && triggeredUI.component != null && triggeredUI.component.TryGetComponent<CompendiumTab>(out var component))
		{
			SoundManager.PlaySfxSignal.Dispatch("UI_Logbook_Tab");
			SetSection(component.Section);
			return true;
		}
		return false;
	}

	public void SetSection(Section section, bool forceOpen = false)
	{
		// Calls for the section already open are ignored unless forceOpen is set.
		if (currentSection != section || forceOpen)
		{
			Log.Info(LogGroups.Compendium, $"Opening compendium section {section}");
			if (TryGetCurrentSectionUI(out var oldSectionUI))
			{
				oldSectionUI.Close();
			}
			if (TryGetCurrentTab(out var oldTab))
			{
				oldTab.SetSelected(selected: false);
			}
			currentSection = section;
			// The enemies button root shows only on the Enemies section with this DLC installed,
			// and is hidden on every other section.
			if (currentSection == Section.Enemies && saveManager != null && saveManager.IsDlcInstalled(DLC.Railforged))
			{
				enemiesButtonRoot.SetActive(value: true);
			}
			else
			{
				enemiesButtonRoot.SetActive(value: false);
			}
			if (TryGetCurrentSectionUI(out var newSectionUI))
			{
				newSectionUI.Open(screenManager.IsGameplayScreenActive());
			}
			if (TryGetCurrentTab(out var newTab))
			{
				newTab.SetSelected(selected: true);
			}
			RefreshPageTurnZones();
			// Opening Stats retries the friend-stats fetch if the last attempt failed.
			if (section == Section.Stats && AppManager.PlayerStatsManager.ErrorRetrievingStats)
			{
				AppManager.PlayerStatsManager.RefreshFriendStats(shouldBypassNetworkOfflineIndicator: true);
			}
		}
	}

	private bool TryGetCurrentSectionUI(out CompendiumSection section)
	{
		return pagesBySection.TryGetValue(currentSection, out section);
	}

	private bool TryGetCurrentTab(out CompendiumTab tab)
	{
		return tabsBySection.TryGetValue(currentSection, out tab);
	}

	private void TurnPage(PageTurnZone.TurnDir dir)
	{
		if (CanTurnPageWithinSection(dir) && TryGetCurrentSectionUI(out var section))
		{
			section.TurnPage((int)dir);
			// Turning can change which directions remain possible, so the zones are refreshed
			// after each turn.
			RefreshPageTurnZones();
		}
	}

	/// <summary>
	/// Moves through sectionOrder with wraparound. For [Checklist, Cards, Enemies] with Checklist
	/// current and dir -1, index 0-1=-1 wraps to 2, which is Enemies. If the current section is not
	/// listed, IndexOf gives -1, so +1 lands on the first entry. With an empty list, no wrapped
	/// index is in range, the HasIndex check fails and false is returned, leaving the input
	/// unconsumed.
	/// </summary>
	private bool AdjustSection(int dir)
	{
		int index = sectionOrder.IndexOf(currentSection) + dir;
		if (index < 0)
		{
			index = sectionOrder.Count - 1;
		}
		else if (index >= sectionOrder.Count)
		{
			index = 0;
		}
		if (!sectionOrder.HasIndex(index))
		{
			return false;
		}
		Section section = sectionOrder[index];
		SetSection(section);
		SoundManager.PlaySfxSignal.Dispatch("UI_Logbook_Tab");
		return true;
	}

	private void RefreshPageTurnZones()
	{
		foreach (PageTurnZone pageTurnZone in pageTurnZones)
		{
			pageTurnZone.SetEnabled(CanTurnPageWithinSection(pageTurnZone.direction));
		}
	}

	public override void OnInputModeChanged(InputDeviceType newDeviceID, InputDeviceType previousDeviceID)
	{
		base.OnInputModeChanged(newDeviceID, previousDeviceID);
		RefreshPageTurnZones();
	}

	public bool IsLayerNavigatable(INavigationLayer layer)
	{
		if (InputManager.Inst.currentInputModeUsesNavigation && AllowUINavigation())
		{
			// The layer counts only when it matches the entry at index 0 of navigationLayerStack.
			return navigationLayerStack.GetValueOrDefault(0) == layer;
		}
		return false;
	}

	private bool CanTurnPageWithinSection(PageTurnZone.TurnDir dir, bool isDirectionalInput = false)
	{
		if (!TryGetCurrentSectionUI(out var section))
		{
			return false;
		}
		// Arrow keys use the section's navigation-specific check. Zones, scrolling and other
		// callers use the general CanTurnPage check.
		if (isDirectionalInput)
		{
			return section.CanNavigationTurnPage(dir);
		}
		return section.CanTurnPage(dir);
	}

	public void ShowChecklistChanges(IReadOnlyList<ChecklistChangeData> changes)
	{
		// The flag is raised before the selection is cleared and the section opened, so
		// suppression covers the whole setup.
		isAnimatingChecklistChanges = true;
		InputManager.Inst.SelectGameUIComponent(null);
		checklistSection.SetChanges(changes);
		SetSection(Section.Checklist, forceOpen: true);
		// During a loading screen the animation waits for the transition to finish.
		// AnimateChecklistChanges removes its own listener, so it runs once.
		if (LoadingScreen.IsDisplaying())
		{
			LoadingScreen.TransitionCompleteSignal.AddListener(AnimateChecklistChanges);
		}
		else
		{
			AnimateChecklistChanges();
		}
	}

	private void AnimateChecklistChanges()
	{
		LoadingScreen.TransitionCompleteSignal.RemoveListener(AnimateChecklistChanges);
		StartCoroutine(ChecklistCoroutine());
	}

	private IEnumerator ChecklistCoroutine()
	{
		isAnimatingChecklistChanges = true;
		yield return checklistSection.AnimateChangesCoroutine();
		// Clearing the flag after the animation coroutine finishes restores navigation and default
		// selection.
		isAnimatingChecklistChanges = false;
	}

	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// In navigation mode, directional input during the animation is consumed and any selection
		// cleared. Otherwise, if nothing is selected, the current section's default selectable is
		// selected and the input continues down the chain.
		if (inputManager != null && inputManager.currentInputModeUsesNavigation && (triggeredMappingID == InputManager.Controls.Left || triggeredMappingID == InputManager.Controls.Right || triggeredMappingID == InputManager.Controls.Up || triggeredMappingID == InputManager.Controls.Down))
		{
			if (isAnimatingChecklistChanges)
			{
				if (inputManager.GetSelectedGameUIComponent() != null)
				{
					inputManager.SelectGameUIComponent(null);
				}
				return true;
			}
			if (inputManager.GetSelectedGameUIComponent() == null)
			{
				IGameUIComponent gameUIComponent = pagesBySection[currentSection].GetDefaultGameUISelectable();
				inputManager.SelectGameUIComponent(gameUIComponent);
			}
		}
		if (triggeredMappingID == InputManager.Controls.TabLeft)
		{
			// Tab left and right cycle sections; they are consumed only if AdjustSection found a
			// section.
			return AdjustSection(-1);
		}
		if (triggeredMappingID == InputManager.Controls.TabRight)
		{
			return AdjustSection(1);
		}
		// The open section gets the first chance at everything except tab cycling.
		if (TryGetCurrentSectionUI(out var section) && section.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
		{
			return true;
		}
		if (InputHelper.IsClickInput(triggeredMappingID, mapping) && TryTriggerTab(triggeredUI))
		{
			return true;
		}
		if (InputHelper.IsCloseInput(triggeredMappingID) || backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			SoundManager.PlaySfxSignal.Dispatch("UI_Logbook_Close");
			soundManager.PlayAllSfxByTag("OutpostLoop");
			// Close is passed to the unload task, so the screen closes once the full-screen asset
			// unload runs.
			LoadingScreen.AddTask(new UnloadCompendiumAssets(LoadingScreen.DisplayStyle.FullScreen, Close));
			return true;
		}
		switch (triggeredMappingID)
		{
		case InputManager.Controls.Left:
		case InputManager.Controls.ScrollLeft:
			// Left uses the directional check and ScrollLeft the general one. If no page can turn,
			// the input falls through.
			if (CanTurnPageWithinSection(PageTurnZone.TurnDir.Left, triggeredMappingID == InputManager.Controls.Left))
			{
				TurnPage(PageTurnZone.TurnDir.Left);
				return true;
			}
			break;
		case InputManager.Controls.Right:
		case InputManager.Controls.ScrollRight:
			if (CanTurnPageWithinSection(PageTurnZone.TurnDir.Right, triggeredMappingID == InputManager.Controls.Right))
			{
				TurnPage(PageTurnZone.TurnDir.Right);
				return true;
			}
			break;
		case InputManager.Controls.NextPage:
			// Next and previous page buttons turn pages only on the checklist; TurnPage still
			// checks whether the turn is allowed.
			if (currentSection == Section.Checklist)
			{
				TurnPage(PageTurnZone.TurnDir.Right);
				return true;
			}
			break;
		case InputManager.Controls.PreviousPage:
			if (currentSection == Section.Checklist)
			{
				TurnPage(PageTurnZone.TurnDir.Left);
				return true;
			}
			break;
		}
		if (triggeredUI != null)
		{
			foreach (PageTurnZone pageTurnZone in pageTurnZones)
			{
				if (triggeredUI.IsGameUIComponent(pageTurnZone) && pageTurnZone.HandleInputMappingID(mapping, triggeredMappingID))
				{
					return true;
				}
			}
		}
		// Unhandled input is still reported as handled, so nothing passes beneath this screen.
		return true;
	}
}
