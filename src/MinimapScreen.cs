using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class MinimapScreen : UIScreen
{
	private const float SCROLL_DURATION_FACTOR = 0.5f;

	[SerializeField, AssertNotNull] private MapDisplayData mapDisplayData;
	[SerializeField, AssertNotNull] private VerticalLayoutGroup sectionLayout;
	[SerializeField, AssertNotNull] private Transform playerMarker;
	[SerializeField, AssertNotNull] private Image topFader;
	[SerializeField, AssertNotNull] private Image bottomFader;
	[SerializeField, AssertNotNull] private ScrollRect scrollRect;
	[SerializeField] private float scrollPercentCutoffForFader;

	private SaveManager saveManager;
	private bool preloaded = false;
	private List<MinimapSection> sections = new List<MinimapSection>();
	private string language = string.Empty;
	private string runId = string.Empty;
	private int loopIndex = 0;
	private int focusedSectionIndex = -1;

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// Kills a running scroll tween so its OnUpdate does not touch faders after destruction.
		scrollRect.DOKill();
	}

	public override ScreenName GetScreenName()
	{
		return ScreenName.Minimap;
	}

	public override ScreenManager.ScreenPriority GetScreenPriority()
	{
		return ScreenManager.ScreenPriority.AboveHud;
	}

	public override IGameUIComponent GetDefaultGameUISelectable()
	{
		MinimapSection section = sections.GetValueOrDefault(focusedSectionIndex);
		return section != null ? section.GetDefaultGameUISelectable() : null;
	}

	public override void NewProviderAvailable(IProvider newProvider)
	{
		base.NewProviderAvailable(newProvider);
		
		DepInjector.MapProvider(newProvider, ref saveManager);
	}

	protected override bool CanInitialize()
	{
		return base.CanInitialize() && saveManager != null;
	}

	public override IEnumerator PreloadAssets()
	{
		yield return base.PreloadAssets();

		PreloadingInitialize();

		// Wait for layout group(s) to be updated
		yield return null;
		// Two frames are waited before the layout groups are turned off, so their sizes are
		// computed first.
		yield return null;
		
		// Disable them after update so when screen is opened we can reenable for immediate layout update
		// and ensure the scroll rect is in the correct location
		EnableLayoutGroups(enable: false);
	}

	protected override void Initialize()
	{
		base.Initialize();

		PreloadingInitialize();
		
		UpdateMapPosition();

		if (gameObject.activeSelf)
		{
			// Wait until end of frame to ensure a Select event after triggered by ScrollToSection, 
			// because it has a button click and deselects automatically
			StartCoroutine(RefreshNavigation());
		}
	}
	
	public void Reset()
	{
		preloaded = false;
		sections.Clear();

		// Clearing preloaded and sections makes the next initialize rebuild everything.
		TryInitialize(true);
	}

	private void PreloadingInitialize()
	{
		if(saveManager == null)
		{
			return;
		}
		
		// A new run id or loop index means the cached sections show an old map, so they are
		// rebuilt even if already preloaded.
		bool preloadingHasBeenUpdated = runId != saveManager.GetRunId() || loopIndex != saveManager.GetRunState().GetLoopIndex();

		if (preloaded && !preloadingHasBeenUpdated)
		{
			return;
		}
		
		preloaded = true;

		runId = saveManager.GetRunId();
		loopIndex  = saveManager.GetRunState().GetLoopIndex();
		
		if (sections.IsNullOrEmpty() || preloadingHasBeenUpdated)
		{
			this.sections = sectionLayout.PopulateViewList<MapDisplayData.SectionDisplayData, MinimapSection, SaveManager>(mapDisplayData.DisplayData, saveManager);
			
			ReverseSectionsOrder();
			
			EnableLayoutGroups(enable: true);
		}
		else
		{
			OnLanguageChanged();
		}
				
		// Removing before adding keeps exactly one listener, since this method can run on every
		// preload and every initialize.
		scrollRect.onValueChanged.RemoveListener(HandleManualScroll);
		scrollRect.onValueChanged.AddListener(HandleManualScroll);

		this.language = LocalizationUtil.CurrentLanguage;
	}

	// Order sections in ascending order so the higher in the scrollrect the higher Distance they represent
	// and the lower in the scrollrect, the lower distance they represent
	private void ReverseSectionsOrder()
	{
		foreach (MinimapSection section in sections)
		{
			// Moving each section to first sibling in list order leaves the last one on top, so
			// distance rises upward in the scroll view.
			section.transform.SetAsFirstSibling();
		}
	}

	private void UpdateMapPosition()
	{
		if(saveManager == null)
		{
			return;
		}
		
		int currentDistance = saveManager.GetCurrentDistance();
		bool inBattle = saveManager.IsInBattle() || saveManager.IsInBattleIntro();

		// Instant scroll sets focusedSectionIndex even if it is unchanged, and the callback
		// selects the section's default item.
		ScrollToSection(currentDistance, UpdateSelectionInFocusedSection, forceInstantScroll: true);

		// when coming out of a combat, we should add the player marker on the battle node just had
		bool isInCombat = saveManager.GetGameSequence() == SaveData.GameSequence.BattlePostCombatRewards || 
		                  saveManager.GetGameSequence() == SaveData.GameSequence.LeavingBattle;
		if (isInCombat)
		{
			// After a battle the distance has already advanced, so the marker goes one section
			// back, onto the battle node just fought.
			currentDistance--;
			inBattle = true;
		}

		if (sections.HasIndex(currentDistance))
		{
			sections[currentDistance].AddPlayerMarker(playerMarker, saveManager.GetCurrentBranch(), inBattle);
		}
		else
		{
			playerMarker.gameObject.SetActive(false);
		}

		if (!sections.IsNullOrEmpty())
		{
			RunState runState = saveManager.GetRunState();
			for (int i = 0; i < sections.Count; i++)
			{
				sections[i].SetChosenBranch(runState.GetChosenBranchAtDistance(i));
			}
		}
	}
	
	private void EnableLayoutGroups(bool enable)
	{
		sections.ForEach(s => s.EnableLayoutGroups(enable));
	}

	private void ScrollToSection(int section, System.Action callback = null, bool forceInstantScroll = false)
	{
		// Without forceInstantScroll, a request for the already focused section does nothing, so
		// repeated input starts no new tween.
		if (sections.Count > 0 && (section != focusedSectionIndex || forceInstantScroll))
		{
			focusedSectionIndex = section;
			
			PreviouslySelectedUI = null;
			
			// For battle near the start of the map (battle distances 3,5,7), distance values for
			// scroll position goes over 1 because the map adds a section that contained startDistance+1
			// For example:
			// this.scrollRect.verticalNormalizedPosition= currentDistance / 5 = 7/5 -> Exception exceeds 1
			// So we need to take into consideration the sections added, which is numberOfSteps +2
			// For example:
			// this.scrollRect.verticalNormalizedPosition = currentDistance / numberOfSteps + 2 = 7/7 -> 1

			float current = section;
			// The divisor is three less than the section count, so the last three sections all map
			// to the top; with 10 sections, section 7 gives 7/7 = 1 and section 9 is clamped to 1.
			// If the count is 3, total is 0 and Clamp01 receives a non-finite value.
			float total = sections.Count - 3;
			
			float verticalNormalizedPosition = Mathf.Clamp01(current / total);
			
			// Instantly snap to target position
			if (forceInstantScroll)
			{
				scrollRect.verticalNormalizedPosition = verticalNormalizedPosition;
				HandleScroll();
				callback?.Invoke();
			}
			// Tween scroll to target position with duration change relative to remaining distance to cover
			else
			{
				CoreSignals.HideAllTooltips.Dispatch();
				
				float target = verticalNormalizedPosition;
				// The tween duration is proportional to the distance left; a full-range scroll
				// lasts half a second.
				float remainingDistance = Mathf.Abs(scrollRect.verticalNormalizedPosition - target);

				scrollRect
					.DOVerticalNormalizedPos(target, remainingDistance * SCROLL_DURATION_FACTOR, snapping: false)
					.SetEase(Ease.Linear)
					// Re-evaluate scroll fader opacity during tween
					.OnUpdate(HandleScroll)
					// Trigger optional callback once tween is finished
					.OnComplete(() => callback?.Invoke());
			}
		}
	}

	private void UpdateSelectionInFocusedSection()
	{
		MinimapSection section = sections.GetValueOrDefault(focusedSectionIndex);
		if (section != null && inputManager.currentInputModeUsesNavigation)
		{
			IGameUIComponent defaultUI = section.GetDefaultGameUISelectable();
			if (defaultUI != null && defaultUI.component != null)
			{
				inputManager.SelectGameUIComponent(defaultUI);
			}
			else
			{
				inputManager.ReselectSelectedUI();
			}
		}
	}

	private void HandleManualScroll(Vector2 pos)
	{
		HandleScroll();

		// Inverts the mapping used in ScrollToSection so manual scrolling keeps the focused index
		// in step; with 10 sections, a position of 0.5 focuses section 4 (3.5 rounded to even).
		focusedSectionIndex = Mathf.RoundToInt(scrollRect.verticalNormalizedPosition * (sections.Count - 3));
	}

	private void HandleScroll()
	{
		// Inverse value for easier readability
		float scrollPercent = 1 - scrollRect.verticalNormalizedPosition;

		// Color the scroll faders according to the scroll percent and cutoff
		topFader.color = topFader.color.SetAlpha(Mathf.InverseLerp(1, 1 - scrollPercentCutoffForFader, scrollPercent));
		// The bottom fader goes from transparent at the bottom to opaque once
		// scrollPercentCutoffForFader is passed; the top fader mirrors this near the top.
		bottomFader.color = bottomFader.color.SetAlpha(Mathf.InverseLerp(0, scrollPercentCutoffForFader, scrollPercent));
	}

	private void AdjustFocusedSection(int adjustment)
	{
		// Clamped to valid indices so stepping past either end stays on the first or last section.
		int section = Mathf.Clamp(focusedSectionIndex + adjustment, 0, sections.Count - 1);

		ScrollToSection(section, UpdateSelectionInFocusedSection);
	}

	private void TryScrollToSelectedUI(IGameUIComponent triggeredUI)
	{
		Component component = triggeredUI?.component;
		MinimapSection section = component ? component.GetComponentInParent<MinimapSection>() : null;
		if (section != null)
		{
			int index = sections.IndexOf(section);
			ScrollToSection(index, () => inputManager.ReselectSelectedUI());
		}
	}

	public override void SetScreenActive(bool active)
	{
		base.SetScreenActive(active);

		// Refresh layout groups again every time the screen is opened to fix alignment issues that might arise
		// when the UI version changes, and RebuildLayout is not called correctly
		// Make sure to only do it every time it's reopened and not in the initialization, since there PreloadAssets
		// is used for handling the layout groups, or alternatively, Initialize.
		// This also makes sure that the layout update includes possibly new localization changes
		if (active && language != LocalizationUtil.CurrentLanguage)
		{
			EnableLayoutGroups(enable: true);
			OnLanguageChanged();
		}
		
		if (active && sections != null)
		{
			foreach (MinimapSection section in sections)
			{
				section.RefreshLocalizedContent();
			}
		}
	}

	public override void OnLanguageChanged()
	{
		base.OnLanguageChanged();
		
		sections.ForEach(s => s.OnLanguageChanged());
		
		language = LocalizationUtil.CurrentLanguage;
	}
	
	private IEnumerator RefreshNavigation()
	{
		yield return new WaitForEndOfFrame();

		if (!this.IsDestroyedOrInactive())
		{
			inputManager.ReselectSelectedUI();
		}
	}
	
	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (InputHelper.IsCloseInput(triggeredMappingID) || triggeredMappingID == InputManager.Controls.Minimap)
		{
			soundManager.PlaySfx("UI_Logbook_Close");
			Close();
			
			return true;
		}

		switch (triggeredMappingID)
		{
			case InputManager.Controls.ScrollUp:
				// Moves two sections per input; up means a higher distance, because the order is
				// reversed.
				AdjustFocusedSection(2);
				return true;

			case InputManager.Controls.ScrollDown:
				AdjustFocusedSection(-2);
				return true;
				
			default:
				if (triggeredUI != null && InputManager.IsDirectional(triggeredMappingID))
				{
					TryScrollToSelectedUI(triggeredUI);
					return true;
				}

				// Every input not handled above is still consumed while the minimap is open.
				return true;
		}
	}
}
