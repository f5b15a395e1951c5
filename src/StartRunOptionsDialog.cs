/*
 * Main run-start dialog. On Open it marks daily and custom challenges as seen, refreshes the
 * continue panel, and shows either the standard run button or its resume variant depending on
 * whether a class run is saved. Input is tried against the buttons in a fixed order, and the first
 * one that fires wins. Daily and custom challenges first pass a multiplayer permission check and
 * then a one-time story spoiler warning before their action runs. Continue first checks that every
 * DLC the save needs is installed.
 */
using System;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class StartRunOptionsDialog : GameModeOptionsDialog
{
	[SerializeField, AssertNotNull]
	private GameModeOption standardRunOption;

	[SerializeField, AssertNotNull]
	private Transform standardRunResumeOption;

	[SerializeField, AssertNotNull]
	private GameModeOption dailyChallengeOption;

	[SerializeField, AssertNotNull]
	private GameModeOption customChallengeOption;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string storySpoilerWarningKey = string.Empty;

	[SerializeField, AssertNotNull]
	private ContinueGameOption continueGameOption;

	[SerializeField, AssertNotNull]
	private GameModeOption newGameOption;

	[SerializeField, AssertNotNull]
	private GameUISelectableButton backButton;

	/// <summary>
	/// Handed back when the spoiler warning is created and kept so its button callbacks can close
	/// it; closeAutomatically is off, so the dialog does not close on its own.
	/// </summary>
	private Dialog storySpoilerWarningDialog;

	public override void Open(OnDialogCompleted callback = null)
	{
		CheckLastSeen();
		if (saveManager != null)
		{
			saveManager.SetDailyChallengeLastSeen();
			saveManager.SetCustomChallengesLastSeen();
		}
		
		base.Open(callback);
		continueGameOption.Initialize(saveManager, RunType.Class);
		// Exactly one of the standard start option and the resume group is active, chosen by
		// whether a class run is saved.
		bool hasRun = saveManager != null && saveManager.HasRun(RunType.Class);
		standardRunOption.gameObject.SetActive(!hasRun);
		standardRunResumeOption.gameObject.SetActive(hasRun);
	}

	public override IGameUIComponent GetDefaultGameUISelectable()
	{
		if (standardRunOption.gameObject.activeSelf)
		{
			return standardRunOption.GetDefaultGameUISelectable();
		}
		return continueGameOption.GetDefaultGameUISelectable();
	}

	protected override void TryTriggerButtons(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (standardRunOption.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			bool isTutorial = !saveManager.GetHasSeenFtueScenario() && !saveManager.HasRun(RunType.Class);
			gameStateManager.StartNewRun(RunType.Class, null, null, isTutorial);
		}
		else if (dailyChallengeOption.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			CheckIfMultiplayerModesAreAllowed(dailyChallengeOption, delegate
			{
				ShowStorySpoilersWarningIfNecessary(delegate
				{
					bool hasDailyRun = saveManager.HasRun(RunType.Daily);
					// A saved daily run is resumed only if its id still matches the latest daily
					// challenge id; an older or missing daily run opens the details screen
					// instead.
					bool isOutdated = saveManager.GetChallengeOrShareId() != ChallengeData.GenerateLatestDailyChallengeId();
					if (hasDailyRun && !isOutdated)
					{
						gameStateManager.ContinueExistingRun(RunType.Daily, null);
					}
					else
					{
						gameStateManager.ShowDailyChallengeDetails();
					}
				});
			});
		}
		else if (customChallengeOption.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			CheckIfMultiplayerModesAreAllowed(customChallengeOption, delegate
			{
				ShowStorySpoilersWarningIfNecessary(delegate
				{
					gameStateManager.ShowCommunityChallengeDetails(saveManager.GetRecentSharecodes());
				});
			});
		}
		else if (continueGameOption.TryTrigger(mapping, triggeredUI, triggeredMappingID))	// Triggers Continue button for story run
		{
			// Any DLC enabled in the saved run's starting conditions but not installed blocks the
			// resume with a notification, before the replay starts.
			foreach (DLC enabledDlc in saveManager.GetStartingConditions().GetEnabledDlcs())
			{
				if (!saveManager.IsDlcInstalled(enabledDlc))
				{
					screenManager.ShowNotificationDialog("ScreenMainMenu_ResumeMissingDLC".Localize());
					return;
				}
			}

			saveManager.ContinueRunWithReplay(RunType.Class);
		}
		else if (newGameOption.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			bool isTutorial = !saveManager.GetHasSeenFtueScenario() && !saveManager.HasRun(RunType.Class);
			gameStateManager.StartNewRun(RunType.Class, null, null, isTutorial);
		}
		else if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			Close();
		}
	}

	private void ShowStorySpoilersWarningIfNecessary(Action onConfirmation)
	{
		// The warning is skipped, and the action runs at once, when the Crew feature is unlocked
		// or the message has already been seen.
		if (!saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew) && !saveManager.HasSeenOneTimeMessage(OneTimeMessage.StorySpoiler))
		{
			screenManager.ShowDialog(new Dialog.Data
			{
				content = storySpoilerWarningKey.Localize(),
				button1Text = "DialogConfirmation_Button1".Localize(),
				button2Text = "DialogConfirmation_Button2".Localize(),
				button2ControlMapping = InputManager.Controls.Close,
				hideButtonHints = true,
				closeAutomatically = false,
				dialogInstantiated = delegate (Dialog dialog)
				{
					storySpoilerWarningDialog = dialog;
				},
				callback1 = delegate
				{
					if (storySpoilerWarningDialog != null)
					{
						storySpoilerWarningDialog.Close();
					}
					// Only confirming marks the message as seen; cancelling just closes the
					// dialog, so the warning appears again next time.
					saveManager.MarkOneTimeMessageComplete(OneTimeMessage.StorySpoiler);
					onConfirmation?.Invoke();
				},
				callback2 = delegate
				{
					if (storySpoilerWarningDialog != null)
					{
						storySpoilerWarningDialog.Close();
					}
				}
			});
		}
		else
		{
			onConfirmation?.Invoke();
		}
	}

	/// <summary>
	/// Disables every option and shows the spinner while checking, then restores them in finally
	/// even if the callback throws. The callback runs synchronously inside the try, so any dialog
	/// it opens is shown before the options are re-enabled. Missing startup data counts as allowed,
	/// and a denial shows its localized reason only when a reason string is present.
	/// </summary>
	private void CheckIfMultiplayerModesAreAllowed(GameModeOption triggeredGameMode, Action onAllowed)
	{
		try
		{
			triggeredGameMode.ToggleSpinner(true);
			backButton.interactable = false;
			standardRunOption.SetInteractable(false);
			dailyChallengeOption.SetInteractable(false);
			customChallengeOption.SetInteractable(false);
			continueGameOption.SetInteractable(false);
			newGameOption.SetInteractable(false);
			StartUpData startUpData = AppManager.StartUpData;
			if (startUpData != null && !startUpData.IsMultiplayerAllowed && !string.IsNullOrEmpty(AppManager.StartUpData.MultiplayerDeniedReason))
			{
				screenManager.ShowNotificationDialog(AppManager.StartUpData.MultiplayerDeniedReason.Localize());
			}
			else
			{
				onAllowed();
			}
		}
		finally
		{
			triggeredGameMode.ToggleSpinner(false);
			backButton.interactable = true;
			standardRunOption.SetInteractable(true);
			dailyChallengeOption.SetInteractable(true);
			customChallengeOption.SetInteractable(true);
			continueGameOption.SetInteractable(true);
			newGameOption.SetInteractable(true);
		}
	}

	private void CheckLastSeen()
	{
		_ = AppManager.StartUpData;
	}
}
