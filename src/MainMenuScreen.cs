/*
 * Runs the main menu screen. Once the screen manager, save, game-state and sound providers are
 * injected, Initialize starts the outpost ambience and waits for the loading screen before
 * starting music. It also sets button states from the platform login state and runs a coroutine
 * that shows, in order, story dialogue, a feedback reply, one-time tutorials, the progression
 * objective and two rounds of pending unlocks. Input enters through ApplyScreenInput, which offers
 * it to the open start-run dialog first, then to TryTriggerButton, then to the Escape, URL,
 * pointer and user-switch cases. Opening a sub-screen registers a completion callback that resets
 * the buttons. Music snapshot changes wait on a static flag that the opened screen's activation
 * callback sets.
 */
#define LANSALIX_LOGGING_ENABLED

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Networking;
using UnityEngine;
using LansaLix.Logging;
using LansaLix.Loading;
using UnityEngine.UI;
using TMPro;

// MainMenuScreen is a derived class from UIScreen,
// which specializes for main menu functionality.

public sealed class MainMenuScreen : UIScreen
{
	/// <summary>
	/// The four dialogue buttons are shown only when the save has dialogue for their slot, and
	/// TryTriggerButton opens one fixed dialogue slot for each of them.
	/// </summary>
	[Header("Main Menu Screen")]
	[SerializeField]
	private MainMenuButton dialogueFirstButton;
	[SerializeField]
	private MainMenuButton dialogueSecondButton;
	[SerializeField]
	private MainMenuButton dialogueThirdButton;
	[SerializeField]
	private MainMenuButton dialogueFourthButton;
	[SerializeField]
	private MainMenuButton expertChallengesButton;
	[SerializeField]
	private MainMenuButton startRunButton;
	[SerializeField]
	private MainMenuButton trainCustomizationButton;
	[SerializeField]
	private MainMenuButton soulSaviorButton;
	[SerializeField]
	private MainMenuButton compendiumButton;
	[SerializeField]
	private MainMenuButton settingsButton;
	/// <summary>
	/// Covers the menu while ShowDialogueCoroutine tries to show the story dialogue screens.
	/// </summary>
	[SerializeField]
	private GameObject blackOverlay;
	
	/// <summary>
	/// Only one of these two user buttons is used, chosen by whether the platform supports user
	/// switching. Both are hidden on platforms without user login.
	/// </summary>
	[Header("Change User Button")]
	[SerializeField]
	private GameUISelectableButton changeUserButton;
	[SerializeField]
	private TextMeshProUGUI usernameLabel;
	[SerializeField]
	private GameUISelectableButton nonSwitchableUserButton;
	[SerializeField]
	private TextMeshProUGUI nonSwitchableUsernameLabel;
	
	[Header("Dialogs")]
	[SerializeField]
	private GameModeOptionsDialog startRunOptionsDialog;
	[SerializeField]
	private ProgressionObjectiveUI progressionObjectiveUI;
	
	/// <summary>
	/// Shown while the pointer is over the soul savior button and DLC.Railforged is not installed.
	/// </summary>
	[Header("DLC Required Indicator")]
	[SerializeField] 
	private GameObject dlcRequiredIndicator;

	// Save manager
	private SaveManager saveManager;

	/// <summary>
	/// Used for pending-unlock popups, and handed to the start-run dialog in Initialize.
	/// </summary>
	private GameStateManager gameStateManager;

	private RichPresenceManager richPresenceManager;

	/// <summary>
	/// Rebuilt on every ResetButtons call from the non-null serialized menu buttons. The four
	/// dialogue buttons are not in it.
	/// </summary>
	private List<MainMenuButton> menuButtons;
	
	// Reference to our dialog coroutine so we can stop music.
	private CoroutineController showDialogueCoroutine = null;
	/// <summary>
	/// Handle to WaitAndStartMusic. The coroutine clears it when it finishes, and Initialize stops
	/// any running one before starting a new one.
	/// </summary>
	private CoroutineController startMusicCoroutine = null;
	
	/// <summary>
	/// Set by LoadingScreen.TransitionStartingSignal. It lets music start as soon as the loading
	/// screen begins its transition, without waiting for it to stop working.
	/// </summary>
	private bool fadingInAfterLoadingComplete = false;

