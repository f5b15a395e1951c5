/*
 * Tests of the player's settings and the compendium, driven from the title through the main menu
 * with TypedInput clicks, key presses and typed scripts. Each test goes to the title with ToTitle
 * and unloads Boot in a finally block, so a failed assertion still tears the scene down. Some
 * tests call Relaunch and then check that the settings chosen were kept, comparing preferences and
 * Unity's Screen, QualitySettings and Application values. OpenSettingsDialog and Choose are shared
 * by most tests: the first walks the menu to the settings dialog, and the second picks a dropdown
 * option by the text it shows.
 */
using System.Linq;
using LansaLix;
using LansaLix.Loading;
using Start;
using UnityEngine;
using Xunit;
using static Program.Tests.ScreenWorld;
using static Start.TypedInput;

namespace Program.Tests
{
    /// <summary>The player's options (graphics, game speed, the other settings) and the compendium's content.</summary>
    public class OptionsTests
    {
        /// <summary>The settings dialog, opened from the main menu's settings.</summary>
        static SettingsDialog OpenSettingsDialog()
        {
            // Two steps are needed: the menu's settings button opens the Settings screen, whose
            // pause dialog has its own settings button leading to the settings dialog.
            MainMenuScreen menu = ToMainMenu();
            Click(Part<MainMenuButton>(menu, "settingsButton").Button);
            // Waits until the Settings screen is on top before clicking inside it; the wait's
            // result is not asserted.
            Until(() => Screens.GetTopScreen() == ScreenName.Settings);
            var settings = Screens.GetScreen(ScreenName.Settings);
            Click(Part<Component>(Part<PauseDialog>(settings, "pauseDialog"), "settingsButton"));
            return Part<SettingsDialog>(settings, "settingsDialog");
        }

        /// <summary>Opens a dropdown of the dialog and clicks the option that shows <paramref name="text"/>.</summary>
        static void Choose(SettingsDialog dialog, string dropdownField, string text)
        {
            // The dropdown is clicked first, as a player opens it, before its option is clicked.
            var dropdown = Part<GameUISelectableDropdown>(dialog, dropdownField);
            Click(dropdown);
            // Single throws unless exactly one option shows the text, so a wrong label or a
            // duplicate fails at once.
            Click(dropdown.GetComponentsInChildren<SettableLabel>().Single(option => option.content.text == text));
        }

