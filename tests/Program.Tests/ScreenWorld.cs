using System;
using System.IO;
using LansaLix.Loading;
using Start;
using UnityEngine;

namespace Program.Tests
{
    /// <summary>
    /// The booted game on its title screen, for the screen tests, and the player's hands: keys, the
    /// mouse, and a click on a part of a screen.
    /// </summary>
    internal static class ScreenWorld
    {
        public static ScreenManager Screens => Boot.Get<ScreenManager>();
        public static SaveManager Save => Boot.Get<SaveManager>();
        public static PreferencesManager Preferences => Boot.Get<PreferencesManager>();

        /// <summary>The exceptions that the game logs from now on (the engine's log events go with the next boot).</summary>
        public static System.Collections.Generic.List<string> LoggedExceptions()
        {
            var exceptions = new System.Collections.Generic.List<string>();
            Application.logMessageReceived += (message, stack, type) =>
            {
                if (type == LogType.Exception)
                    exceptions.Add(message + "\n" + stack);
            };
            return exceptions;
        }

        /// <summary>Boots; <paramref name="beforeFrames"/> sees the world before its first frame.</summary>
        public static void ToTitle(Action beforeFrames = null)
        {
            Boot.Start(Path.Combine(Path.GetTempPath(), "screen-test-" + Guid.NewGuid().ToString("N")));
            beforeFrames?.Invoke();
            Until(() => Screens.GetTopFullScreen() == ScreenName.IntroStart && !LoadingScreen.IsWorking());
        }

        /// <summary>A player who has played the first run, so the game no longer sends them into it.</summary>
        public static void ReturningPlayer()
        {
            Save.GetMetagameSave().SetHasSeenFtueScenario();
            Save.ResetSave(RunType.Class, string.Empty);
        }

        public static MainMenuScreen ToMainMenu()
        {
            ReturningPlayer();
            Screens.ShowScreen(ScreenName.MainMenu);
            Until(() => Screens.GetScreen(ScreenName.MainMenu) is MainMenuScreen menu && menu.IsInteractable() && !LoadingScreen.IsWorking());
            return (MainMenuScreen)Screens.GetScreen(ScreenName.MainMenu);
        }

        public static bool Until(Func<bool> done, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames && !done(); i++)
                Boot.Frame();
            return done();
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Boot.Frame();
        }

        public static void Press(KeyCode key)
        {
            EngineHost.SetKey(key, true);
            Boot.Frame();
            EngineHost.SetKey(key, false);
            Boot.Frame();
        }

        /// <summary>A part of a screen, as its scene sets it.</summary>
        public static T Part<T>(object owner, string field) => (T)Boot.GetField(owner, field);
    }
}
