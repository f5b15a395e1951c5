/*
 * Runs the pause menu: Initialize takes the managers and a settings callback, then picks which
 * run, navigation and info buttons are visible from save state, run type and which screens are
 * open. Update recomputes which buttons can be pressed every frame, and all of its checks tolerate
 * a null saveManager. ApplyScreenInput passes input to the base dialog first, then tries each
 * button in a fixed order. The main menu, dimensional portal, rift station and quit actions go
 * through ConfirmQuit, and abandoning goes through ConfirmAbandon. The Should* and Is* predicates
 * read the shared saveManager, combatManager, screenManager and roomManager references.
 */
using System;
using LansaLix;
using UnityEngine;

public class PauseDialog : ScreenDialog
{
    [Header("Run Info")]
    [SerializeField]
    private GameObject runInfoSection;

    [SerializeField]
    private RunInfo runInfo;

    [SerializeField]
    private GameObject runOptionsSection;

    [SerializeField]
    private GameUISelectableButton abandonRunButton;

    [SerializeField]
    private TMPro.TMP_Text abandonRunButtonLabel;

    [SerializeField]
    private GameUISelectableButton quickRestartButton;

    [SerializeField]
    private GameUISelectableButton restartBattleButton;

    [SerializeField]
    private GameUISelectableButton lockedRestartBattleButton;

    [SerializeField]
    private TMPro.TMP_Text restartBattleNormalLabel;

    [SerializeField]
    private TMPro.TMP_Text restartBattleAllUsedLabel;

    [SerializeField]
    private LocalizedTooltipProvider lockedRestartBattleTooltipProvider;

    [Header("Options")]
    [SerializeField]
    private GameUISelectableButton settingsButton;

    [SerializeField]
    private GameUISelectableButton compendiumButton;

    [SerializeField]
    private GameUISelectableButton runHistoryButton;

    [SerializeField]
    private GameUISelectableButton creditsButton;

    [SerializeField]
    private GameUISelectableButton discordButton;

    [SerializeField]
    private GameUISelectableButton mainMenuButton;

    [SerializeField]
    private GameUISelectableButton dimensionalPortalButton;

    [SerializeField]
    private GameUISelectableButton riftStationButton;

    [SerializeField]
    private GameUISelectableButton quitButton;

    [Header("Info")]
    [SerializeField]
    private GameObject musicLabelRoot;

    [SerializeField]
    private TMPro.TMP_Text musicLabel;

    [Header("Localization")]
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string confirmQuitInEventKey;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string confirmAbandonRunKey;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string confirmAbandonRunWinstreakKey;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string confirmRestartBattleKey;

    /// <summary>
    /// Set only by Initialize. Before then, the null checks in the predicates below make Update
    /// disable the restart-style buttons.
    /// </summary>
    private SaveManager saveManager;

    private ScreenManager screenManager;

    private GameStateManager gameStateManager;

    private CardStatistics cardStatistics;

    private SoundManager soundManager;

    private ReplayManager replayManager;

    private CombatManager combatManager;

    private RoomManager roomManager;

    /// <summary>
    /// Run by the settings button through a null-conditional call, so passing null only makes that
    /// button do nothing.
    /// </summary>
    private Action settingsCallback;