        [Fact]
        public void ScreenSettingsChosenInTheSettingsAreAppliedAndKeptForTheNextLaunch()
        {
            ToTitle();
            try
            {
                SettingsDialog dialog = OpenSettingsDialog();
                // Each choice is checked before the next one, because a change to the screen can
                // take frames to apply.
                Choose(dialog, "resolutionDropdown", "1280 x 720");
                Assert.True(Until(() => Screen.width == 1280));
                Choose(dialog, "fullScreenDropdown", GraphicsSettingsManager.FullscreenOptions.Exclusive.GetLocKey());
                Assert.True(Until(() => Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen));
                // The click is expected to turn vsync off, so vsync is taken to be on at launch.
                Click(Part<Component>(dialog, "vsyncToggle"));
                Assert.Equal(0, QualitySettings.vSyncCount);
                // Without vsync, the frame rate is capped at the rate chosen.
                Choose(dialog, "framerateDropdown", "30");
                // Without vsync, the frame-rate choice sets Application.targetFrameRate directly.
                Assert.Equal(30, Application.targetFrameRate);
                Frames(5);
                Assert.Equal(1280, Screen.width);
                Assert.Equal(720, Screen.height);
                // Relaunch reloads the game, and the same values must come back from the saved
                // settings.
                Relaunch();
                Assert.Equal(1280, Screen.width);
                Assert.Equal(720, Screen.height);
                Assert.Equal(FullScreenMode.ExclusiveFullScreen, Screen.fullScreenMode);
                Assert.Equal(0, QualitySettings.vSyncCount);
                Assert.Equal(30, Application.targetFrameRate);

                // The monitor is as large as before: its full size can be chosen again.
                Choose(OpenSettingsDialog(), "resolutionDropdown", "1920 x 1080");
                Assert.True(Until(() => Screen.width == 1920 && Screen.height == 1080));
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void SettingsClickedInTurnInOneTypedSessionEachChangeAndAreKeptForTheNextLaunch()
        {
            ToTitle();
            try
            {
                ToMainMenu();
                // The camera shake is flipped by the click, so its value at launch is kept to
                // compare against.
                bool shake = Preferences.CameraShakeEnabled;
                // Each click reaches its own part, though the parts clicked before it were drawn where the mouse is.
                Typed(@"click MainMenu/MainMenuScreen/settingsButton/button
wait 60
click Settings/SettingsScreen/pauseDialog/settingsButton
wait 60
click Settings/SettingsScreen/settingsDialog/cameraShakeToggle
wait 30
click Settings/SettingsScreen/settingsDialog/globalVolumeControl/muteButton
wait 30
click Settings/SettingsScreen/settingsDialog/gameSpeedDropdown
wait 30
click Settings/SettingsScreen/settingsDialog/gameSpeedDropdown/dropdownList/SettableLabel(Clone)[0]
wait 30
");
                // The clicks' effects are checked only after a relaunch, so they must have been
                // saved as well as applied.
                Relaunch();

                // The first speed in the list is expected to be Fast; the mute button sets the
                // audio to muted.
                Assert.Equal((!shake, true, SaveManager.GameSpeed.Fast), (Preferences.CameraShakeEnabled, Preferences.GlobalAudioMuted, Preferences.GameSpeedMode));
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void TheGraphicsQualityToggleSetsTheGameCamerasEffects()
        {
            ToTitle();
            try
            {
                SettingsDialog dialog = OpenSettingsDialog();
                // The game scene's camera, with its post-processing volume, and the train's light.
                var camera = new GameObject("GameCamera").AddComponent<Camera>();
                var volume = new GameObject("Volume").AddComponent<UnityEngine.Rendering.PostProcessing.PostProcessVolume>();
                volume.transform.SetParent(camera.transform);
                volume.sharedProfile = ScriptableObject.CreateInstance<UnityEngine.Rendering.PostProcessing.PostProcessProfile>();
                var bloom = ScriptableObject.CreateInstance<UnityEngine.Rendering.PostProcessing.Bloom>();
                volume.sharedProfile.settings.Add(bloom);
                var light = new GameObject("TrainLight").AddComponent<Light>();
                var sceneObject = new GameObject("GraphicsSettings");
                // The object stays inactive while the private fields are set; in Unity a component
                // added to an inactive object does not wake up until the object is activated, so
                // it starts with its camera and light in place.
                sceneObject.SetActive(false);
                var graphics = sceneObject.AddComponent<GraphicsSettingsMainSceneManager>();
                Boot.SetField(graphics, "gameCamera", camera);
                Boot.SetField(graphics, "mainTrainLight", light);
                sceneObject.SetActive(true);
                // Two frames let the manager apply the launch's high quality: bloom on and soft
                // shadows.
                Frames(2);
                Assert.True(bloom.enabled.value);
                Assert.Equal(LightShadows.Soft, light.shadows);

                // Turning quality down must switch off MSAA, bloom and the light's shadows in one
                // step.
                Click(Part<Component>(dialog, "graphicsQualityToggle"));

                Assert.False(Preferences.HighGraphicsQuality);
                Assert.False(camera.allowMSAA);
                Assert.False(bloom.enabled.value);
                Assert.Equal(LightShadows.None, light.shadows);
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void AFasterGameSpeedRunsTheBattlesTurnInFewerFrames()
        {
            CombatWorld.Start();
            try
            {
                // Each speed's pauses, as the balance data gives them.
                BalanceData balance = CombatWorld.Save.GetBalanceData();
                // FromJsonOverwrite sets only the fields named, so each speed's other timings stay
                // as they were. Normal pauses 1 second at each of these points, and fast pauses
                // 0.1.
                JsonUtility.FromJsonOverwrite("{\"heroTurnBeginPause\":1,\"heroTeamTurnEnd\":1,\"roomCombatPause\":1}", balance.GetNormalTimingData());
                JsonUtility.FromJsonOverwrite("{\"heroTurnBeginPause\":0.1,\"heroTeamTurnEnd\":0.1,\"roomCombatPause\":0.1}", balance.GetFastTimingData());
                CombatWorld.StartBattle(new[] { CombatWorld.Unit(50, 1) }, new[] { CombatWorld.Unit(50, 1) });
                // Counts the frames that one EndTurn call takes to return.
                int Turn()
                {
                    int start = Time.frameCount;
                    CombatWorld.EndTurn();
                    return Time.frameCount - start;
                }
                int normal = Turn();

                // The battle HUD's speed button.
                CombatWorld.Save.ToggleGameSpeed();
                Assert.Equal(SaveManager.GameSpeed.Fast, CombatWorld.Save.GetActiveGameSpeed());
                int fast = Turn();

                // Fast must save more than 60 frames on a turn. The message shows both counts when
                // it fails.
                Assert.True(fast + 60 < normal, $"normal {normal} frames, fast {fast}");
                // The battle must also log no faults at either speed.
                Assert.Empty(CombatWorld.Faults);
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void TheCompendiumsBlessingsPageListsTheGamesRelicsAndCountsThoseDiscovered()
        {
            ToTitle();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                // The game data's relics, as the story's rewards give them; the player has discovered one.
                var relics = Save.GetAllGameData().GetAllCollectableRelicData();
                // Discovering the second relic requires the data to have at least two collectable
                // relics.
                Save.GetMetagameSave().MarkRelicDiscovered(relics[1]);

                Click(Part<MainMenuButton>(menu, "compendiumButton").Button);
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.Compendium && !LoadingScreen.IsWorking()));
                var compendium = (CompendiumScreen)Screens.GetScreen(ScreenName.Compendium);
                var page = compendium.GetComponentInChildren<CompendiumSectionBlessings>(true);
                // The blessings page stays hidden until its tab is clicked; the first tab found is
                // taken to be the blessings tab.
                Assert.False(page.gameObject.activeSelf);
                Click(compendium.GetComponentInChildren<CompendiumTab>());

                Assert.True(page.gameObject.activeSelf);
                // Slots with no relic are left out, and the rest must match the game's relics
                // exactly, whatever their order.
                var listed = page.GetComponentsInChildren<CompendiumRelicUI>().Where(ui => ui.collectableRelicData != null).ToList();
                Assert.Equal(relics.OrderBy(r => r.GetID()), listed.Select(ui => ui.collectableRelicData).OrderBy(r => r.GetID()));
                // The fill is discovered over all relics, checked to 3 decimals; with 4 relics it
                // would be 1/4 = 0.25.
                Assert.Equal(1f / relics.Count, Part<UnityEngine.UI.Image>(page, "countFill").fillAmount, 3);
            }
            finally
            {
                Boot.Unload();
            }
        }
        [Fact]
        public void TheCompendiumsCardsPageShowsTheDiscoveredCardsAndLocksTheOthers()
        {
            ToTitle();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                // The game's cards; the player has discovered one.
                Save.GetMetagameSave().MarkCardDiscovered(Save.GetAllGameData().FindCardData("Martyr"));

                Click(Part<MainMenuButton>(menu, "compendiumButton").Button);
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.Compendium && !LoadingScreen.IsWorking()));
                var compendium = (CompendiumScreen)Screens.GetScreen(ScreenName.Compendium);
                var page = compendium.GetComponentInChildren<CompendiumSectionCards>(true);
                // The cards tab is picked by its section, so the order of the tabs does not
                // matter.
                Click(compendium.GetComponentsInChildren<CompendiumTab>().Single(tab => tab.Section == CompendiumScreen.Section.Cards));
                // The pool's cards wait with no card.
                CardUI[] Shown() => page.GetComponentsInChildren<CardUI>().Where(ui => ui.GetCardState() != null).ToArray();
                // The card slots fill after loading, so the test waits until at least one card is
                // shown.
                Assert.True(Until(() => !LoadingScreen.IsWorking() && Shown().Length > 0));

                // Only the discovered card is shown with its state; the others appear as locked
                // cards.
                Assert.Equal(new[] { "Martyr" }, Shown().Select(ui => ui.GetCardState().GetCardDataID()));
                // The page of the cards of no clan: the shield, the mixing card, its elixir and the room card are locked.
                Assert.Equal(4, page.GetComponentsInChildren<LockedCardUI>().Length);
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void TheCompendiumsRankMeterSetForAnotherPlayerDropsTheLastPlayersAvatar()
        {
            ToTitle();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                Click(Part<MainMenuButton>(menu, "compendiumButton").Button);
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.Compendium && !LoadingScreen.IsWorking()));
                // The meter is found even while inactive, and its player marker is reached through
                // a private field.
                var meter = ((CompendiumScreen)Screens.GetScreen(ScreenName.Compendium)).GetComponentInChildren<CovenantRankMeter>(true);
                var marker = Part<AvatarProgressIndicator>(meter, "playerIndicator");
                // The first player's rank gets an avatar texture before the meter is set up again
                // for another player.
                meter.Initialize(1, 10, "first");
                meter.UpdatePlayerAvatar(new Texture2D(1, 1));

                // Another player's rank, whose avatar has not come yet: the placeholder shows, not the first player's avatar.
                meter.Initialize(2, 10, "second");
                // A second Initialize must clear the old texture and show the placeholder again.
                Assert.Null(Part<UnityEngine.UI.RawImage>(marker, "avatarImage").texture);
                Assert.True(Part<UnityEngine.UI.Image>(marker, "avatarPlaceholder").gameObject.activeSelf);
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Theory]
        [InlineData("cameraShakeToggle", nameof(PreferencesManager.CameraShakeEnabled))]
        [InlineData("streamerModeToggle", nameof(PreferencesManager.StreamerModeEnabled))]
        [InlineData("googlyEyesToggle", nameof(PreferencesManager.GooglyEyesEnabled))]
        [InlineData("roomScrollToggle", nameof(PreferencesManager.RoomDragScroll))]
        [InlineData("backgroundScrollToggle", nameof(PreferencesManager.BattleBackgroundStaticEnabled))]
        [InlineData("backgroundMuteToggle", nameof(PreferencesManager.MutedInBackground))]
        [InlineData("titanTrialDefaultToggle", nameof(PreferencesManager.TitanTrialDefault))]
        public void ASettingsToggleFlipsItsPreference(string toggle, string preference)
        {
            ToTitle();
            try
            {
                SettingsDialog dialog = OpenSettingsDialog();
                // Reads the preference by the property name given by nameof, so each case checks
                // its own preference.
                bool Value() => (bool)typeof(PreferencesManager).GetProperty(preference).GetValue(Preferences);
                bool before = Value();
                // The toggle must start in step with its preference before it is clicked.
                Assert.Equal(before, Part<GameUISelectableToggle>(dialog, toggle).isOn);

                Click(Part<Component>(dialog, toggle));

                // One click must flip both the stored preference and the toggle's shown state.
                Assert.Equal(!before, Value());
                Assert.Equal(!before, Part<GameUISelectableToggle>(dialog, toggle).isOn);
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Theory]
        [InlineData("gameSpeedDropdown", "GameSpeed_Ultra", nameof(PreferencesManager.GameSpeedMode), SaveManager.GameSpeed.Ultra)]
        [InlineData("dialogueSpeedDropdown", "Enum_DialogueSpeed_Instant", nameof(PreferencesManager.DialogueSpeed), DialogueSpeed.Instant)]
        [InlineData("colorblindModeDropdown", "ScreenSettings_ColorBlindness_RedGreen", nameof(PreferencesManager.ColorblindMode), PreferencesManager.AccessibilityColorMode.RedGreen)]
        public void ASettingsDropdownSetsItsPreferenceToTheOptionChosen(string dropdown, string option, string preference, object expected)
        {
            ToTitle();
            try
            {
                Choose(OpenSettingsDialog(), dropdown, option);
                // The expected value arrives boxed as an object; the assertion compares it with
                // the boxed property value, so the enum's type and value must both match.
                Assert.Equal(expected, typeof(PreferencesManager).GetProperty(preference).GetValue(Preferences));
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void TheUIScaleChosenIsTheOneThePreferencesGive()
        {
            ToTitle();
            try
            {
                // The option is chosen by its localisation key, which is the text the dropdown
                // shows.
                Choose(OpenSettingsDialog(), "uiScaleDropdown", PreferencesManager.UIScaleMode.Large.GetLocKey());
                Assert.True(Preferences.UseLargeUIScale());
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void ResettingTheSaveTakesTwoConfirmationsAndGoesBackToTheTitle(bool confirmFirst, bool confirmSecond)
        {
            ToTitle();
            try
            {
                SettingsDialog dialog = OpenSettingsDialog();
                Click(Part<Component>(dialog, "resetSaveButton"));
                Assert.True(Until(() => Screens.GetTopScreen() == ScreenName.Dialog));
                // The list of active dialogs is read through reflection; it is the live list, so
                // the waits below see it change.
                var dialogs = Part<System.Collections.Generic.List<Dialog>>(Screens.GetScreen(ScreenName.Dialog), "activeDialogStack");
                Dialog first = dialogs[0];
                // The close key is the dialog's cancel.
                void Answer(Dialog dialog, bool confirm)
                {
                    if (confirm)
                        Click(dialog.GetButton1());
                    else
                        Press(KeyCode.Q);
                }
                // Traced: refusing the first dialog ends the flow; confirming it brings a second
                // dialog, and only confirming that one resets the save.
                Answer(first, confirmFirst);
                if (confirmFirst)
                {
                    // The second dialog replaces the first, so the stack again holds one dialog,
                    // and it is a different one.
                    Assert.True(Until(() => dialogs.Count == 1 && dialogs[0] != first));
                    Answer(dialogs[0], confirmSecond);
                }
                Assert.True(Until(() => !Screens.GetScreenActive(ScreenName.Dialog)));

                bool reset = confirmFirst && confirmSecond;
                // After a reset the game goes to the intro start, and the first run is no longer
                // marked as seen.
                Assert.True(Until(() => !LoadingScreen.IsWorking() && (!reset || Screens.GetTopFullScreen() == ScreenName.IntroStart)));
                Assert.Equal(!reset, Save.GetMetagameSave().GetHasSeenFtueScenario());
                Assert.Equal(reset ? ScreenName.IntroStart : ScreenName.MainMenu, Screens.GetTopFullScreen());
            }
            finally
            {
                Boot.Unload();
            }
        }

        /// <summary>The window mode options as the dropdown lists them, chosen in turn from the launch's borderless full screen.</summary>
        [Theory]
        [InlineData(new[] { GraphicsSettingsManager.FullscreenOptions.No }, 1280, 720, FullScreenMode.Windowed)]
        [InlineData(new[] { GraphicsSettingsManager.FullscreenOptions.No, GraphicsSettingsManager.FullscreenOptions.Borderless }, 1920, 1080, FullScreenMode.FullScreenWindow)]
        [InlineData(new[] { GraphicsSettingsManager.FullscreenOptions.Exclusive }, 1920, 1080, FullScreenMode.ExclusiveFullScreen)]
        public void GoingWindowedShrinksTheWindowBelowTheMonitorAndFullScreenTakesTheLargestSize(GraphicsSettingsManager.FullscreenOptions[] choices, int width, int height, FullScreenMode mode)
        {
            ToTitle();
            try
            {
                SettingsDialog dialog = OpenSettingsDialog();
                // Every case starts from borderless full screen, the mode at launch.
                Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
                foreach (GraphicsSettingsManager.FullscreenOptions choice in choices)
                {
                    Choose(dialog, "fullScreenDropdown", choice.GetLocKey());
                    // Three frames let each change of mode take effect before the next choice.
                    Frames(3);
                }
                // Windowed shrinks to 1280 x 720, below the 1920 x 1080 monitor, while both
                // full-screen modes take the full size; the manager's current settings must agree.
                Assert.Equal((width, height, mode), (Screen.width, Screen.height, Screen.fullScreenMode));
                Assert.Equal(mode, Boot.Get<GraphicsSettingsManager>().CurrentScreenSettings.FullScreenMode);
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Theory]
        [InlineData(SaveManager.GameSpeed.Normal, SaveManager.GameSpeed.Fast)]
        [InlineData(SaveManager.GameSpeed.Fast, SaveManager.GameSpeed.Ultra)]
        [InlineData(SaveManager.GameSpeed.Ultra, SaveManager.GameSpeed.SuperUltra)]
        [InlineData(SaveManager.GameSpeed.SuperUltra, SaveManager.GameSpeed.Normal)]
        public void TheSpeedButtonStepsToTheNextSpeedAndWrapsAround(SaveManager.GameSpeed from, SaveManager.GameSpeed to)
        {
            ToTitle();
            try
            {
                // Sets the starting speed directly in the preferences, without going through the
                // dialog.
                Preferences.GameSpeedMode = from;
                int changes = 0;
                Save.gameSpeedChangedSignal.AddListener(() => changes++);
                // Each toggle steps to the next speed, and from SuperUltra it wraps back to
                // Normal.
                Save.ToggleGameSpeed();
                Assert.Equal(to, Save.GetActiveGameSpeed());
                Assert.Equal(to, Preferences.GameSpeedMode);
                // At least one change signal must be raised, and the new speed must be stored in
                // the preferences too.
                Assert.True(changes > 0);
            }
            finally
            {
                Boot.Unload();
            }
        }
    }
}
