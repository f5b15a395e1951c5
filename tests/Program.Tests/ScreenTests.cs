using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using LansaLix;
using LansaLix.Loading;
using Start;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Program.Tests.ScreenWorld;

namespace Program.Tests
{
    public class ScreenTests
    {
        [Fact]
        public void TheTitleLeadsThroughFirstTimeSettingsAndTheIntroToTheMainMenu()
        {
            ToTitle();
            try
            {
                ReturningPlayer();
                Press(KeyCode.Space);
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.FirstTimeSettings && !LoadingScreen.IsWorking()));
                // A single screen's scene replaces the one before it.
                Assert.False(SceneManager.GetSceneByName("IntroStart").IsValid());
                Assert.Null(Screens.GetScreen(ScreenName.IntroStart));

                var settings = (FirstTimeSettingsScreen)Screens.GetScreen(ScreenName.FirstTimeSettings);
                Click(Part<Component>(settings, "confirmButton"));

                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.MainMenu));
                Assert.True(Save.HasSeenOneTimeMessage(OneTimeMessage.FirstTimeSettings));
                Assert.True(Save.HasSeenOneTimeMessage(OneTimeMessage.SeenIntroFmv));
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void SettingsOpenOverTheMainMenuAndTheCloseKeyPutsThemAway()
        {
            ToTitle();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                Click(Part<MainMenuButton>(menu, "settingsButton").Button);

                Assert.True(Until(() => Screens.GetTopScreen() == ScreenName.Settings));
                Assert.Equal(ScreenName.MainMenu, Screens.GetTopFullScreen());
                Assert.False(menu.IsInteractable());

                Press(KeyCode.Backspace);
                Assert.True(Until(() => !Screens.GetScreenActive(ScreenName.Settings)));
                Assert.Equal(ScreenName.MainMenu, Screens.GetTopScreen());
                Assert.True(menu.IsInteractable());
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void TheCompendiumCoversTheMainMenuUntilItIsClosed()
        {
            ToTitle();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                Click(Part<MainMenuButton>(menu, "compendiumButton").Button);

                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.Compendium && !LoadingScreen.IsWorking()));
                Assert.True(Screens.GetScreenActive(ScreenName.MainMenu));
                Assert.False(menu.GetComponentInParent<Canvas>().enabled);

                Press(KeyCode.Backspace);
                Assert.True(Until(() => !Screens.GetScreenActive(ScreenName.Compendium) && !LoadingScreen.IsWorking()));
                Assert.Equal(ScreenName.MainMenu, Screens.GetTopFullScreen());
                Assert.True(menu.GetComponentInParent<Canvas>().enabled);
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void TheCreditsFromThePauseMenuPlayAndGoBackToTheMainMenu()
        {
            ToTitle();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                Click(Part<MainMenuButton>(menu, "settingsButton").Button);
                Until(() => Screens.GetTopScreen() == ScreenName.Settings);
                bool creditsShown = false;
                Screens.OnScreenActivated(ScreenName.Credits, _ => creditsShown = true);

                var pause = Part<PauseDialog>(Screens.GetScreen(ScreenName.Settings), "pauseDialog");
                Click(Part<Component>(pause, "creditsButton"));

                Assert.True(Until(() => creditsShown));
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.MainMenu && !LoadingScreen.IsWorking()));
                Assert.False(Screens.GetScreenActive(ScreenName.Credits));
                Assert.False(Screens.GetScreenActive(ScreenName.Settings));
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void KeyboardSelectsTheDefaultButtonAndSubmitOpensTheRunDialog()
        {
            ToTitle();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                Assert.Null(InputManager.Inst.GetSelectedGameUIComponent());

                // A direction key takes the game to keyboard navigation, which selects the screen's default.
                Press(KeyCode.DownArrow);
                Assert.Equal(InputDeviceType.Keyboard, InputManager.Inst.currentInputDeviceMode);
                Assert.Same(Part<MainMenuButton>(menu, "startRunButton").Button, InputManager.Inst.GetSelectedGameUIComponent());

                Press(KeyCode.Return);
                Assert.True(menu.IsStartRunOptionsDialogOpen());
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void DialogsStackAndTheDialogScreenClosesWithTheLastOne()
        {
            ToTitle();
            try
            {
                ToMainMenu();
                int confirmed = 0, cancelled = 0;
                Screens.ShowConfirmationDialog("Quit?", () => confirmed++, () => cancelled++);
                Screens.ShowNotificationDialog("Saved");
                Until(() => Screens.GetTopScreen() == ScreenName.Dialog);
                var dialogs = Part<List<Dialog>>(Screens.GetScreen(ScreenName.Dialog), "activeDialogStack");
                Assert.Equal(2, dialogs.Count);
                Dialog first = dialogs[0];

                // The close key goes to the top dialog only.
                Press(KeyCode.Backspace);
                Assert.True(Until(() => dialogs.Count == 1));
                Assert.Same(first, dialogs[0]);
                Assert.Equal(0, cancelled);
                Assert.True(Screens.GetScreenActive(ScreenName.Dialog));

                Click(first.GetButton1());
                Assert.True(Until(() => !Screens.GetScreenActive(ScreenName.Dialog)));
                Assert.Equal(1, confirmed);
                Assert.Equal(0, cancelled);
                Assert.Equal(ScreenName.MainMenu, Screens.GetTopScreen());
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void BackShowsTheLastFullScreenThatIsAcceptedOrElseTheMainMenu()
        {
            ToTitle();
            try
            {
                ToMainMenu();

                Screens.BackToPreviousScreen();
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.IntroStart && !LoadingScreen.IsWorking()));

                // Nothing in the history is accepted: the main menu.
                Screens.BackToPreviousScreen(new List<ScreenName> { ScreenName.Credits });
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.MainMenu && !LoadingScreen.IsWorking()));
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void TheLoadingScreenRunsItsTasksInOrderBehindTheFader()
        {
            ToTitle();
            try
            {
                var done = new List<string>();
                int completed = 0;
                void Complete() => completed++;
                LoadingScreen.TransitionCompleteSignal.AddListener(Complete);
                try
                {
                    IEnumerator TwoFrames(LoadingTask task)
                    {
                        yield return null;
                        yield return null;
                        done.Add("coroutine");
                    }
                    LoadingScreen.AddTask(new LoadWaitFrames(3, LoadingScreen.DisplayStyle.FullScreen, () => done.Add("frames")));
                    LoadingScreen.AddTask(new RunCoroutineTask(TwoFrames, LoadingScreen.DisplayStyle.FullScreen, () => done.Add("after coroutine")));
                    LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.FullScreen, () => done.Add("instantly")));

                    Assert.True(LoadingScreen.IsDisplaying());
                    Frames(1);
                    // A full-screen load blocks the screens under it.
                    Assert.False(Screens.GetScreen(ScreenName.IntroStart).IsInteractable());

                    Assert.True(Until(() => !LoadingScreen.IsDisplaying()));
                    Assert.Equal(new[] { "frames", "coroutine", "after coroutine", "instantly" }, done);
                    Assert.Equal(1, completed);
                    Assert.True(Screens.GetScreen(ScreenName.IntroStart).IsInteractable());
                }
                finally
                {
                    LoadingScreen.TransitionCompleteSignal.RemoveListener(Complete);
                }
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void ChoosingALanguageInTheSettingsRelabelsTheGame()
        {
            ToTitle(() =>
            {
                // The game's languages as its main language source holds them, before the language manager reads them.
                EngineHost.TryGetAsset("I2Languages", out object asset);
                LanguageSourceData source = ((LanguageSourceAsset)asset).mSource;
                source.mLanguages.Add(new LanguageData { Name = "French", Code = "fr" });
                TermData term = source.AddTerm("ScreenMainMenu_Settings", eTermType.Text, false);
                term.Languages = new[] { "Settings", "Options" };
            });
            try
            {
                MainMenuScreen menu = ToMainMenu();
                var label = new GameObject("label").AddComponent<TMPro.TextMeshProUGUI>();
                label.transform.SetParent(menu.transform);
                label.SetLocKey("ScreenMainMenu_Settings");
                Assert.Equal("Settings", label.text);
                int changes = 0;
                void Changed() => changes++;
                CoreSignals.LanguageChanged.AddListener(Changed);
                try
                {
                    Click(Part<MainMenuButton>(menu, "settingsButton").Button);
                    Until(() => Screens.GetTopScreen() == ScreenName.Settings);
                    var settings = Screens.GetScreen(ScreenName.Settings);
                    Click(Part<Component>(Part<PauseDialog>(settings, "pauseDialog"), "settingsButton"));
                    var dropdown = Part<GameUISelectableDropdown>(Part<SettingsDialog>(settings, "settingsDialog"), "languageDropdown");
                    Click(dropdown);
                    SettableLabel french = null;
                    foreach (SettableLabel option in dropdown.GetComponentsInChildren<SettableLabel>())
                        if (option.content.languageCode == "fr")
                            french = option;
                    Click(french);

                    Assert.Equal("fr", Preferences.Language);
                    Assert.Equal("fr", LocalizationManager.CurrentLanguageCode);
                    Assert.Equal(1, changes);
                    Assert.Equal("Options", label.text);
                }
                finally
                {
                    CoreSignals.LanguageChanged.RemoveListener(Changed);
                }
            }
            finally
            {
                LocalizationManager.CurrentLanguageCode = "en";
                Boot.Unload();
            }
        }
    }
}