	/// <summary>
	/// Static so the static TriggerMusicTransition callback and StartMusicSnapshotAfterDelay can
	/// share it. PrepareForMusicTransition sets it false, and it stays false until the opened
	/// screen's activation callback runs.
	/// </summary>
	private static bool screenReadyForAltMusic;
	
	/// <summary>
	/// NewProviderAvailable
	/// </summary>
	public override void NewProviderAvailable(IProvider provider)
	{
		base.NewProviderAvailable(provider);

		// Providers arrive one at a time. A true result here is used to activate the main menu as
		// soon as the screen manager is mapped.
		if (DepInjector.MapProvider<ScreenManager>(provider, ref screenManager))
		{
			screenManager.SetScreenActive(ScreenName.MainMenu, true, null);
		}

		DepInjector.MapProvider<SaveManager>(provider, ref saveManager);
		DepInjector.MapProvider<GameStateManager>(provider, ref gameStateManager);
		DepInjector.MapProvider<SoundManager>(provider, ref soundManager);

		// Rich presence is set both when its manager arrives and each time the screen becomes
		// active.
		if (DepInjector.MapProvider<RichPresenceManager>(provider, ref richPresenceManager))
		{
			richPresenceManager.SetMainMenuState();
		}
	}

	/// <summary>
	/// GetScreenName
	/// </summary>
	public override ScreenName GetScreenName()
	{
		return ScreenName.MainMenu;
	}

	/// <summary>
	/// GetScreenPriority
	/// </summary>
	public override ScreenManager.ScreenPriority GetScreenPriority()
	{
		// Bottom priority keeps this screen underneath the screens opened from it.
		return ScreenManager.ScreenPriority.Bottom;
	}

	public override Hud.State GetHudState()
	{
		return Hud.State.Hidden;
	}

	/// <summary>
	/// Start
	/// </summary>
	protected override void Start()
	{
		base.Start();

		// Lets WaitAndStartMusic start music when the loading transition begins. The listener is
		// removed in OnDestroy.
		LoadingScreen.TransitionStartingSignal.AddListener(FadingInAfterLoadingComplete);
	}

	/// <summary>
	/// OnDestroy
	/// </summary>
	protected override void OnDestroy()
	{
		base.OnDestroy();

		// Stops both coroutines and the outpost ambience so nothing keeps running after the screen
		// is gone.
		showDialogueCoroutine?.Stop();
		startMusicCoroutine?.Stop();

		soundManager?.StopAllSfxByTag("OutpostLoop");

		LoadingScreen.TransitionStartingSignal.RemoveListener(FadingInAfterLoadingComplete);
	}

	/// <summary>
	/// CanInitialized
	/// </summary>
	protected override bool CanInitialize()
	{
		// Initialize dereferences all three managers without null checks, so initialization waits
		// until each has been injected.
		return base.CanInitialize() && saveManager != null && gameStateManager != null && soundManager != null;
	}

	/// <summary>
	/// Initialize
	/// </summary>
	protected override void Initialize()
	{
		Log.Info(LogGroups.Gameflow, "Entered Main Menu");
		
		// Super will listen for input and control selection state change
		base.Initialize();
		// Runs before ResetButtons, whose refresh reads the unlock state that locks the challenges
		// button.
		saveManager.CheckForNewUnlocks();
		ResetButtons();

		// Stopping any earlier instance keeps two music coroutines from running at once.
		startMusicCoroutine?.Stop();
		startMusicCoroutine = this.StartCoroutineController(WaitAndStartMusic());

		// Swaps the train ambience loop for the outpost loop.
		soundManager.StopAllSfxByTag("TrainLoop");
		soundManager.PlayAllSfxByTag("OutpostLoop");

		// The dialog receives the same injected managers, so this call must follow their
		// injection.
		startRunOptionsDialog.Initialize(screenManager, gameStateManager, saveManager, soundManager);

		saveManager.ProcessSaveFileCache();

		SetupUIBasedOnLoginState();

		
		// Prompts for a player ID only on platforms that need one to play and when none is held
		// yet.
		if(!AppManager.PlatformServices.HasPlayerID() && AppManager.PlatformServices.IsPlayerIDNeededForPlay())
		{
			AppManager.PlatformServices.ShowAcquirePlayerIdDialog(screenManager, null);
		}
		
		// This will disable the progression UI by default to avoid state issues
		DisplayProgressionUI(false);

		if (saveManager.ShouldJumpToFtueRun())
		{
			saveManager.JumpToFtueRun();
		}

		showDialogueCoroutine?.Stop();
		// Restarted on each Initialize after stopping any earlier run.
		showDialogueCoroutine = this.StartCoroutineController(ShowDialogueCoroutine());
	}