    public void Initialize(SaveManager saveManager, ScreenManager screenManager, GameStateManager gameStateManager, CardStatistics cardStatistics, SoundManager soundManager, ReplayManager replayManager, CombatManager combatManager, RoomManager roomManager, Action settingsCallback)
    {
        this.saveManager = saveManager;
        this.screenManager = screenManager;
        this.gameStateManager = gameStateManager;
        this.settingsCallback = settingsCallback;
        this.cardStatistics = cardStatistics;
        this.soundManager = soundManager;
        this.replayManager = replayManager;
        this.combatManager = combatManager;
        this.roomManager = roomManager;
        // The run info section needs a saved run, an active gameplay screen and a living player.
        // Its activeSelf is then reused as a flag that hides run history and credits below.
        runInfoSection.SetActive(saveManager.HasRun(RunType.None, "") && screenManager.IsGameplayScreenActive() && saveManager.IsAlive());
        if (runInfoSection.activeSelf)
        {
            runInfo.Initialize(saveManager);
            // Only a first value. Update overwrites it every frame and also requires
            // ShouldEnableRestartButtons.
            quickRestartButton.interactable = !saveManager.IsVictorious();
            abandonRunButton.interactable = ShouldEnableAbandonRunButton();
            quickRestartButton.gameObject.SetActive(ShouldShowQuickRestartButton());
        }
        // FTUE runs hide run options until the distance is above zero. At distance 0 they are
        // hidden, and at distance 1 they are shown.
        runOptionsSection.SetActive(!saveManager.IsFtueRun || saveManager.GetCurrentDistance() > 0);
        // The parent object is toggled, so the button and its labels appear or disappear together.
        // RefreshRestartBattleButton then sets which label shows.
        restartBattleButton.transform.parent.gameObject.SetActive(ShouldShowRestartBattleButton());
        RefreshRestartBattleButton();
        // The locked variant depends only on being in battle during an FTUE run, not on the
        // restarts-per-battle count.
        lockedRestartBattleButton.gameObject.SetActive(ShouldShowLockedRestartBattleButton());
        compendiumButton.gameObject.SetActive(!screenManager.GetScreenActive(ScreenName.Compendium));
        discordButton.gameObject.SetActive(AppManager.PlatformServices.SupportsFeature(PlatformFeature.DiscordRedirect) && !screenManager.GetScreenActive(ScreenName.RunSetup) && !CoreUtil.IsPaxDemoBuild());
        // Run history and credits are both hidden while run info is showing or run setup is
        // active. Run history is also hidden when its own screen is already open.
        runHistoryButton.gameObject.SetActive(!screenManager.GetScreenActive(ScreenName.RunHistory) && !runInfoSection.activeSelf && !screenManager.GetScreenActive(ScreenName.RunSetup));
        bool flag = !runInfoSection.activeSelf && !screenManager.GetScreenActive(ScreenName.RunSetup);
        creditsButton.gameObject.SetActive(flag);
        // At most one of the main menu, dimensional portal and rift station buttons can be
        // visible, chosen by run type. Each shown case still hides its button on certain top full
        // screens and in FTUE runs, and other run types show none of them.
        switch (saveManager.GetRunType())
        {
            case RunType.MalickaChallenge:
                dimensionalPortalButton.gameObject.SetActive(screenManager.GetTopFullScreen() != ScreenName.ChallengeProgress && screenManager.GetTopFullScreen() != ScreenName.MainMenu && screenManager.GetTopFullScreen() != ScreenName.SoulSavior && screenManager.GetTopFullScreen() != ScreenName.RunSetup && screenManager.GetTopFullScreen() != ScreenName.SoulSaviorRunSetup && !saveManager.IsFtueRun);
                mainMenuButton.gameObject.SetActive(value: false);
                riftStationButton.gameObject.SetActive(value: false);
                break;
            case RunType.RegionRun:
                riftStationButton.gameObject.SetActive(screenManager.GetTopFullScreen() != ScreenName.SoulSavior && screenManager.GetTopFullScreen() != ScreenName.MainMenu && screenManager.GetTopFullScreen() != ScreenName.RunSetup && screenManager.GetTopFullScreen() != ScreenName.SoulSaviorRunSetup && !saveManager.IsFtueRun);
                mainMenuButton.gameObject.SetActive(value: false);
                dimensionalPortalButton.gameObject.SetActive(value: false);
                break;
            case RunType.Daily:
            case RunType.Class:
            case RunType.Share:
            case RunType.Custom:
            case RunType.EditorSaveGame:
                mainMenuButton.gameObject.SetActive(screenManager.GetTopFullScreen() != ScreenName.MainMenu && screenManager.GetTopFullScreen() != ScreenName.SoulSavior && screenManager.GetTopFullScreen() != ScreenName.RunSetup && screenManager.GetTopFullScreen() != ScreenName.SoulSaviorRunSetup && !saveManager.IsFtueRun);
                dimensionalPortalButton.gameObject.SetActive(value: false);
                riftStationButton.gameObject.SetActive(value: false);
                break;
            default:
                mainMenuButton.gameObject.SetActive(value: false);
                dimensionalPortalButton.gameObject.SetActive(value: false);
                riftStationButton.gameObject.SetActive(value: false);
                break;
        }
        // The label appears only when the sound manager reports a non-empty track name.
        musicLabelRoot.SetActive(!string.IsNullOrEmpty(soundManager.currentTrackName));
        if (musicLabelRoot.activeSelf)
        {
            TextMeshProHelper.SetTextSafe(musicLabel, soundManager.currentTrackName);
        }
        // This only ever hides the quit button; otherwise its visibility is left as it was.
        if (!AppManager.PlatformServices.SupportsFeature(PlatformFeature.QuitGame) || CoreUtil.IsPaxDemoBuild())
        {
            quitButton.gameObject.SetActive(value: false);
        }
        // When the input mode uses navigation, focus starts on the settings button, the same one
        // GetDefaultGameUISelectable returns.
        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            settingsButton.Select();
        }
    }

    /// <summary>
    /// Runs every frame because the combat phase, pyre state and restart count can change while the
    /// dialog is open.
    /// </summary>
    private void Update()
    {
        RefreshRestartBattleButton();
        RefreshAbandonRunButton();
        mainMenuButton.interactable = ShouldEnableRestartButtons();
        dimensionalPortalButton.interactable = ShouldEnableRestartButtons();
        riftStationButton.interactable = ShouldEnableRestartButtons();
        quitButton.interactable = ShouldEnableRestartButtons();
        // Quick restart also stays disabled after a victory, matching the value set in Initialize.
        quickRestartButton.interactable = ShouldEnableRestartButtons() && !saveManager.IsVictorious();
    }

    /// <summary>
    /// The base dialog gets the first chance at the input. After that, the first button whose
    /// TryTrigger accepts it consumes it, and false is returned only when nothing matched.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }
        if (mainMenuButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // Music stops with the balance data's crossfade time before ConfirmQuit decides
            // whether to ask for confirmation.
            soundManager.StopMusic(saveManager.GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
            ConfirmQuit(ReturnToMainMenu);
            return true;
        }
        if (dimensionalPortalButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            soundManager.StopMusic(saveManager.GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
            ConfirmQuit(ReturnToDimensionalPortal);
            return true;
        }
        if (riftStationButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            soundManager.StopMusic(saveManager.GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
            ConfirmQuit(ReturnToRiftStation);
            return true;
        }
        if (quitButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            ConfirmQuit(QuitGame);
            return true;
        }
        // If the game is already over, abandon just leaves, routing by run type without a prompt.
        // Otherwise it asks for confirmation only while the player is alive and not victorious,
        // and abandons directly in any other case.
        if (abandonRunButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            if (saveManager.GetGameSequence() == SaveData.GameSequence.GameOver)
            {
                soundManager.StopMusic(saveManager.GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
                switch (saveManager.GetRunType())
                {
                    case RunType.MalickaChallenge:
                        ReturnToDimensionalPortal();
                        break;
                    case RunType.RegionRun:
                        ReturnToRiftStation();
                        break;
                    default:
                        ReturnToMainMenu();
                        break;
                }
            }
            else if (ShowAbandonRunConfirmation())
            {
                ConfirmAbandon(AbandonRun);
            }
            else
            {
                AbandonRun();
            }
            return true;
        }
        if (quickRestartButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // The restart reuses the current run type, the challenge or share id and a copy of the
            // starting conditions. The dialog closes inside QuickRestart's callback rather than
            // straight away.
            gameStateManager.QuickRestart(saveManager.GetRunType(), saveManager.GetChallengeOrShareId(), saveManager.GetStartingConditionsCopy(), delegate
            {
                Close();
            });
            return true;
        }
        if (restartBattleButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // When no confirmation applies (dead or victorious), the press is still consumed but
            // nothing restarts.
            if (ShowRestartBattleConfirmation())
            {
                screenManager.ShowConfirmationDialog(confirmRestartBattleKey.Localize(), delegate
                {
                    saveManager.RestartBattle();
                });
            }
            return true;
        }
        if (compendiumButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            screenManager.ShowScreen(ScreenName.Compendium);
            Close();
            return true;
        }
        if (settingsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            settingsCallback?.Invoke();
            return true;
        }
        if (runHistoryButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // The setup callback passes the save manager to the run history screen after it is
            // shown, and the pause dialog then closes.
            screenManager.ShowScreen(ScreenName.RunHistory, delegate(IScreen screen)
            {
                (screen as RunHistoryScreen).Setup(saveManager);
            });
            Close();
            return true;
        }
        if (creditsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            soundManager.StopMusic(0.25f);
            screenManager.ShowScreen(ScreenName.Credits);
            Close();
            return true;
        }
        if (discordButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // The link action comes from a UrlButton subcomponent of the triggered UI. If there is
            // none, the input is still reported as handled.
            UrlButton component = triggeredUI?.GetUISubComponent<UrlButton>();
            if (component != null)
            {
                component.Activate();
            }
            return true;
        }
        return false;
    }

    public IGameUIComponent GetDefaultGameUISelectable()
    {
        return settingsButton;
    }

    /// <summary>
    /// Confirmation is asked for only while a story event screen is active; otherwise the action
    /// runs at once.
    /// </summary>
    private void ConfirmQuit(Action callback)
    {
        if (screenManager.GetScreenActive(ScreenName.StoryEvent))
        {
            screenManager.ShowConfirmationDialog(confirmQuitInEventKey.Localize(), callback);
        }
        else
        {
            callback();
        }
    }

    private void ConfirmAbandon(Action callback)
    {
        // gameStateManager chooses between the plain and the winstreak message keys and localizes
        // the result.
        string confirmAbandonRunKey = gameStateManager.LocalizeConfirmationMessageWithWinstreak(this.confirmAbandonRunKey, confirmAbandonRunWinstreakKey);
        screenManager.ShowConfirmationDialog(confirmAbandonRunKey, callback);
    }

    /// <summary>
    /// Challenge runs go back to the dimensional portal, and every other run type goes to the main
    /// menu.
    /// </summary>
    private void ReturnToOutpost()
    {
        if (saveManager.GetRunType() == RunType.MalickaChallenge)
        {
            ReturnToDimensionalPortal();
        }
        else
        {
            ReturnToMainMenu();
        }
    }

    /// <summary>
    /// The three return paths share one order: clear the multiplayer run type, close, leave the
    /// game, navigate, then reset card statistics. Only the destination differs.
    /// </summary>
    private void ReturnToMainMenu()
    {
        AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
        Close();
        gameStateManager.LeaveGame();
        screenManager.ReturnToMainMenu();
        cardStatistics.ResetAllStats();
    }

    private void ReturnToDimensionalPortal()
    {
        AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
        Close();
        gameStateManager.LeaveGame();
        screenManager.ReturnToDimensionalPortal(saveManager.GetSpChallengeData());
        cardStatistics.ResetAllStats();
    }

    private void ReturnToRiftStation()
    {
        AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
        Close();
        gameStateManager.LeaveGame();
        screenManager.ReturnToRiftStation();
        cardStatistics.ResetAllStats();
    }

    /// <summary>
    /// Unlike the return paths, this neither closes the dialog nor resets card statistics before
    /// the application quits.
    /// </summary>
    private void QuitGame()
    {
        gameStateManager.LeaveGame();
        Application.Quit();
    }

    /// <summary>
    /// The abandon is recorded as a replay entry before the game ends with a Defeat reason.
    /// </summary>
    private void AbandonRun()
    {
        soundManager.StopMusic(saveManager.GetBalanceData().GetMusicStopBeforeLoadScreenCrossFadeTimeSecs());
        Close();
        replayManager.RecordEntry(new ReplayEntryAbandonRun());
        gameStateManager.EndGame(GameStateManager.EndGameReason.Defeat);
    }

    private bool ShowAbandonRunConfirmation()
    {
        if (saveManager.IsAlive())
        {
            return !saveManager.IsVictorious();
        }
        return false;
    }

    private void RefreshAbandonRunButton()
    {
        abandonRunButton.interactable = ShouldEnableAbandonRunButton();
    }

    /// <summary>
    /// A victorious endless run can still be abandoned, while a victorious normal run cannot. Both
    /// cases still need ShouldEnableRestartButtons to pass.
    /// </summary>
    private bool ShouldEnableAbandonRunButton()
    {
        if (ShouldEnableRestartButtons())
        {
            if (!saveManager.IsVictorious())
            {
                return true;
            }
            if (saveManager.IsEndlessRun)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs every frame. The normal label shows while restarts remain, and the "all used" label
    /// shows once they run out.
    /// </summary>
    private void RefreshRestartBattleButton()
    {
        restartBattleButton.interactable = ShouldEnableRestartBattleButton();
        bool flag = !HaveUsedAllOurRestarts();
        restartBattleNormalLabel.gameObject.SetActive(flag);
        restartBattleAllUsedLabel.gameObject.SetActive(!flag);
    }

    private bool ShouldShowRestartBattleButton()
    {
        if (saveManager == null)
        {
            return false;
        }
        if (saveManager.GetGameSequence() != SaveData.GameSequence.InBattle)
        {
            return false;
        }
        // A per-battle limit of zero hides the restart-battle button entirely.
        if (saveManager.GetNumRestartsPerBattle() == 0)
        {
            return false;
        }
        return true;
    }

    private bool ShouldShowLockedRestartBattleButton()
    {
        if (saveManager == null)
        {
            return false;
        }
        if (saveManager.GetGameSequence() != SaveData.GameSequence.InBattle)
        {
            return false;
        }
        if (!saveManager.IsFtueRun)
        {
            return false;
        }
        return true;
    }

    private bool ShouldEnableRestartBattleButton()
    {
        if (!ShouldShowRestartBattleButton())
        {
            return false;
        }
        if (!ShouldEnableRestartButtons())
        {
            return false;
        }
        if (HaveUsedAllOurRestarts())
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// A negative per-battle limit never counts as used up. With a limit of 2, one used restart
    /// gives false and two give true; with -1, the result is false whatever the count.
    /// </summary>
    private bool HaveUsedAllOurRestarts()
    {
        if (saveManager == null)
        {
            return false;
        }
        int numRestartsPerBattle = saveManager.GetNumRestartsPerBattle();
        int numRestartsUsedThisBattle = saveManager.GetReplayData().GetNumRestartsUsedThisBattle();
        if (numRestartsPerBattle < 0)
        {
            return false;
        }
        if (numRestartsUsedThisBattle < numRestartsPerBattle)
        {
            return false;
        }
        return true;
    }

    private bool IsInPreviewMode()
    {
        if (saveManager != null)
        {
            return saveManager.PreviewMode;
        }
        return false;
    }

    private bool ShowRestartBattleConfirmation()
    {
        if (saveManager.IsAlive())
        {
            return !saveManager.IsVictorious();
        }
        return false;
    }

    private bool ShouldShowQuickRestartButton()
    {
        if (saveManager.IsMultiplayerRun())
        {
            return false;
        }
        if (saveManager.IsFtueRun)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Every link is null-conditional, so a missing room manager, pyre room or heart counts as not
    /// dead.
    /// </summary>
    private bool IsPyreDead()
    {
        if (roomManager?.GetPyreRoom()?.GetPyreHeart()?.IsDead ?? false)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// With a combat manager present, these buttons are allowed only during the monster turn or
    /// while region selection is open. Without a combat manager the phase check is skipped. Preview
    /// mode or a dead pyre heart disables them in every case.
    /// </summary>
    private bool ShouldEnableRestartButtons()
    {
        if (saveManager == null)
        {
            return false;
        }
        if (combatManager != null && combatManager.GetCombatPhase() != CombatManager.Phase.MonsterTurn && !screenManager.GetScreenActive(ScreenName.RegionSelection))
        {
            return false;
        }
        if (IsInPreviewMode())
        {
            return false;
        }
        if (IsPyreDead())
        {
            return false;
        }
        return true;
    }

    public GameUISelectableButton GetAbandonButton()
    {
        return abandonRunButton;
    }
}
