/*
 * End-to-end tests that boot the game to its title screen and then drive the screen stack, loading
 * queue, input modes, localization and audio as a player would, by pressing keys, pad buttons and
 * clicking parts read out of the screens. Every test starts with ToTitle and ends with Boot.Unload
 * in a finally block, so a failed assertion still tears the game down before the next test boots.
 * Tests that subscribe to a signal or to the log keep the handler in a local function or a
 * variable so that the same delegate can be removed in finally. Asynchronous steps are checked by
 * asserting on Until, which returns whether its condition became true.
 */
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using System.Linq;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Loading;
using Start;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Xunit;
using static Program.Tests.ScreenWorld;
using static Start.TypedInput;

namespace Program.Tests
{
    /// <summary>
    /// The tests reach the game only through static entry points such as Boot, Screens,
    /// LoadingScreen and Preferences. Any state one test leaves in them would reach the next, which
    /// is why every test unloads Boot in finally.
    /// </summary>
    public class ScreenTests
    {
        [Fact]
        public void TheTitleLeadsThroughFirstTimeSettingsAndTheIntroToTheMainMenu()
        {
            // The log handler is attached after ToTitle, so anything logged while booting to the
            // title is not collected.
            ToTitle();
            // The errors logged, but the server's refused connections (it is down).
            var errors = new List<string>();
            Application.logMessageReceived += (message, stack, type) =>
            {
                // Only LogType.Error entries are kept. Warnings and LogType.Exception entries pass
                // without being recorded.
                if (type == LogType.Error && !message.Contains("Cannot connect to destination host"))
                    errors.Add(message);
            };
            try
            {
                ReturningPlayer();
                Press(KeyCode.Space);
                // Waiting on !LoadingScreen.IsWorking() as well as the top full screen means the
                // check passes only after the loading transition into the new screen has finished,
                // not when the screen merely registers.
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.FirstTimeSettings && !LoadingScreen.IsWorking()));
                // A single screen's scene replaces the one before it.
                Assert.False(SceneManager.GetSceneByName("IntroStart").IsValid());
                // A replaced screen is gone from Screens as well as from the scene list, so
                // GetScreen returns null for it.
                Assert.Null(Screens.GetScreen(ScreenName.IntroStart));

