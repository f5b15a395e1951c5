/*
 * Lets the player pick the next region of a run and shows what each choice rewards. Initialize
 * reads the run's scenarios from the save, binds one region button to each boss scenario in order,
 * and keeps the final boss button locked until every selectable region has been visited. The
 * selection lives in selectedRegionButton; each selection refreshes the reward panel, and the
 * continue button consumes it. Under navigation input, a page control switches focus between the
 * region layer and the reward layer. A coroutine shows up to three one-time tutorial dialogs, the
 * last anchored to a reward display found while filling the reward panel.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LansaLix;
using LansaLix.Audio;
using TMPro;

public class RegionSelectionScreen : UIScreen
{
	#region Private Variables
	[SerializeField]
	[AssertNotNull]
	private List<RegionSelectionButton> regionButtons = new List<RegionSelectionButton>();

	[SerializeField]
	[AssertNotNull]
	private RegionSelectionFinalBossButton finalBossButton;

	[SerializeField]
	[AssertNotNull]
	private RegionSelectionRewardDisplay mutatorRewardDisplay;

	[SerializeField]
	[AssertNotNull]
	private GameObject regionRewardsInfoRoot;

	[SerializeField]
	[AssertNotNull]
	private List<RegionSelectionRewardDisplay> regionRewardsDisplays = new List<RegionSelectionRewardDisplay>();

	[SerializeField]
	[AssertNotNull]
	private FocusableNavigationLayer regionNavLayer;

	[SerializeField]
	[AssertNotNull]
	private FocusableNavigationLayer rewardNavLayer;

	[Header("Tooltip Boss Unlock Info")]
	[SerializeField]
	[AssertNotNull]
	private GameObject tooltipToggleHint;

	[SerializeField]
	[AssertNotNull]
	private GameObject finalBossTooltipForNavigation;

	[SerializeField]
	[AssertNotNull]
	private GameUISelectableWithNavigation finalBossTooltipSelectable = null;

	[SerializeField]
	[AssertNotNull]
	private TooltipProviderComponent finalBossTooltipProvider;

	[SerializeField]
	[LocalizedTextKey]
	private string finalBossUnlockTitleKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey]
	private string finalBossUnlockBodyKey = string.Empty;

	[Header("UI Footer Buttons and Hints")]
	[SerializeField]
	[AssertNotNull]
	private GameUISelectableButton continueButton;

	[SerializeField]
	[AssertNotNull]
	private GameObject toggleNavLayerHint;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI toggleNavLayerButtonLabel;

	[SerializeField]
	[LocalizedTextKey]
	private string viewRewardsTextKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey]
	private string viewBossesTextKey = string.Empty;

	[SerializeField]
	[AssertNotNull]
	private RectTransform tutorialHighlightRect;

	/// <summary>
	/// Collects every non-null scenario bound to a region button during Initialize.
	/// </summary>
	private readonly List<ScenarioData> regionsScenarioDatas = new List<ScenarioData>();

	private SaveManager saveManager;

	private StatusEffectManager statusEffectManager;
	private GameStateManager gameStateManager;

	/// <summary>
	/// Holds either a region button or the final boss button, which is assignable here, and decides
	/// what continue commits to.
	/// </summary>
	private RegionSelectionButton selectedRegionButton;
	/// <summary>
	/// Set by UpdateRewardDisplaysForRegion when a shown reward is an upgraded node, and never
	/// cleared after that; the third intro dialog only runs while it is non-null.
	/// </summary>
	private RectTransform tutorialUpgradedRewardHighlightRect;

	private CoroutineController showFtueCoroutine;

	/// <summary>
	/// Started in Initialize and stopped both on continue and on destroy.
	/// </summary>
	private AudioHandle backgroundAudioLoop;

	private ScenarioData finalBossScenarioData;

	/// <summary>
	/// Mirrors the last value given to EnableTooltipProviders, so the next-page control can flip
	/// it.
	/// </summary>
	private bool tooltipsEnabled;
	#endregion

	#region Coroutines
	/// <summary>
	/// Shows each intro dialog that has not been seen yet, one after another. Before each dialog it
	/// waits until no screen that delays tutorials is active. Each dialog is marked complete only
	/// once its wait returns, so a dialog closed early shows again on a later visit.
	/// </summary>
	public IEnumerator TrySoulsMenuIntroCoroutine()
	{
		// Without these managers the dialogs can neither be shown nor recorded as seen.
		if (saveManager == null || screenManager == null)
		{
			yield break;
		}

		if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.SoulsRegionSelectionIntro1))
		{
			yield return new WaitUntil(() => screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue() == false);
			// The scope keeps the tutorial-sequence flag set for the whole dialog, and disposing
			// it clears the flag.
			using (var sequenceActive = new GameStateManager.FtueSequenceActive().SetActive())
			{
				yield return screenManager.WaitForDialog(new Dialog.Data
				{
					content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.SoulsRegionSelectionIntro1),
					anchor = Dialog.Anchor.Center,
					sfxCueToPlayOnOpen = "FTUE_DialogOpen"
				});
				saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SoulsRegionSelectionIntro1);
			}
		}

		if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.SoulsRegionSelectionIntro2))
		{
			yield return new WaitUntil(() => screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue() == false);

			using (var sequenceActive = new GameStateManager.FtueSequenceActive().SetActive())
			{
				// Overlay shading and input blocking are off here, so the screen behind stays
				// visible and usable while the cutout outlines the tutorial rectangle.
				yield return screenManager.WaitForDialog(new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.SoulsRegionSelectionIntro2),
					anchor = Dialog.Anchor.Center,
					showOverlay = false,
					overlayBlocksInteraction = false,
					sfxCueToPlayOnOpen = "FTUE_DialogOpen"
				}, new CutoutOverlay.Data
				{
					targetRectTransform = tutorialHighlightRect,
					shape = CutoutOverlay.Shape.Rectangle
				});
				saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SoulsRegionSelectionIntro2);
			}
			
		}

		// Needs an upgraded reward to have been shown and a current distance above 1, so a run at
		// distance 1 skips this dialog even if it was never seen.
		if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.SoulsRegionSelectionIntro3) && tutorialUpgradedRewardHighlightRect != null && saveManager.GetRunState().GetCurrentDistance() > 1)
		{
			yield return new WaitUntil(() => screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue() == false);

			using (var sequenceActive = new GameStateManager.FtueSequenceActive().SetActive())
			{
				yield return screenManager.WaitForDialog(new Dialog.Data
				{
					content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.SoulsRegionSelectionIntro3),
					anchor = Dialog.Anchor.Center,
					showOverlay = false,
					overlayBlocksInteraction = false,
					sfxCueToPlayOnOpen = "FTUE_DialogOpen"
				}, new CutoutOverlay.Data
				{
					targetRectTransform = tutorialUpgradedRewardHighlightRect,
					shape = CutoutOverlay.Shape.Circle,
					outline = true
				});
				saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SoulsRegionSelectionIntro3);
			}
			
		}
	}
	#endregion

	public override ScreenName GetScreenName()
	{
		return ScreenName.RegionSelection;
	}

	public List<RegionSelectionButton> RegionButtons => regionButtons;

	public RegionSelectionFinalBossButton FinalBossButton => finalBossButton;

	/// <summary>
	/// Returns the first interactable region button in list order. If every region has been
	/// visited, it falls back to the final boss button.
	/// </summary>
	public override IGameUIComponent GetDefaultGameUISelectable()
    {
        foreach (var regionButton in regionButtons)
        {
            if (regionButton.Button.interactable)
            {
                return regionButton.Button;
            }
        }

		return finalBossButton.Button;
    }

	public override void NewProviderAvailable(IProvider newProvider)
	{
		base.NewProviderAvailable(newProvider);

		DepInjector.MapProvider(newProvider, ref saveManager);
		DepInjector.MapProvider(newProvider, ref soundManager);
		DepInjector.MapProvider(newProvider, ref gameStateManager);
		DepInjector.MapProvider(newProvider, ref statusEffectManager);
	}

	public override void ProviderRemoved(IProvider removeProvider)
	{
		base.ProviderRemoved(removeProvider);

		DepInjector.UnmapProvider(removeProvider, ref saveManager);
		DepInjector.UnmapProvider(removeProvider, ref soundManager);
		DepInjector.UnmapProvider(removeProvider, ref gameStateManager);
		DepInjector.UnmapProvider(removeProvider, ref statusEffectManager);
	}

	protected override bool CanInitialize()
	{
		return saveManager != null && gameStateManager != null && statusEffectManager != null;
	}

	protected override void Initialize()
    {
		base.Initialize();

		if (saveManager == null)
		{	
			return;
		}
		
		List<int> visitedRegions = saveManager.GetVisitedRegions();

		var runLen = saveManager.GetRunLength();
		var buttonIndex = 0;

		// Walks the scenarios with a separate button counter that advances only on boss scenarios.
		// For example, with difficulties [Normal, Boss, Normal, Boss], scenario 1 goes to button 0
		// and scenario 3 to button 1. The loop also stops once every button has a scenario.
		for (var dataIndex = 0; dataIndex < runLen && buttonIndex < regionButtons.Count; dataIndex++)
		{
			var scenarioData = saveManager.GetScenarioData(dataIndex);

			if (scenarioData.GetDifficulty() == ScenarioDifficulty.Boss)
			{
				var visited = saveManager.HasRegionBeenVisited(buttonIndex);

				// A visited region can't be picked again.
				regionButtons[buttonIndex].Button.interactable = !visited;

				regionButtons[buttonIndex].Setup(saveManager.GetRunState(), scenarioData);

				if (scenarioData != null)
				{
					regionsScenarioDatas.Add(scenarioData);
				}

				// The most recently visited region plays its cleared animation, which sets its end
				// state. Every other button gets its visited indicators set at once.
				if (!visitedRegions.IsNullOrEmpty() && visitedRegions[^1] == regionButtons[buttonIndex].RegionIndex)
				{
					regionButtons[buttonIndex].PlayRegionClearedAnim();
				}
				else
				{
					regionButtons[buttonIndex].SetRegionDefeatedIndicator(visited);
					regionButtons[buttonIndex].SetActiveState(!visited);
				}

				buttonIndex++;
			}
		}

		// The default selection is the first region still open. With none left, the final boss
		// becomes the selection, and -1 asks for its rewards.
		selectedRegionButton = regionButtons.Find(b => b.Button.interactable);

		if (selectedRegionButton != null)
        {
			UpdateRewardDisplaysForRegion(selectedRegionButton.RegionIndex, saveManager.GetRunState(), saveManager.GetRunData());
			selectedRegionButton.SetSelectedIndicator(true);
        }
		else
		{
			UpdateRewardDisplaysForRegion(-1, saveManager.GetRunState(), saveManager.GetRunData());
			selectedRegionButton = finalBossButton;
		}

		// Stays true only if each index from 0 up to the selectable-region count is visited. With
		// two selectable regions and only region 0 visited, it ends false. With a count of zero it
		// stays true and the final boss unlocks.
		var bothLayersVisited = true;
		var numSelectable = saveManager.GetRunData().RegionRunData.NumSelectableRegions;
		for (var i = 0; i < numSelectable; ++i)
		{
			if (!saveManager.HasRegionBeenVisited(i))
			{
				bothLayersVisited = false;
			}
		}

		// The final boss scenario sits second from the end of the run, so a run of length 10 reads
		// index 8.
		finalBossScenarioData = saveManager.GetScenarioData(saveManager.GetRunLength() - 2);

		finalBossButton.Setup(saveManager.GetRunState(), finalBossScenarioData);

		finalBossButton.Button.interactable = bothLayersVisited;
		finalBossButton.SetSelectedIndicator(bothLayersVisited && selectedRegionButton == finalBossButton);
		finalBossButton.SetLockedIndicator(!bothLayersVisited);
		// The locked-boss tooltip target exists only while the boss is locked.
		finalBossTooltipSelectable.gameObject.SetActive(!bothLayersVisited);
		finalBossTooltipSelectable.targetGraphic.gameObject.SetActive(!bothLayersVisited);
		if (finalBossTooltipSelectable.gameObject.activeSelf && finalBossTooltipProvider)
		{
			// Tooltips are cleared before being added, so initializing again doesn't stack a
			// second copy.
			ClearFinalBossLockedTooltips();
			SetFinalBossLockedTooltips();
		}
		// This navigation tooltip is shown only while the reward layer has focus; see the
		// previous-page handling.
		finalBossTooltipForNavigation.SetActive(false);

		// Once every region is visited, the reward panel stays hidden.
		regionRewardsInfoRoot.SetActive(!bothLayersVisited);

		if (!visitedRegions.IsNullOrEmpty())
		{
			// Every visited region except the most recent one has its lock mark on the boss button
			// cleared directly. The most recent one plays the unlock animation instead.
			for (var visitedIndex = 0; visitedIndex < visitedRegions.Count - 1; visitedIndex++)
			{
				finalBossButton.SetRegionLockedIndicator(visitedRegions[visitedIndex], false);
			}

			finalBossButton.PlayRegionUnlockedAnim(visitedRegions[^1]);
		}

		TextMeshProHelper.SetTextSafe(toggleNavLayerButtonLabel, viewRewardsTextKey.Localize(), true);

		// The screen starts with the region layer focused and the reward layer off.
		SetNavigationLayerFocus(regionNavLayer, rewardNavLayer);

		var navIsActive = InputManager.Inst.currentInputModeUsesNavigation;
		toggleNavLayerHint.SetActive(navIsActive);

		if (navIsActive)
		{
			if (selectedRegionButton != null)
			{
				InputManager.Inst.SelectGameUIComponent(selectedRegionButton.Button, true, true);
			}
			else
			{
				InputManager.Inst.SelectGameUIComponent(finalBossButton.Button, true, true);
			}
			
			// Under navigation, reward displays are not selectable until the player switches to
			// the reward layer.
			SetRegionRewardsInteractable(false);
		}

		SubscribeToButtonStateChanges();

		// Stops any tutorial coroutine still running from an earlier initialize before a new one
		// starts.
		showFtueCoroutine?.Stop();
		showFtueCoroutine = this.StartCoroutineController(TrySoulsMenuIntroCoroutine());

		backgroundAudioLoop = soundManager.PlaySfx("UI_SoulSavior_RegionLoop");

		// Hover tooltips start on only for pointer input. Under navigation they wait for the
		// next-page toggle, which the hint advertises.
		EnableTooltipProviders(!InputManager.Inst.currentInputModeUsesNavigation);

		tooltipToggleHint.SetActive(InputManager.Inst.currentInputModeUsesNavigation);
	}

	protected override void OnDestroy()
	{
		soundManager.StopSfx(backgroundAudioLoop);
		UnsubscribeFromButtonStateChanges();
		
		base.OnDestroy();
	}
	
	/// <summary>
	/// Must be paired with UnsubscribeFromButtonStateChanges in OnDestroy, because the same
	/// handlers are removed there.
	/// </summary>
	private void SubscribeToButtonStateChanges()
	{
		foreach (var regionButton in regionButtons)
		{
			regionButton.Button.StateChangedSignal.AddListener(OnRegionButtonStateChanged);
		}

		finalBossButton.Button.StateChangedSignal.AddListener(OnFinalBossButtonStateChanged);
	}

	private void UnsubscribeFromButtonStateChanges()
	{
		foreach (var regionButton in regionButtons)
		{
			regionButton.Button.StateChangedSignal.RemoveListener(OnRegionButtonStateChanged);
		}

		finalBossButton.Button.StateChangedSignal.RemoveListener(OnFinalBossButtonStateChanged);
	}

	/// <summary>
	/// Under navigation, highlighting a region is enough to select it. The first button in list
	/// order that is highlighted or selected, is not already selected and can be activated wins,
	/// and the loop stops there. Pointer input selects only on click instead.
	/// </summary>
	private void OnRegionButtonStateChanged()
	{
		if (InputManager.Inst.currentInputModeUsesNavigation == false)
		{
			return;
		}

		foreach (var regionButton in regionButtons)
		{
			if ((regionButton.Button.IsCurrentlyHighlighted() || regionButton.Button.IsCurrentlySelected()) && regionButton != selectedRegionButton && regionButton.Button.CanBeActivated())
			{
				SelectRegionButton(regionButton);
				return;
			}
		}
	}

	private void OnFinalBossButtonStateChanged()
	{
		if (InputManager.Inst.currentInputModeUsesNavigation == false)
		{
			return;
		}

		if ((finalBossButton.Button.IsCurrentlyHighlighted() || finalBossButton.Button.IsCurrentlySelected()) && finalBossButton != selectedRegionButton && finalBossButton.Button.CanBeActivated())
		{
			SelectFinalBossButton();
		}
	}

	private void ClearFinalBossLockedTooltips()
    {
        if (finalBossTooltipProvider != null)
        {
            finalBossTooltipProvider.ClearTooltips();
        }
    }

	private void SetFinalBossLockedTooltips()
    {
        var title = finalBossUnlockTitleKey.Localize();
        var body = finalBossUnlockBodyKey.Localize();
        finalBossTooltipProvider.AddTooltip(new TooltipContent(title, body, TooltipDesigner.TooltipDesignType.Tip));
    }

	/// <summary>
	/// Routes input in priority order: settings, then continue, then controls for the current input
	/// mode, then the two navigation layers, and finally the base screen.
	/// </summary>
	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (screenManager.TryHandleSettingsInput(triggeredMappingID))
		{
			return true;
		}

		if (continueButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			// Running clear and unlock tweens are completed and then killed, so their final states
			// are applied before the screen is left.
			foreach (var regionButton in regionButtons)
			{
				var regionClearSequence = regionButton.GetClearedSequence();

				if (regionClearSequence != null && regionClearSequence.active && regionClearSequence.IsPlaying())
				{
					regionClearSequence.Complete();
					regionClearSequence.Kill();
				}
			}

			var unlockSequence = finalBossButton.GetUnlockSequence();

			if (unlockSequence != null && unlockSequence.active && unlockSequence.IsPlaying())
			{
				unlockSequence.Complete();
				unlockSequence.Kill();
			}

			soundManager.StopSfx(backgroundAudioLoop);

			// The choice is recorded for replay before the run moves to the chosen region.
			ReplayRecordChoice(selectedRegionButton.RegionIndex);

			gameStateManager?.MoveRegionRunToRegion(selectedRegionButton.RegionIndex);

			// If the victory section is at the region-run boss, play jumps straight to the battle
			// intro by loading the scenario. Otherwise the map opens.
			if (saveManager != null && saveManager.GetVictorySectionState() == SaveManager.VictorySectionState.RegionRunBoss)
			{
				saveManager.SetGameSequence(SaveData.GameSequence.BattleIntro);
				saveManager.LoadScenario();
			}
			else
			{
				screenManager.OpenMap(true);
			}
			return true;
		}
		
		if (InputManager.Inst.currentInputModeUsesNavigation)
		{
			var hudScreen = screenManager.GetScreen(ScreenName.Hud) as Hud;
			var canNavigateHud = hudScreen != null && hudScreen.IsHudNavigationEnabled();

			if (triggeredMappingID == InputManager.Controls.Cancel || triggeredMappingID == InputManager.Controls.Close)
			{
				return base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
			}
			else if (triggeredMappingID == InputManager.Controls.PreviousPage)
			{
				// Returning false while HUD navigation is enabled leaves this control unhandled
				// here.
				if (canNavigateHud)
				{
					return false;
				}

				// Switches between the region layer and the reward layer. Reward interactability,
				// the label text and the two tooltip objects all flip together with focus, so the
				// hint always names the other layer.
				if (regionNavLayer.Focused)
				{
					//Switch focus to the reward nav layer
					SetRegionRewardsInteractable(true);
					SetNavigationLayerFocus(rewardNavLayer, regionNavLayer);
					TextMeshProHelper.SetTextSafe(toggleNavLayerButtonLabel, viewBossesTextKey.Localize(), true);

					finalBossTooltipForNavigation.SetActive(true);
					tooltipToggleHint.SetActive(false);
				}
				else
				{
					//Switch focus to the main nav layer
					SetRegionRewardsInteractable(false);
					SetNavigationLayerFocus(regionNavLayer, rewardNavLayer);
					TextMeshProHelper.SetTextSafe(toggleNavLayerButtonLabel, viewRewardsTextKey.Localize(), true);

					finalBossTooltipForNavigation.SetActive(false);
					tooltipToggleHint.SetActive(true);
				}

				return true;
			}
			else if (triggeredMappingID == InputManager.Controls.NextPage)
			{
				// The tooltip toggle only works from the region layer.
				if (rewardNavLayer.Focused || canNavigateHud)
				{
					return false;
				}

				EnableTooltipProviders(!tooltipsEnabled);
				// Selection goes back to the chosen button after the toggle.
				InputManager.Inst.SelectGameUIComponent(selectedRegionButton.Button, true, true);

				return true;
			}
		}
		else
		{
			foreach (var regionButton in regionButtons)
			{
				// Pointer input selects only buttons that are interactable, so visited regions
				// ignore clicks.
				if (regionButton.Button.interactable && regionButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
				{
					SelectRegionButton(regionButton);
					return true;
				}
			}

			if (finalBossButton.Button.interactable && finalBossButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
			{
				SelectFinalBossButton();
				return true;
			}
		}

		if (regionNavLayer.ApplyScreenInput(triggeredMappingID))
		{
			return true;
		}

		if (rewardNavLayer.ApplyScreenInput(triggeredMappingID))
		{
			return true;
		}
		
		return base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
	}

	/// <summary>
	/// Makes the button the current selection, loads its rewards, and lights only its indicator,
	/// clearing the final boss indicator.
	/// </summary>
	private void SelectRegionButton(RegionSelectionButton regionButton)
	{
		selectedRegionButton = regionButton;

		UpdateRewardDisplaysForRegion(selectedRegionButton.RegionIndex, saveManager.GetRunState(), saveManager.GetRunData());
		foreach (var button in regionButtons)
		{
			button.SetSelectedIndicator(button == selectedRegionButton);
		}

		finalBossButton.SetSelectedIndicator(false);
	}

	private void SelectFinalBossButton()
	{
		selectedRegionButton = finalBossButton;

		// The final boss asks for rewards with region index -1, and UpdateRewardDisplaysForRegion
		// keeps the panel hidden for it.
		UpdateRewardDisplaysForRegion(-1, saveManager.GetRunState(), saveManager.GetRunData());
		foreach (var button in regionButtons)
		{
			button.SetSelectedIndicator(false);
		}

		finalBossButton.SetSelectedIndicator(true);
	}

	private void ReplayRecordChoice(int regionIndex)
	{
		allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryRegionChoice(regionIndex));
	}

	/// <summary>
	/// Only one layer is focused and navigable at a time; the other is switched off in the same
	/// call.
	/// </summary>
	private void SetNavigationLayerFocus(FocusableNavigationLayer toFocus, FocusableNavigationLayer toUnfocus)
	{
		toFocus.SetFocused(true);
		toFocus.SetLayerNavigatable(true);
		toUnfocus.SetFocused(false);
		toUnfocus.SetLayerNavigatable(false);
	}

	private void SetRegionRewardsInteractable(bool interactable)
	{
		foreach (var rewardDisplay in regionRewardsDisplays)
		{
			rewardDisplay.RewardSelectable.interactable = interactable;
		}

		mutatorRewardDisplay.RewardSelectable.interactable = interactable;
	}

	/// <summary>
	/// Each region button and the final boss button must carry a TooltipProviderComponent, because
	/// GetComponent results are used without a null check.
	/// </summary>
	private void EnableTooltipProviders(bool enabled)
	{
		tooltipsEnabled = enabled;

		foreach (var regionButton in RegionButtons)
        {
            regionButton.GetComponent<TooltipProviderComponent>().enabled = tooltipsEnabled;
        }

		finalBossTooltipProvider.enabled = tooltipsEnabled;
        FinalBossButton.GetComponent<TooltipProviderComponent>().enabled = tooltipsEnabled;
	}

	/// <summary>
	/// Looks up the region's central rewards and mutator through the save manager and shows one
	/// display per reward. For example, with three displays and two rewards, displays 0 and 1 are
	/// set up and display 2 is hidden. With no central rewards, the panel hides and the mutator
	/// display is left untouched. The runState and runData arguments are not read.
	/// </summary>
	public void UpdateRewardDisplaysForRegion(int regionIndex, RunState runState, RunData runData)
	{
		var centralRegionRewards = new List<MapNodeData>();
		RegionRunSetupHelper.GetCentralRewardsForRegion(regionIndex, saveManager, centralRegionRewards);

		if (centralRegionRewards.IsNullOrEmpty())
		{
			regionRewardsInfoRoot.SetActive(false);
			return;
		}

		// The final boss (-1) keeps the panel hidden, as Initialize leaves it once every region is
		// visited.
		regionRewardsInfoRoot.SetActive(regionIndex >= 0);

		for (var i = 0; i < regionRewardsDisplays.Count; ++i)
		{
			if (i < centralRegionRewards.Count)
			{
				var regionReward = centralRegionRewards[i];

				regionRewardsDisplays[i].gameObject.SetActive(true);
				regionRewardsDisplays[i].Setup(regionReward);

				if (regionReward.GetIsSoulSaviorUpgradedNode())
				{
					// When several shown rewards are upgraded nodes, the last one in the list
					// becomes the tutorial cutout target.
					tutorialUpgradedRewardHighlightRect = regionRewardsDisplays[i].GetComponent<RectTransform>();
				}
			}
			else
			{
				regionRewardsDisplays[i].gameObject.SetActive(false);
			}	
		}

		// The mutator display is shown only when a mutator comes back for the region.
		RegionRunSetupHelper.TryGetMutatorForRegion(regionIndex, saveManager, out var mutatorData);
		if (mutatorData != null)
		{
			mutatorRewardDisplay.gameObject.SetActive(true);
			mutatorRewardDisplay.Setup(mutatorData);
		}
		else
		{
			mutatorRewardDisplay.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Looks up by region index, not by list position, and returns false when no button has that
	/// index.
	/// </summary>
	public bool TryGetDraftChoiceUI(int choiceIndex, out MonoBehaviour draftChoiceUI)
	{
		foreach (var regionButton in regionButtons)
		{
			if (regionButton.RegionIndex == choiceIndex)
			{
				draftChoiceUI = regionButton;
				return true;
			}
		}

		draftChoiceUI = null;

		return false;
	}

	public MonoBehaviour GetContinueButton()
	{
		return continueButton;
	}

	public override void SetScreenActive(bool active)
	{
		base.SetScreenActive(active);

		if (!active)
		{
			// Hiding the screen stops any pending tutorial dialog sequence.
			showFtueCoroutine?.Stop();
		}
	}

	public override void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
	{
		// Read before the base call, and both branches depend on this value.
		var isControllerMode = InputManager.Inst.currentInputModeUsesNavigation;

		base.OnInputModeChanged(deviceID, previousdeviceID);

		// Switching to navigation input always resets to the region layer and reselects the
		// current choice. Switching to pointer input turns both layers off, makes rewards
		// clickable and turns hover tooltips back on.
		if (isControllerMode)
		{
			// Focus region layer
			SetNavigationLayerFocus(regionNavLayer, rewardNavLayer);
			
			// Disable reward layer
			SetRegionRewardsInteractable(false);
			TextMeshProHelper.SetTextSafe(toggleNavLayerButtonLabel, viewRewardsTextKey.Localize(), true);
			InputManager.Inst.SelectGameUIComponent(selectedRegionButton.Button, true, true);

			toggleNavLayerHint.SetActive(true);

			tooltipToggleHint.SetActive(true);
		}
		else
		{
			SetRegionRewardsInteractable(true);
			regionNavLayer.SetFocused(false);
			regionNavLayer.SetLayerNavigatable(false);
			rewardNavLayer.SetFocused(false);
			rewardNavLayer.SetLayerNavigatable(false);

			toggleNavLayerHint.SetActive(false);

			finalBossTooltipForNavigation.SetActive(false);

			tooltipToggleHint.SetActive(false);

			EnableTooltipProviders(true);
		}
	}
}
