/*
 * Dialog offering continue or new game for class runs. Each Open refreshes the continue panel from
 * the save, and shows the new-game art only when no saved run makes that panel visible. The
 * default selection follows the same visibility. Continue replays the saved run, and New Game
 * starts a fresh class run.
 */
using System.Diagnostics.CodeAnalysis;
using LansaLix;
using UnityEngine;

public class SingleplayerOptionsDialog : GameModeOptionsDialog
{
	[SerializeField]
	private ContinueGameOption continueGameOption;

	[SerializeField]
	private GameModeOption newGameOption;

	[SerializeField]
	private GameObject newGameArtRoot;

	public override void Open(OnDialogCompleted callback = null)
	{
		base.Open(callback);
		continueGameOption.Initialize(saveManager, RunType.Class);
		GameObjectUtil.OrNull(newGameArtRoot)?.SetActive(continueGameOption.gameObject.activeSelf == false);
	}

	public override IGameUIComponent GetDefaultGameUISelectable()
	{
		if (continueGameOption.gameObject.activeSelf)
		{
			return continueGameOption.GetDefaultGameUISelectable();
		}
		return newGameOption.GetDefaultGameUISelectable();
	}

	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (InputHelper.IsCloseInput(triggeredMappingID))
		{
			Close();
			return true;
		}

		TryTriggerButtons(mapping, triggeredUI, triggeredMappingID);
		return true;
	}

	protected override void TryTriggerButtons(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// Continue is checked first, and New Game is tried only if Continue did not fire, so one
		// input starts at most one action.
		if (continueGameOption.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			saveManager.ContinueRunWithReplay(RunType.Class);
		}
		else if (newGameOption.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			// It is a tutorial only when the first-time scenario is unseen and no class run is
			// saved.
			bool isTutorial = !saveManager.GetHasSeenFtueScenario() && !saveManager.HasRun(RunType.Class);
			gameStateManager.StartNewRun(RunType.Class, null, null, isTutorial);
		}
	}
}