                // Part reads the screen's member with the given name as the given type. Here it
                // fetches the confirm button that the click targets.
                var settings = (FirstTimeSettingsScreen)Screens.GetScreen(ScreenName.FirstTimeSettings);
                Click(Part<Component>(settings, "confirmButton"));

                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.MainMenu));
                // Both one-time flags must be saved by the time the main menu is on top, so the
                // first-time settings and the intro are each marked as seen on the way there.
                Assert.True(Save.HasSeenOneTimeMessage(OneTimeMessage.FirstTimeSettings));
                Assert.True(Save.HasSeenOneTimeMessage(OneTimeMessage.SeenIntroFmv));
                // The intro's subtitle player had its parts.
                Assert.Empty(errors);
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
            // The list is read again only at the end, through its Count, so it collects exceptions
            // logged after this point for the rest of the test.
            List<string> exceptions = LoggedExceptions();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                // MainMenuButton wraps the clickable Button, which is the part that receives the
                // click.
                Click(Part<MainMenuButton>(menu, "settingsButton").Button);

                Assert.True(Until(() => Screens.GetTopScreen() == ScreenName.Settings));
                // Settings is the top screen but not a full screen. The main menu stays the top
                // full screen under it and stops taking input while it is covered.
                Assert.Equal(ScreenName.MainMenu, Screens.GetTopFullScreen());
                Assert.False(menu.IsInteractable());

                // Backspace acts as the close key. It removes the settings overlay and gives input
                // back to the menu.
                Press(KeyCode.Backspace);
                Assert.True(Until(() => !Screens.GetScreenActive(ScreenName.Settings)));
                Assert.Equal(ScreenName.MainMenu, Screens.GetTopScreen());
                Assert.True(menu.IsInteractable());
                // The joined exceptions become the failure message, so a failing run shows what
                // was logged.
                Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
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
            List<string> exceptions = LoggedExceptions();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                Click(Part<MainMenuButton>(menu, "compendiumButton").Button);

                // The compendium replaces the menu as the top full screen. The exception check
                // comes after the load has finished, so errors from loading its scene are
                // included.
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.Compendium && !LoadingScreen.IsWorking()));
                Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
                // Unlike IntroStart in the first test, the main menu is kept active and only
                // hidden by disabling its canvas, so closing the compendium can show it again
                // without reloading it.
                Assert.True(Screens.GetScreenActive(ScreenName.MainMenu));
                Assert.False(menu.GetComponentInParent<Canvas>().enabled);

                Press(KeyCode.Backspace);
                Assert.True(Until(() => !Screens.GetScreenActive(ScreenName.Compendium) && !LoadingScreen.IsWorking()));
                Assert.Equal(ScreenName.MainMenu, Screens.GetTopFullScreen());
                // The same canvas is enabled again, which shows that the menu instance was kept
                // rather than rebuilt.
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
            List<string> exceptions = LoggedExceptions();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                Click(Part<MainMenuButton>(menu, "settingsButton").Button);
                // This Until is not asserted because it is only setup. If settings never open, the
                // Part call below is where the test fails.
                Until(() => Screens.GetTopScreen() == ScreenName.Settings);
                bool creditsShown = false;
                // The callback is registered before the click, because credits return to the main
                // menu without further input and the test only sees that they were shown through
                // this flag.
                Screens.OnScreenActivated(ScreenName.Credits, _ => creditsShown = true);

                // The pause dialog inside the settings screen holds the credits button.
                var pause = Part<PauseDialog>(Screens.GetScreen(ScreenName.Settings), "pauseDialog");
                Click(Part<Component>(pause, "creditsButton"));

                Assert.True(Until(() => creditsShown));
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.MainMenu && !LoadingScreen.IsWorking()));
                Assert.False(Screens.GetScreenActive(ScreenName.Credits));
                // Coming back from the credits closes the settings screen they were opened from,
                // so the main menu is the top screen again, not settings.
                Assert.False(Screens.GetScreenActive(ScreenName.Settings));
                Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void KeyboardSelectsTheDefaultButtonAndSubmitOpensTheRunDialogThatLeadsToRunSetup()
        {
            ToTitle();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                // In mouse mode nothing is selected on the menu until a navigation key switches
                // modes.
                Assert.Null(InputManager.Inst.GetSelectedGameUIComponent());

                // A direction key takes the game to keyboard navigation, which selects the screen's default.
                Press(KeyCode.DownArrow);
                Assert.Equal(InputDeviceType.Keyboard, InputManager.Inst.currentInputDeviceMode);
                Assert.Same(Part<MainMenuButton>(menu, "startRunButton").Button, InputManager.Inst.GetSelectedGameUIComponent());

                // Return submits the selected start-run button, which opens the run options dialog
                // on the menu within the same press.
                Press(KeyCode.Return);
                Assert.True(menu.IsStartRunOptionsDialogOpen());

                // The standard run leads to the run setup.
                var dialog = Part<StartRunOptionsDialog>(menu, "startRunOptionsDialog");
                // Two Part calls descend from the dialog to its standard run option and then to
                // that option's play button, whose Button is clicked.
                Click(Part<ProcessingSpinnerButton>(Part<GameModeOption>(dialog, "standardRunOption"), "playButton").Button);
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.RunSetup && !LoadingScreen.IsWorking()));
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
                // The confirmation dialog counts its two outcomes, so the later asserts can tell a
                // confirm from a cancel.
                Screens.ShowConfirmationDialog("Quit?", () => confirmed++, () => cancelled++);
                Screens.ShowNotificationDialog("Saved");
                Until(() => Screens.GetTopScreen() == ScreenName.Dialog);
                var dialogs = Part<List<Dialog>>(Screens.GetScreen(ScreenName.Dialog), "activeDialogStack");
                // The notification shown second stacks on top of the confirmation, and both sit in
                // one dialog screen. Index 0 holds the first dialog shown.
                Assert.Equal(2, dialogs.Count);
                Dialog first = dialogs[0];

                // The close key goes to the top dialog only.
                Press(KeyCode.Backspace);
                // Closing the top notification leaves the same confirmation instance in the stack,
                // and it does not count as cancelling that confirmation.
                Assert.True(Until(() => dialogs.Count == 1));
                Assert.Same(first, dialogs[0]);
                Assert.Equal(0, cancelled);
                Assert.True(Screens.GetScreenActive(ScreenName.Dialog));

                // GetButton1 is the button that runs the confirm callback, as confirmed going from
                // 0 to 1 shows.
                Click(first.GetButton1());
                // Once the last dialog in the stack is answered, the dialog screen itself closes
                // and the main menu is the top screen again.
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

                // With no filter, going back reopens IntroStart, the full screen that came before
                // the main menu in this run's history.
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
                // Complete is a named local function so that the same delegate can be removed in
                // the inner finally.
                LoadingScreen.TransitionCompleteSignal.AddListener(Complete);
                try
                {
                    // The coroutine gets the running LoadingTask and yields two frames before
                    // recording, so its entry can only come after the frame wait ahead of it has
                    // finished.
                    IEnumerator TwoFrames(LoadingTask task)
                    {
                        yield return null;
                        yield return null;
                        done.Add("coroutine");
                    }
                    // Three tasks are queued with the full-screen style. Each one records its own
                    // name in its completion callback.
                    LoadingScreen.AddTask(new LoadWaitFrames(3, LoadingScreen.DisplayStyle.FullScreen, () => done.Add("frames")));
                    LoadingScreen.AddTask(new RunCoroutineTask(TwoFrames, LoadingScreen.DisplayStyle.FullScreen, () => done.Add("after coroutine")));
                    LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.FullScreen, () => done.Add("instantly")));

                    // The loading screen reports itself as displaying as soon as a task is added,
                    // before any frame has run.
                    Assert.True(LoadingScreen.IsDisplaying());
                    Frames(1);
                    // A full-screen load blocks the screens under it.
                    Assert.False(Screens.GetScreen(ScreenName.IntroStart).IsInteractable());

                    Assert.True(Until(() => !LoadingScreen.IsDisplaying()));
                    // The order shows that the queue runs its tasks one after another. The
                    // coroutine task's callback runs after its coroutine body, and the instant
                    // task waits its turn.
                    Assert.Equal(new[] { "frames", "coroutine", "after coroutine", "instantly" }, done);
                    // The transition-complete signal fires once for the whole queue of three
                    // tasks, not once per task.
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
            // The setup callback adds French to the main language source. Its term holds one
            // translation per language, in the order of mLanguages: English "Settings", then
            // French "Options".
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
                // The label is parented under the menu and bound to the term by SetLocKey, so its
                // text resolves to the English entry at once.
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
                    // The language dropdown's options carry their language codes. The loop picks
                    // the one for "fr", and if none matches, french stays null and the click
                    // fails.
                    foreach (SettableLabel option in dropdown.GetComponentsInChildren<SettableLabel>())
                        if (option.content.languageCode == "fr")
                            french = option;
                    Click(french);

                    // A single click on the option updates the saved preference and I2's current
                    // language, raises LanguageChanged exactly once, and relabels existing text.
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
                // LocalizationManager's current language is static I2 state that outlives
                // Boot.Unload, so it is set back to English for the tests that follow.
                LocalizationManager.CurrentLanguageCode = "en";
                Boot.Unload();
            }
        }

        [Fact]
        public void AKeyRemappedInKeyMappingWorksAndIsKeptForTheNextLaunch()
        {
            ToTitle();
            var closes = new List<KeyCode>();
            // Only Close triggers are recorded, together with the key that fired each one, so the
            // assert can tell the old binding from the new.
            void Triggered(CoreInputControlMapping mapping)
            {
                if (mapping.IsID(InputManager.Controls.Close))
                    closes.Add(mapping.keyCode);
            }
            try
            {
                ToMainMenu();
                // The row of the Close control's Q is rebound to K: Q no longer closes the screen, K does.
                string[] printed = Typed(@"click MainMenu/MainMenuScreen/settingsButton/button
wait 60
click Settings/SettingsScreen/pauseDialog/settingsButton
wait 60
click Settings/SettingsScreen/settingsDialog/keyMappingButton
wait 60
click KeyMapping/KeyMappingScreen/layout/KeyMappingRow(Clone)[1]/rebindButton
wait 10
key K
wait 30
key Q
wait 30
look
key K
wait 60
look
");
                // Only the screen-stack lines are compared. After Q the key-mapping screen is
                // still open, and after K it has closed, leaving settings over the main menu.
                Assert.Equal(new[] { "[look] screens: KeyMapping, Settings, MainMenu", "[look] screens: Settings, MainMenu" }, printed.Where(line => line.StartsWith("[look] screens")));

                // The listener is attached after the relaunch, so only presses made in the
                // relaunched game are counted.
                Relaunch();
                CoreSignals.ControlMappingTriggered.AddListener(Triggered);
                Press(KeyCode.Q);
                Press(KeyCode.K);
                // Only K fires Close after the relaunch, so the new binding was kept and Q's old
                // one was dropped.
                Assert.Equal(new[] { KeyCode.K }, closes);
            }
            finally
            {
                CoreSignals.ControlMappingTriggered.RemoveListener(Triggered);
                Boot.Unload();
            }
        }

        /// <summary>
        /// The clip has one channel at 1000 samples per second, so seconds × 1000 samples gives the
        /// requested length. For example, 0.5 s gives 500 samples, and the int cast drops any
        /// fraction of a sample.
        /// </summary>
        static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 1000f), 1, 1000, false);

        /// <summary>The game's sound data as its audio assets hold it: two cues and two music tracks, with the mixers' snapshots.</summary>
        static void Sounds()
        {
            // The data is reached through the audio system's AudioSystemData member and filled in
            // before the title starts, since the tests pass Sounds to ToTitle.
            var data = Part<CoreAudioSystemData>(Boot.Get<CoreAudioSystem>(), "AudioSystemData");
            // Volume and pitch minimums and maximums are both 1, so every play of a cue uses the
            // same level and pitch.
            CoreSoundEffectData.SoundCueDefinition Cue(string name, float seconds) => new CoreSoundEffectData.SoundCueDefinition
            {
                Name = name, Clips = new[] { Clip(name, seconds) }, VolumeMin = 1f, VolumeMax = 1f, PitchMin = 1f, PitchMax = 1f, Tags = new string[0],
            };
            // Each track gets its own empty mixer, no snapshots and a single 60-second clip.
            CoreMusicData.MusicDefinition Track(string name) => new CoreMusicData.MusicDefinition
            {
                Name = name, Mixer = new AudioMixer(), Snapshots = new CoreMusicData.MusicSnapshotDefinition[0],
                Clips = new[] { new CoreMusicData.MusicClipDefinition { Clip = Clip(name, 60f) } },
            };
            data.GlobalSoundEffectData = ScriptableObject.CreateInstance<CoreSoundEffectData>();
            data.GlobalSoundEffectData.Sounds = new[] { Cue("UI_Click_SplashScreen", 0.5f), Cue("UI_Click", 0.2f) };
            data.MusicDefData = ScriptableObject.CreateInstance<CoreMusicData>();
            data.MusicDefData.Tracks = new[] { Track("Outpost"), Track("Alt") };
            // The shared music mixer gets two named snapshots, and a separate mute snapshot is set
            // alongside them.
            data.MusicMixer.snapshots.Add(new AudioMixerSnapshot { name = "Track1" });
            data.MusicMixer.snapshots.Add(new AudioMixerSnapshot { name = "Track2" });
            data.MusicMixMuteSnapshot = new AudioMixerSnapshot { name = "Mute" };
        }

        /// <summary>
        /// Matches by the clip's name among playing sources under the audio system and returns null
        /// when none plays. The ?. covers pooled sources whose clip has been cleared.
        /// </summary>
        static AudioSource Playing(string clip) =>
            Boot.Get<CoreAudioSystem>().GetComponentsInChildren<AudioSource>().FirstOrDefault(source => source.isPlaying && source.clip?.name == clip);

        [Fact]
        public void TheTitlePlaysItsMusicAndItsClickThroughTheAudioSystem()
        {
            ToTitle(Sounds);
            try
            {
                SoundManager sound = Boot.Get<SoundManager>();
                // The title starts the first track as soon as it is shown, and its source loops.
                Assert.Equal("Outpost", sound.GetCurrentMusicTrackName());
                Assert.True(Playing("Outpost").loop);

                Press(KeyCode.Space);
                AudioSource click = Playing("UI_Click_SplashScreen");
                Assert.NotNull(click);
                // Once its clip has played, the source goes back to the pool.
                Frames(40);
                Assert.Null(click.clip);

                // Playing another track crossfades over 0.25 s, and the old source stops once the
                // fade ends.
                sound.PlayMusic("Alt", 0.25f);
                Assert.True(Until(() => Playing("Outpost") == null));
                Assert.Equal("Alt", sound.GetCurrentMusicTrackName());
                Assert.NotNull(Playing("Alt"));
                sound.StopMusic(0.25f);
                Assert.True(Until(() => Playing("Alt") == null));
                // With no music playing, the current track name is the empty string, not null.
                Assert.Equal(string.Empty, sound.GetCurrentMusicTrackName());
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void ATrackStartedWhileTheFirstTrackFadesInKeepsPlaying()
        {
            ToTitle(Sounds);
            try
            {
                SoundManager sound = Boot.Get<SoundManager>();
                // Stopping first means the next PlayMusic starts from silence, which is the case
                // under test.
                sound.StopMusic(0.25f);
                Assert.True(Until(() => Playing("Outpost") == null));

                // The first track after silence, and another before its crossfade ends.
                sound.PlayMusic("Outpost", 0.25f);
                // This second call comes before the first track's 0.25 s fade has finished. Sixty
                // frames later, the later request must still be the one playing.
                sound.PlayMusic("Alt", 0.25f);
                Frames(60);
                Assert.Equal("Alt", sound.GetCurrentMusicTrackName());
                Assert.NotNull(Playing("Alt"));
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void AudioPreferencesSetTheMixerLevels()
        {
            ToTitle();
            try
            {
                AudioMixer mixer = Part<CoreAudioSystemData>(Boot.Get<CoreAudioSystem>(), "AudioSystemData").MainMixer;
                // A missing mixer parameter yields NaN, which equals nothing, so a wrong name
                // fails the assertion instead of matching by chance.
                float Level(string name) => mixer.GetFloat(name, out float value) ? value : float.NaN;

                // Channel volume times the global volume (0.7 by default), in decibels.
                Preferences.SfxAudioVolume = 0.5f;
                // Sfx at 0.5 with the global 0.7 gives 0.35, and 20·log10(0.35) ≈ -9.119 dB. Music
                // keeps a channel volume of 1, so it sits at 20·log10(0.7) ≈ -3.098 dB. Both are
                // compared to three decimals.
                Assert.Equal(20f * Mathf.Log10(0.35f), Level("SfxVolume"), 3);
                Assert.Equal(20f * Mathf.Log10(0.7f), Level("MusicVolume"), 3);

                Preferences.MusicAudioMuted = true;
                // Muting a channel sets it to -80 dB without touching the other channel.
                Assert.Equal(-80f, Level("MusicVolume"));
                Assert.Equal(20f * Mathf.Log10(0.35f), Level("SfxVolume"), 3);

                Preferences.MusicAudioMuted = false;
                // The global mute holds both channels at -80 dB even though music itself was just
                // unmuted.
                Preferences.GlobalAudioMuted = true;
                Assert.Equal(-80f, Level("SfxVolume"));
                Assert.Equal(-80f, Level("MusicVolume"));
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void ACueRepeatedWithinItsWindowOrUnderAGateIsHeldBack()
        {
            ToTitle(Sounds);
            try
            {
                SoundManager sound = Boot.Get<SoundManager>();
                // A handle of 0 means the cue was not played. A second call in the same frame is
                // held back, and so is a name with no cue.
                Assert.NotEqual(0, sound.PlaySfx("UI_Click").Handle);
                Assert.Equal(0, sound.PlaySfx("UI_Click").Handle);
                Assert.Equal(0, sound.PlaySfx("No_Such_Cue").Handle);
                Frames(2);
                // Two frames later the same cue plays again, so its repeat window is shorter than
                // two frames.
                Assert.NotEqual(0, sound.PlaySfx("UI_Click").Handle);

                // While the gate handle is held, the first play is allowed but a repeat of the
                // same cue two frames later is still refused.
                int gate = sound.IgnoreDuplicateSoundCues();
                Frames(2);
                Assert.NotEqual(0, sound.PlaySfx("UI_Click").Handle);
                Frames(2);
                Assert.Equal(0, sound.PlaySfx("UI_Click").Handle);
                sound.ReleaseIgnoreDuplicateCuesHandle(gate);
                // After the gate is released, the cue plays right away.
                Assert.NotEqual(0, sound.PlaySfx("UI_Click").Handle);
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void EscapeReachesScreensAsOneControlAndTypingKeepsTheMouseMode()
        {
            ToTitle();
            var triggered = new List<InputManager.Controls>();
            void Triggered(CoreInputControlMapping mapping)
            {
                // Mapping ids that are not InputManager.Controls values are ignored, so only the
                // game's own controls are recorded.
                if (mapping.id.IsEnum<InputManager.Controls>())
                    triggered.Add((InputManager.Controls)mapping.GetID());
            }
            CoreSignals.ControlMappingTriggered.AddListener(Triggered);
            try
            {
                // Escape is bound to both Settings and Cancel; screens get the one Escape control.
                Press(KeyCode.Escape);
                Assert.Equal(new[] { InputManager.Controls.Escape }, triggered);

                // Close alone is left as it is.
                triggered.Clear();
                Press(KeyCode.Q);
                Assert.Equal(new[] { InputManager.Controls.Close }, triggered);

                // Keys that don't navigate leave the mouse mode as it is; a direction switches to the keyboard.
                Assert.Equal(InputDeviceType.Mouse, InputManager.Inst.currentInputDeviceMode);
                // Z drives no navigation, so mouse mode stays. The left arrow switches the game to
                // keyboard mode.
                Press(KeyCode.Z);
                Assert.Equal(InputDeviceType.Mouse, InputManager.Inst.currentInputDeviceMode);
                Press(KeyCode.LeftArrow);
                Assert.Equal(InputDeviceType.Keyboard, InputManager.Inst.currentInputDeviceMode);
            }
            finally
            {
                CoreSignals.ControlMappingTriggered.RemoveListener(Triggered);
                Boot.Unload();
            }
        }

        [Fact]
        public void AScreensActivationAndCompletionCallbacksRunOnceEach()
        {
            ToTitle();
            try
            {
                var activated = new List<IScreen>();
                int completed = 0;
                // Asked for before the screen's scene has loaded.
                Screens.OnScreenActivated(ScreenName.Dialog, screen => activated.Add(screen));
                Screens.OnScreenCompleted(ScreenName.Dialog, _ => completed++);

                Screens.ShowNotificationDialog("Saved");
                Assert.True(Until(() => Screens.GetTopScreen() == ScreenName.Dialog));
                // The activation callback receives the dialog screen instance itself.
                Assert.Equal(new[] { Screens.GetScreen(ScreenName.Dialog) }, activated);
                Assert.Equal(0, completed);

                // Q closes the notification. Completion is counted once, when the dialog screen
                // goes inactive.
                Press(KeyCode.Q);
                Assert.True(Until(() => !Screens.GetScreenActive(ScreenName.Dialog)));
                Assert.Equal(1, completed);

                Screens.ShowNotificationDialog("Saved again");
                Until(() => Screens.GetTopScreen() == ScreenName.Dialog);
                Press(KeyCode.Q);
                Assert.True(Until(() => !Screens.GetScreenActive(ScreenName.Dialog)));
                // Showing and closing the dialog a second time runs neither callback again, so
                // each registration runs at most once.
                Assert.Single(activated);
                Assert.Equal(1, completed);
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void ATimelineTransitionDisabledDuringItsOutroHidesAndFinishesOnce()
        {
            ToTitle();
            try
            {
                // A standalone transition is created through Boot. Its owner is a bare GameObject
                // that the transition is expected to deactivate.
                var transition = Boot.New<TimelineTransition>(null);
                var owner = new GameObject("owner");
                int finished = 0;
                // Passing false starts the transition toward inactive, and the last argument
                // counts how often it finishes.
                transition.TransitionToActive(false, owner, null, () => finished++);

                // Disabling the transition's own GameObject mid-outro finishes it right away. The
                // callback has run once and the owner is hidden, with no frames advanced.
                transition.gameObject.SetActive(false);

                Assert.Equal(1, finished);
                Assert.False(owner.activeSelf);
            }
            finally
            {
                Boot.Unload();
            }
        }

        /// <summary>
        /// Only the spinner style blocks the screens below. Both background styles leave them
        /// interactable.
        /// </summary>
        [Theory]
        [InlineData(LoadingScreen.DisplayStyle.Background, false)]
        [InlineData(LoadingScreen.DisplayStyle.BackgroundFullScreen, false)]
        [InlineData(LoadingScreen.DisplayStyle.Spinner, true)]
        public void ALoadBlocksTheScreensUnderItUnlessItRunsInTheBackground(LoadingScreen.DisplayStyle style, bool blocks)
        {
            ToTitle();
            try
            {
                // A 30-frame wait checked after 5 frames is still running, so interactability is
                // read while the load is active.
                LoadingScreen.AddTask(new LoadWaitFrames(30, style));
                Frames(5);
                Assert.True(LoadingScreen.IsWorking());
                Assert.Equal(!blocks, Screens.GetScreen(ScreenName.IntroStart).IsInteractable());
                Assert.True(Until(() => !LoadingScreen.IsDisplaying()));
                // Whatever the style, the screens below take input again once the load stops
                // displaying.
                Assert.True(Screens.GetScreen(ScreenName.IntroStart).IsInteractable());
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void TheLanguageChangesOnlyToASupportedOneAndOnlyOnce()
        {
            ToTitle(() =>
            {
                EngineHost.TryGetAsset("I2Languages", out object asset);
                ((LanguageSourceAsset)asset).mSource.mLanguages.Add(new LanguageData { Name = "French", Code = "fr" });
            });
            int changes = 0;
            void Changed() => changes++;
            CoreSignals.LanguageChanged.AddListener(Changed);
            try
            {
                // "de" is not among the sources' languages, so the preference change is ignored
                // and no signal is raised.
                Preferences.Language = "de";
                Assert.Equal("en", LocalizationManager.CurrentLanguageCode);
                Assert.Equal(0, changes);

                Preferences.Language = "fr";
                Assert.Equal("fr", LocalizationManager.CurrentLanguageCode);
                Assert.Equal(1, changes);

                // Setting the current language again tells no one.
                Boot.Get<LanguageManager>().HandleLanguageChanged("fr");
                Assert.Equal(1, changes);
            }
            finally
            {
                CoreSignals.LanguageChanged.RemoveListener(Changed);
                LocalizationManager.CurrentLanguageCode = "en";
                Boot.Unload();
            }
        }

        /// <summary>
        /// Holds the button on gamepad 0 for one frame and releases it on the next, making one
        /// press across two frames.
        /// </summary>
        static void PressPad(string button)
        {
            EngineHost.SetGamepadButton(0, button, true);
            Boot.Frame();
            EngineHost.SetGamepadButton(0, button, false);
            Boot.Frame();
        }

        [Fact]
        public void AGamepadSelectsWithItsPadOpensWithAAndClosesWithB()
        {
            ToTitle();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                // A pad direction switches the game to gamepad mode and selects the menu's default
                // button, as the arrow key does for the keyboard.
                PressPad("Down");
                Assert.Equal(InputDeviceType.Gamepad, InputManager.Inst.currentInputDeviceMode);
                Assert.Same(Part<MainMenuButton>(menu, "startRunButton").Button, InputManager.Inst.GetSelectedGameUIComponent());

                // A submits the selection and opens the run options dialog during the press. B
                // closes it again.
                PressPad("A");
                Assert.True(menu.IsStartRunOptionsDialogOpen());
                PressPad("B");
                // The dialog fades out.
                Assert.True(Until(() => !menu.IsStartRunOptionsDialogOpen()));
            }
            finally
            {
                Boot.Unload();
            }
        }
    }
}