	private void FadingInAfterLoadingComplete()
	{
		fadingInAfterLoadingComplete = true;
	}

	private IEnumerator WaitAndStartMusic()
	{
		// Continues on whichever comes first: the loading transition starting or the loading
		// screen no longer working.
		yield return new WaitUntil(
			() => fadingInAfterLoadingComplete || !LoadingScreen.IsWorking()
		);

		BalanceData balanceData = saveManager.GetBalanceData();
		// Waits the configured delay, then cross-fades to the outpost music over the configured
		// time and returns the mix to the Base snapshot.
		yield return CoroutineHelper.DelayForTimeOrFrameEquivalent(balanceData.GetMusicStartAfterLoadScreenDelayTimeLongSecs());
		soundManager.PlayMusic("Outpost", balanceData.GetMusicStartAfterLoadScreenCrossFadeTimeSecs());
		soundManager.TransitionToSnapshot("Base");

		// Clearing the handle marks the music start as done.
		startMusicCoroutine = null;
	}

	/// <summary>
	/// SetScreenActive
	/// </summary>
	public override void SetScreenActive(bool active)
	{
		// Deactivating stops the dialogue and tutorial sequence. Music and ambience are left
		// running.
		base.SetScreenActive(active);

		if (active) 
		{
			if (richPresenceManager != null)
			{
				richPresenceManager.SetMainMenuState();
			}
		}
		else 
		{
			showDialogueCoroutine?.Stop();
		}
	}

	public override void SetScreenInteractable(bool setInteractable)
	{
		// Read before the base call changes it, so the check below can detect a change from
		// non-interactable to interactable.
		var wasInterActable = IsInteractable();
		base.SetScreenInteractable(setInteractable);

		// Reruns the unlock check and the full dialogue sequence only when interactivity is
		// regained, navigation is allowed and no sequence is already running. Dialogue or unlocks
		// that became due while the menu was covered then show.
		if((showDialogueCoroutine == null || !showDialogueCoroutine.IsRunning()) 
		   && AllowUINavigation() 
		   && setInteractable 
		   && !wasInterActable)
		{
			saveManager.CheckForNewUnlocks();
			showDialogueCoroutine = this.StartCoroutineController(ShowDialogueCoroutine());
		}
	}

	protected override void ToggleScreenNavigation(bool canNavigate)
	{
		base.ToggleScreenNavigation(canNavigate);
		// Login state can change while navigation is off, so the buttons are refreshed whenever
		// navigation is re-enabled.
		if (canNavigate)
		{
			SetupUIBasedOnLoginState();
		}	
	}

	private void SetupUIBasedOnLoginState()
	{
		// Exits early while the main menu is inactive. This call can arrive from ResetButtons and
		// ToggleScreenNavigation at those times.
		if (screenManager.GetScreenActive(ScreenName.MainMenu) == false)
		{
			Log.Debug(LogGroups.UI, "SetupUIBasedOnLoginState called when Main Menu is not active");
			return;
		}

		var isChallengesUnlocked = saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.SpChallenges);
		// On platforms with user login, every menu button needs a valid player ID. Without one,
		// all of them are disabled and the user button is hidden.
		if(AppManager.PlatformServices.SupportsFeature(PlatformFeature.UserLogin))
		{
			var playerIdIsValid = AppManager.PlatformServices.HasPlayerID();
			dialogueFirstButton.Button.interactable = playerIdIsValid;
			dialogueSecondButton.Button.interactable = playerIdIsValid;
			dialogueThirdButton.Button.interactable = playerIdIsValid;
			dialogueFourthButton.Button.interactable = playerIdIsValid;

			// Locked unless there is a player ID and the feature is unlocked. Its interactable
			// state then follows the lock.
			expertChallengesButton.SetLocked(!playerIdIsValid || !isChallengesUnlocked);
			expertChallengesButton.Button.interactable = !expertChallengesButton.IsLocked();
			
			startRunButton.Button.interactable = playerIdIsValid;
			trainCustomizationButton.Button.interactable = playerIdIsValid;
			soulSaviorButton.Button.interactable = playerIdIsValid;
			compendiumButton.Button.interactable = playerIdIsValid;
			settingsButton.Button.interactable = playerIdIsValid;
			
			if(AppManager.PlatformServices.SupportsFeature(PlatformFeature.AllowUserSwitching))
			{
				changeUserButton.gameObject.SetActive(playerIdIsValid);
			}
			else
			{
				nonSwitchableUserButton.gameObject.SetActive(playerIdIsValid);
			}

			if(playerIdIsValid)
			{
				var displayName = AppManager.PlatformServices.GetPlayerDisplayName();
				if(AppManager.PlatformServices.SupportsFeature(PlatformFeature.AllowUserSwitching))
				{
					usernameLabel.SetTextSafe(displayName);
				}
				else
				{
					nonSwitchableUsernameLabel.SetTextSafe(displayName);
				}
			}
			
			// Reselects the default control after interactability changes, since the selected
			// button may have been disabled.
			screenManager.SelectDefaultGameObject(true);
		}
		else
		{
			// Without user login, only the feature unlock gates the challenges button, and both
			// user buttons stay hidden.
			expertChallengesButton.SetLocked(!isChallengesUnlocked);
			expertChallengesButton.Button.interactable = !expertChallengesButton.IsLocked();
			changeUserButton.gameObject.SetActive(false);
			nonSwitchableUserButton.gameObject.SetActive(false);
		}

