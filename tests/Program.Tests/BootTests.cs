/*
 * Boots the game headlessly with Start.Boot, steps frames until the screens settle, and checks the
 * managers and screens the boot left behind. The first test checks the boot alone: the managers
 * are mapped, the intro screen is on top, and nothing threw. The second test drives a typed
 * session through Start.TypedInput. It calls BeforeFrame before each Boot.Frame, so each scripted
 * line acts on the frame that follows, then checks the printed look output and the quit request.
 * Both tests unload in finally, so the next test starts from an unloaded engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Program.Tests
{
    public class BootTests
    {
        [Fact]
        public void TheBootMapsTheManagersAndOpensTheFirstScreen()
        {
            // A folder with a fresh GUID name for each run, so nothing an earlier run left in a
            // shared folder can shape this boot.
            Start.Boot.Start(Path.Combine(Path.GetTempPath(), "boot-test-" + Guid.NewGuid().ToString("N")));
            // The list is taken right after Start and is read only at the end, after all the
            // frames have run.
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            try
            {
                ScreenManager screenManager = Start.Boot.Get<ScreenManager>();
                // Frames run until the intro screen is the top full screen. The cap of 600 means a
                // boot that never gets there ends in the assertion below instead of looping
                // forever.
                for (int frame = 0; frame < 600 && screenManager.GetTopFullScreen() != ScreenName.IntroStart; frame++)
                    Start.Boot.Frame();

                Assert.Equal(ScreenName.IntroStart, screenManager.GetTopFullScreen());
                Assert.IsType<IntroStartScreen>(screenManager.GetScreen(ScreenName.IntroStart));
                AllGameManagers managers = AllGameManagers.Instance;
                // The singleton and the boot's mapping must hand back the very same object, so
                // both routes reach one set of managers.
                Assert.Same(Start.Boot.Get<AllGameManagers>(), managers);
                Assert.Same(screenManager, managers.GetScreenManager());
                Assert.All(new object[]
                {
                    managers.GetSaveManager(), managers.GetPreferencesManager(), managers.GetInputManager(),
                    managers.GetLanguageManager(), managers.GetGameStateManager(), managers.GetSoundManager(),
                    managers.GetAssetLoadingManager(), managers.GetStatusEffectManager(), managers.GetRelicManager(),
                    managers.GetPlayerManager(), managers.GetCardStatistics(),
                }, Assert.NotNull);
                // The battle's managers come with the game screen's scene, not with the boot.
                Assert.Null(managers.GetCombatManager());
                Assert.False(managers.AreMainSceneOnlyManagersInitialized());
                // The HUD holds the three relics toward the true final boss, hidden until their trials are won.
                var trials = (UnityEngine.Component)Start.Boot.GetField(Start.Boot.Get<Hud>(), "tfbUnlockCollectionUI");
                // The field is read by name through Boot.GetField. Passing true includes inactive
                // children, so hidden icons count too, but only icons that carry a relic state are
                // counted.
                Assert.Equal(3, trials.GetComponentsInChildren<RelicIconUI>(true).Count(icon => icon.GetRelicState() != null));
                // No part of the scene or of the first screen threw on its way up.
                Assert.Empty(exceptions);
            }
            finally
            {
                // Unload runs even when an assertion fails, so a half-booted engine never carries
                // over into the next test.
                Start.Boot.Unload();
            }
        }

        /// <summary>The README's session, line for line.</summary>
        const string Session = @"wait 120
look
key Space
wait 120
look
click FirstTimeSettings/FirstTimeSettingsScreen/confirmButton
wait 300
look
click MainMenu/MainMenuScreen/settingsButton/button
wait 60
look
key Backspace
wait 60
click MainMenu/MainMenuScreen/compendiumButton/button
wait 120
look
key Backspace
wait 120
look
click MainMenu/MainMenuScreen/settingsButton/button
wait 60
click Settings/SettingsScreen/pauseDialog/quitButton
wait 600
";

        [Fact]
        public void TypedLinesTakeThePlayerFromTheTitleThroughTheMenus()
        {
            ScreenWorld.ToTitle();
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            try
            {
                ScreenWorld.ReturningPlayer();
                var output = new StringWriter();
                var input = new Start.TypedInput(new StringReader(Session), output);
                // Each frame first lets the typed input act on its next line, then advances the
                // game one frame. The loop stops when the script is done, when the game asks to
                // quit, or after 3000 frames.
                for (int frame = 0; frame < 3000 && !input.Done && !UnityEngine.EngineHost.QuitRequested; frame++)
                {
                    input.BeforeFrame();
                    Start.Boot.Frame();
                }

                // Outside a battle the pause dialog offers the quit: the game saves and quits.
                Assert.True(UnityEngine.EngineHost.QuitRequested);
                // Each screen was looked at as the lines reached it, and the menu came back last.
                string[] printed = output.ToString().Split(Environment.NewLine);
                // Substring(16) drops the 16-character "[look] screens: " prefix and leaves the
                // open screens in printed order. For example, "Settings, MainMenu" is printed
                // while the settings dialog sits over the menu.
                Assert.Equal(new[] { "IntroStart", "FirstTimeSettings, Hud", "MainMenu", "Settings, MainMenu", "Compendium, MainMenu", "MainMenu" },
                    printed.Where(line => line.StartsWith("[look] screens: ")).Select(line => line.Substring(16)));
                Assert.Contains("[look]   Settings/SettingsScreen/pauseDialog/creditsButton", printed);
                Assert.Contains("[look]   Settings/SettingsScreen/pauseDialog/quitButton", printed);
                Assert.Contains("[look]   Compendium/CompendiumScreen/backButton", printed);
                // The message joins the logged exceptions, so a failure shows what was thrown
                // instead of only a count.
                Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
            }
            finally
            {
                Start.Boot.Unload();
            }
        }
    }
}