		// Runs last, so for the four dialogue buttons the dialogue check below decides the final
		// interactable state.
		SetupDialogueUI();
	}

	private void SetupDialogueUI()
	{
		// Each dialogue button is visible and interactable only when the save reports dialogue for
		// that button's slot in the base game.
		var firstDialogueOptionEnabled = saveManager.DoesOutpostLocationHaveDialogue(dialogueFirstButton.GetSlotType(), DLC.None);
		dialogueFirstButton.gameObject.SetActive(firstDialogueOptionEnabled);
		dialogueFirstButton.Button.interactable = firstDialogueOptionEnabled;
		
		var secondDialogueOptionEnabled = saveManager.DoesOutpostLocationHaveDialogue(dialogueSecondButton.GetSlotType(), DLC.None);
		dialogueSecondButton.gameObject.SetActive(secondDialogueOptionEnabled);
		dialogueSecondButton.Button.interactable = secondDialogueOptionEnabled;

		var thirdDialogueOptionEnabled = saveManager.DoesOutpostLocationHaveDialogue(dialogueThirdButton.GetSlotType(), DLC.None);
		dialogueThirdButton.gameObject.SetActive(thirdDialogueOptionEnabled);
		dialogueThirdButton.Button.interactable = thirdDialogueOptionEnabled;
		
		var fourthDialogueOptionEnabled = saveManager.DoesOutpostLocationHaveDialogue(dialogueFourthButton.GetSlotType(), DLC.None);
		dialogueFourthButton.gameObject.SetActive(fourthDialogueOptionEnabled);
		dialogueFourthButton.Button.interactable = fourthDialogueOptionEnabled;
	}
	
	/// <summary>
	/// Steps run in a fixed order, and each waits for the previous one to finish.
	/// </summary>
	private IEnumerator ShowDialogueCoroutine()
	{
		blackOverlay.SetActive(true);
		yield return screenManager.TryShowStoryDialogueScreens(DLC.None, GetScreenName());
		blackOverlay.SetActive(false);
	
		yield return DisplayFeedbackReplyUI();
		yield return ShowCosmeticsTutorial();
		yield return ShowMalickaChallengesTutorial();
		// The progression objective must be active before the story-progress tutorial, which is
		// skipped unless that UI is enabled.
		DisplayProgressionUI(true);
		yield return ShowStoryProgressCriteriaTutorial();
		
		// Local flag captured by the completion callback. WaitWhile polls it each frame until the
		// popups report they are done.
		var showingPendingUnlocks = true;
		gameStateManager.TryShowPendingUnlocks(
			() => showingPendingUnlocks = false,
			new List<MetagameSaveData.UnlockedFeature>
			{
				MetagameSaveData.UnlockedFeature.Class,
				MetagameSaveData.UnlockedFeature.Covenant,
				MetagameSaveData.UnlockedFeature.SpChallenges,
				MetagameSaveData.UnlockedFeature.MasteryCardFrame,
				MetagameSaveData.UnlockedFeature.CardMastery,
				MetagameSaveData.UnlockedFeature.PyreHeart,
				MetagameSaveData.UnlockedFeature.Train,
				MetagameSaveData.UnlockedFeature.Room,
				MetagameSaveData.UnlockedFeature.Soul,
			});
		yield return new WaitWhile(() => showingPendingUnlocks);


		// Checks unlocks again and shows a second round with the same feature list. This picks up
		// unlocks recorded by this second check.
		saveManager.CheckForNewUnlocks();
		showingPendingUnlocks = true;
		gameStateManager.TryShowPendingUnlocks(
			() => showingPendingUnlocks = false,
			new List<MetagameSaveData.UnlockedFeature>
			{
				MetagameSaveData.UnlockedFeature.Class,
				MetagameSaveData.UnlockedFeature.Covenant,
				MetagameSaveData.UnlockedFeature.SpChallenges,
				MetagameSaveData.UnlockedFeature.MasteryCardFrame,
				MetagameSaveData.UnlockedFeature.CardMastery,
				MetagameSaveData.UnlockedFeature.PyreHeart,
				MetagameSaveData.UnlockedFeature.Train,
				MetagameSaveData.UnlockedFeature.Room,
				MetagameSaveData.UnlockedFeature.Soul,
			});
		yield return new WaitWhile(() => showingPendingUnlocks);
	}

	private IEnumerator DisplayFeedbackReplyUI() {
		// Opens the feedback reply screen only when a new player message exists, then waits for
		// that screen to complete.
		if (NetworkCaller.HasNewPlayerMessage()) {
			screenManager.SetScreenActive(ScreenName.FeedbackReply, true, null);
			bool feedbackOpen = true;
			screenManager.OnScreenCompleted(ScreenName.FeedbackReply, (screen) => {
				feedbackOpen = false;
			});
			yield return new WaitWhile(() => feedbackOpen);
		}
	}

	private IEnumerator ShowCosmeticsTutorial() {
		// Shown once, and only after the player has unlocked a room cosmetic. It first waits until
		// no screen that delays tutorials is active.
		if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.UnlockedFirstCosmetic) && saveManager.HasPlayerUnlockedAnyRoomCosmetics()) {
			yield return new WaitUntil(
				() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue()
			);

			// FtueSequenceActive stays set for the whole using block, which lasts until the
			// tutorial dialog closes.
			using(default(GameStateManager.FtueSequenceActive).SetActive())
			{
				// Marked complete before the dialog is shown, so it is not offered again even if
				// the dialog does not finish.
				saveManager.MarkOneTimeMessageComplete(OneTimeMessage.UnlockedFirstCosmetic);

				Dialog.Data tutorialDialog = new Dialog.Data {
					content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.UnlockedFirstCosmetic),
					anchor = Dialog.Anchor.Center,
					showOverlay = false,
					overlayBlocksInteraction = false,
					sfxCueToPlayOnOpen = "FTUE_DialogOpen"
				};

				// Highlights the train customization button and waits for the dialog to close. It
				// is told not to continue if the base screen changes.
				yield return screenManager.WaitForDialog(tutorialDialog, new CutoutOverlay.Data {
					targetRectTransform = trainCustomizationButton.GetTutorialHighlightRect(),
					shape = CutoutOverlay.Shape.Rectangle
				}, continueIfBaseScreenChanges:false);
			}
		}
	}
	
	private IEnumerator ShowMalickaChallengesTutorial() {
		if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.UnlockedPortalRuns) && saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.SpChallenges)) {
			yield return new WaitUntil(
				() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue()
			);

			using(default(GameStateManager.FtueSequenceActive).SetActive())
			{
				// Refreshes the buttons first so the challenges button is unlocked before it is
				// highlighted.
				SetupUIBasedOnLoginState();
				saveManager.MarkOneTimeMessageComplete(OneTimeMessage.UnlockedPortalRuns);

				Dialog.Data tutorialDialog = new Dialog.Data {
					content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.UnlockedPortalRuns),
					anchor = Dialog.Anchor.Bottom,
					showOverlay = false,
					overlayBlocksInteraction = false,
					sfxCueToPlayOnOpen = "FTUE_DialogOpen"
				};

				yield return screenManager.WaitForDialog(tutorialDialog, new CutoutOverlay.Data {
					targetRectTransform = expertChallengesButton.GetTutorialHighlightRect(),
					shape = CutoutOverlay.Shape.Rectangle
				}, continueIfBaseScreenChanges:false);
			}
		}
	}

	private IEnumerator ShowStoryProgressCriteriaTutorial() {
		// Requires the progression objective UI to be active, which depends on
		// DisplayProgressionUI(true) having found a visible objective.
		if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.StoryProgressCriteria) && progressionObjectiveUI.isActiveAndEnabled) {
			// Wait a frame for the uiObjective object to resize itself so that our dialog anchors below the whole thing
			yield return null;
			yield return new WaitUntil(
				() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue()
			);

			using(default(GameStateManager.FtueSequenceActive).SetActive())
			{
				saveManager.MarkOneTimeMessageComplete(OneTimeMessage.StoryProgressCriteria);

				Dialog.Data tutorialDialog = new Dialog.Data {
					content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.StoryProgressCriteria),
					anchor = Dialog.Anchor.Center,
					showOverlay = false,
					overlayBlocksInteraction = false,
					sfxCueToPlayOnOpen = "FTUE_DialogOpen"
				};

				yield return screenManager.WaitForDialog(tutorialDialog, new CutoutOverlay.Data {
					targetRectTransform = progressionObjectiveUI.transform as RectTransform,
					shape = CutoutOverlay.Shape.Rectangle
				}, continueIfBaseScreenChanges: false);
			}
		}
	}

	private void DisplayProgressionUI(bool visible)
	{
		// Hidden when visibility is off, when there is no next reward objective, or when that
		// objective is marked hidden.
		StoryProgressionData storyProgressionData = saveManager.GetNextRewardStoryProgressionData(DLC.None);
			
		if (visible && storyProgressionData != null && !storyProgressionData.IsHiddenObjective())
		{
			progressionObjectiveUI.gameObject.SetActive(true);
			progressionObjectiveUI.Set(storyProgressionData, saveManager);
		}
		else
		{
			progressionObjectiveUI.gameObject.SetActive(false);
		}
	}

	public override void OnLanguageChanged()
	{
		// Re-sets the objective only while it is shown, so its text is rebuilt in the new language
		// without making a hidden objective visible.
		if (progressionObjectiveUI.isActiveAndEnabled)
		{
			DisplayProgressionUI(true);
		}
	}

	public override IGameUIComponent GetDefaultGameUISelectable()
	{
		// Start Run is the control selected by default.
		return startRunButton.Button;
	}

	private bool GetSocialButtonsAreAnyActive() 
	{
		return AppManager.PlatformServices.SupportsFeature(PlatformFeature.DiscordRedirect);
	}
	
	public bool IsStartRunOptionsDialogOpen()
	{
		return startRunOptionsDialog.IsOpen;
	}
	
	public bool IsAnyDialogOpen()
	{
		// Any pushed navigation layer counts as an open dialog, not only the start-run dialog.
		return navigationLayerStack.Count > 0;
	}
	
	public void CloseDialogs()
	{
		if (startRunOptionsDialog.IsOpen)
		{
			startRunOptionsDialog.Close();
		}
	}

	public void EnableDLCToggle()
	{
	}

	public void DisableDLCToggle()
	{
	}

	public void OpenStartRunDialog()
	{
		// The close callback pops this same navigation layer and resets the buttons.
		startRunOptionsDialog.Open(HandleOptionsDialogClosed);
		PushNavigationLayer(startRunOptionsDialog);
	}

	/// <summary>
	/// Buttons are tried in order and the first one that accepts the input wins. Returns false when
	/// none of them does.
	/// </summary>
	private bool TryTriggerButton(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) 
	{
		if (dialogueFirstButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID)) 
		{
			// Each dialogue button opens one fixed dialogue slot as an optional outpost
			// appearance.
			screenManager.TryShowCharacterDialogueScreen(DialogueTriggerType.OptionalOutpostAppearance, DialogueSlotType.TheThirdRail, DLC.None);
			SelectButton(dialogueFirstButton, ScreenName.CharacterDialogue);
		}
		else if (dialogueSecondButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID)) 
		{
			screenManager.TryShowCharacterDialogueScreen(DialogueTriggerType.OptionalOutpostAppearance, DialogueSlotType.GatheringAtThePyre, DLC.None);
			SelectButton(dialogueSecondButton, ScreenName.CharacterDialogue);
		}
		else if (dialogueThirdButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			screenManager.TryShowCharacterDialogueScreen(DialogueTriggerType.OptionalOutpostAppearance, DialogueSlotType.TheDistantCliffs, DLC.None);
			SelectButton(dialogueThirdButton, ScreenName.CharacterDialogue);
		}
		else if (dialogueFourthButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			screenManager.TryShowCharacterDialogueScreen(DialogueTriggerType.OptionalOutpostAppearance, DialogueSlotType.AChanceEncounter, DLC.None);
			SelectButton(dialogueFourthButton, ScreenName.CharacterDialogue);
		}
		else if (expertChallengesButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID)) 
		{
			PrepareForMusicTransition("Alt");
			// Challenge assets load through a loading-screen task. The screen opens only in the
			// task's callback, and the snapshot switch waits for that open and for loading to
			// finish.
			LoadingScreen.AddTask(new LoadClassSelectionAssets(AssetLoadingManager.LoadLayer.ChallengeProgress,() =>
			{
				screenManager.SetScreenActive(ScreenName.ChallengeProgress, true, TriggerMusicTransition);
				SelectButton(expertChallengesButton, ScreenName.ChallengeProgress);
			}));
		}
		else if (startRunButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID)) 
		{
			OpenStartRunDialog();
			SelectButton(startRunButton);
		}
		else if (soulSaviorButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID)) 
		{
			HandleTheRiftStationSelected();
		}
		else if (trainCustomizationButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID)) 
		{
			// Each screen opened here sets up a deferred switch to the Alt snapshot, which fires
			// when TriggerMusicTransition runs as that screen's activation callback.
			PrepareForMusicTransition("Alt");
			screenManager.SetScreenActive(ScreenName.TrainCosmetics, true, TriggerMusicTransition);
			SelectButton(trainCustomizationButton, ScreenName.TrainCosmetics);
		}
		else if (compendiumButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID)) 
		{
			PrepareForMusicTransition("Alt");
			// The compendium also stops the outpost ambience loop.
			soundManager.StopAllSfxByTag("OutpostLoop");
			screenManager.SetScreenActive(ScreenName.Compendium, true, TriggerMusicTransition);
			SelectButton(compendiumButton, ScreenName.Compendium);
		}
		else if (settingsButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID)) 
		{
			screenManager.TryHandleSettingsInput(InputManager.Controls.Settings);
			SelectButton(settingsButton, ScreenName.Settings);
		}
		else 
		{
			return false;
		}

		return true;
	}

	private void HandleTheRiftStationSelected()
	{
		// Without DLC.Railforged, the platform's DLC info is shown and no screen opens.
		if (saveManager.IsDlcInstalled(DLC.Railforged))
		{
			PrepareForMusicTransition("Alt");
			screenManager.SetScreenActive(ScreenName.SoulSavior, true, TriggerMusicTransition);
			SelectButton(soulSaviorButton, ScreenName.SoulSavior);
		}
		else
		{
			AppManager.PlatformServices.TryShowDlcInfo(DLC.Railforged, (_) => {});
			Log.Debug(LogGroups.UI, "Calling TryShowDlcInfo");
		}
	}

	private void PrepareForMusicTransition(string snapshotName)
	{
		// On platforms that mute music on transitions, the mix mutes at once and the snapshot
		// switch is delayed by the cross-fade time. Elsewhere the delay is 0, so the switch
		// happens as soon as the screen is ready.
		if(AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
		{
			soundManager.TransitionToSnapshot("Mute");
		}
		var delay = AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions) ? saveManager.GetBalanceData().GetMusicStartAfterLoadScreenCrossFadeTimeSecs() : 0;
		screenReadyForAltMusic = false;
		// Runs on the global behaviour, so this screen being deactivated or destroyed does not
		// stop it.
		GlobalMonoBehavior.Inst.StartCoroutine(StartMusicSnapshotAfterDelay(snapshotName, delay, soundManager));
	}

	private static void TriggerMusicTransition(IScreen a)
	{
		screenReadyForAltMusic = true;
	}

	private static IEnumerator StartMusicSnapshotAfterDelay(string snapshotName, float delayPreTransitionInSeconds, SoundManager soundManager)
	{
		yield return new WaitUntil(
			() => screenReadyForAltMusic && !LoadingScreen.IsWorking()
		);

		// The delay applies only after the screen is ready and loading has stopped.
		yield return new WaitForSeconds(delayPreTransitionInSeconds);
		soundManager.TransitionToSnapshot(snapshotName);	
	}

	private void HandleOptionsDialogClosed()
	{
		// Undoes the navigation layer pushed by OpenStartRunDialog.
		PopNavigationLayer(startRunOptionsDialog);
		ResetButtons();
	}

	private void ResetButtons()
	{
		CollectMenuButtons();

		foreach(var button in menuButtons) 
		{
			button.ResetButton();
		}

		// Refreshes the login-based UI only when at least one menu button is assigned.
		if(menuButtons.Count > 0) 
		{
			SetupUIBasedOnLoginState();
		}
	}

	private void SelectButton(MainMenuButton selectedButton, ScreenName openedScreen = ScreenName.NONE)
	{
		// Without a screen, no completion reset is registered. Start Run relies on
		// HandleOptionsDialogClosed for its reset.
		if (openedScreen != ScreenName.NONE)
		{
			// Registers a callback that resets the menu buttons when the opened screen completes.
			screenManager.OnScreenCompleted(openedScreen, (screen) => ResetButtons());
		}
	}

	private void CollectMenuButtons() 
	{
		if(menuButtons == null)
		{
			menuButtons = new List<MainMenuButton>();
		}

		menuButtons.Clear();
		AddIfNotNull(menuButtons, expertChallengesButton);
		AddIfNotNull(menuButtons, startRunButton);
		AddIfNotNull(menuButtons, trainCustomizationButton);
		AddIfNotNull(menuButtons, soulSaviorButton);
		AddIfNotNull(menuButtons, compendiumButton);
		AddIfNotNull(menuButtons, settingsButton);
	}

	/// <summary>
	/// Uses the UnityEngine.Object equality check, so unassigned or destroyed buttons are skipped.
	/// </summary>
	private static void AddIfNotNull<T>(List<T> list, T item) where T : UnityEngine.Object
	{
		if(item != null)
		{
			list.Add(item);
		}
	}

	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// First go through overlays - pass input to the start run dialog if open
		if(startRunOptionsDialog.IsOpen 
		   && startRunOptionsDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
		{
			return true;
		}

		// Next go through the main menu options - pass input if active.
		if(TryTriggerButton(mapping, triggeredUI, triggeredMappingID))
		{
			return true;
		}

		// Pressing Escape while on the MainMenu will open the Settings overlay
		if (triggeredMappingID == InputManager.Controls.Escape)
		{
			screenManager.TryHandleSettingsInput(InputManager.Controls.Settings);
			// Plays the menu-open sound here, outside TryTriggerButton's settings branch.
			SoundManager.PlaySfxSignal.Dispatch("UI_Click_MainMenuOpen");
			SelectButton(settingsButton, ScreenName.Settings);
			return true;
		}
		
		// A click on a UI element that has a UrlButton activates it, but only if the input is not
		// a hold.
		if (InputHelper.IsClickInput(triggeredMappingID, mapping)) 
		{
			var url = triggeredUI?.GetUISubComponent<UrlButton>();
			if (url != null 
				&& mapping.IsNotHeld()) 
			{
				url.Activate();

				return true;
			}
		}

		
		switch(triggeredMappingID)
		{
			// Shows the DLC-required indicator when the pointer enters the soul savior button
			// while DLC.Railforged is not installed. Leaving the button hides it.
			case InputManager.Controls.PointerEnter:
				if (triggeredUI != null && triggeredUI.IsGameUIComponent(soulSaviorButton.Button))
				{
					var isSoulInstalled = saveManager.IsDlcInstalled(DLC.Railforged);
					dlcRequiredIndicator.SetActive(!isSoulInstalled);
				}
				break;
			case InputManager.Controls.PointerExit:
				if (triggeredUI != null && triggeredUI.IsGameUIComponent(soulSaviorButton.Button) &&
				    dlcRequiredIndicator.activeSelf)
				{
					dlcRequiredIndicator.SetActive(false);
				}
				
				break;
			// Opens the player ID dialog to switch users, but only while the change-user button is
			// shown and the platform supports both login and user switching.
			case InputManager.Controls.AccessHud:
				if (changeUserButton.gameObject.activeSelf 
				    && AppManager.PlatformServices.SupportsFeature(PlatformFeature.UserLogin) 
				    && AppManager.PlatformServices.SupportsFeature(PlatformFeature.AllowUserSwitching)) 
				{
					AppManager.PlatformServices.ShowAcquirePlayerIdDialog(screenManager, null);
					
					return true;
				}
				break;
		}
		// Input that reaches this point is reported as handled in every case.
		return true;
	}
}
