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
                // The game's coroutines log what they throw as an error.
                if (type == LogType.Exception || type == LogType.Error && message.Contains("Exception:"))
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

        /// <summary>
        /// A player who has played the first run, so the game no longer sends them into it, and
        /// who has collected what its end unlocked (with the plain content, the card frames whose
        /// mastery asks for nothing).
        /// </summary>
        public static void ReturningPlayer()
        {
            Save.GetMetagameSave().SetHasSeenFtueScenario();
            Save.ResetSave(RunType.Class, string.Empty);
            Save.CheckForNewUnlocks();
            Save.GetAndClearPendingUnlocks(_ => true);
        }

        /// <summary>The game closed once its file tasks have run, and started again on the same folder, to its title.</summary>
        public static void Relaunch()
        {
            string dataPath = Directory.GetParent(Application.persistentDataPath).FullName;
            Frames(3);
            Until(() => !LoadingScreen.IsWorking());
            Boot.Unload();
            Boot.Start(dataPath);
            Until(() => Screens.GetTopFullScreen() == ScreenName.IntroStart && !LoadingScreen.IsWorking());
        }

        public static MainMenuScreen ToMainMenu()
        {
            ReturningPlayer();
            return ShowMainMenu();
        }

        /// <summary>The main menu, once what it shows on arrival has been read and collected.</summary>
        public static MainMenuScreen ShowMainMenu()
        {
            Screens.ShowScreen(ScreenName.MainMenu);
            Until(() => Screens.GetScreen(ScreenName.MainMenu) is MainMenuScreen menu && menu.IsInteractable() && !LoadingScreen.IsWorking());
            var menu = (MainMenuScreen)Screens.GetScreen(ScreenName.MainMenu);
            // What the menu shows on arrival, once: the player reads its tutorials and collects
            // what the save has newly unlocked.
            var arrival = (LansaLix.CoroutineController)Boot.GetField(menu, "showDialogueCoroutine");
            while (Until(() => !arrival.IsRunning() || Screens.GetScreenActive(ScreenName.Unlock) || Screens.GetScreenActive(ScreenName.Dialog)) && arrival.IsRunning())
            {
                if (Screens.GetScreenActive(ScreenName.Unlock))
                    CollectUnlocks();
                else
                {
                    var dialogs = Part<System.Collections.Generic.List<Dialog>>(Screens.GetScreen(ScreenName.Dialog), "activeDialogStack");
                    Until(() => dialogs.Count == 0 || dialogs[^1].GetButton1().gameObject.activeInHierarchy && !LoadingScreen.IsWorking());
                    if (dialogs.Count > 0)
                        Start.TypedInput.Click(dialogs[^1].GetButton1());
                    Until(() => !Screens.GetScreenActive(ScreenName.Dialog));
                }
            }
            return menu;
        }

        /// <summary>The player collects each unlock that the unlock screen shows, until it closes.</summary>
        public static void CollectUnlocks()
        {
            Until(() => Screens.GetScreen(ScreenName.Unlock) != null);
            var unlock = (UnlockScreen)Screens.GetScreen(ScreenName.Unlock);
            var collect = Part<Component>(unlock, "collectButton");
            while (Until(() => !Screens.GetScreenActive(ScreenName.Unlock) || collect.gameObject.activeInHierarchy && unlock.IsInteractable() && !LoadingScreen.IsWorking()) && Screens.GetScreenActive(ScreenName.Unlock))
            {
                Start.TypedInput.Click(collect);
                Frames(2);
            }
        }

        /// <summary>The typed lines that lead from the main menu to the map: a standard run, its first covenant, started and its opening confirmed.</summary>
        public const string StandardRunToTheMap = @"click MainMenu/MainMenuScreen/startRunButton/button
wait 120
click MainMenu/MainMenuScreen/startRunOptionsDialog/standardRunOption/playButton
wait 300
click RunSetup/RunSetupScreen/ftueCovenantSelectionDialog/buttonCov0
wait 60
click RunSetup/RunSetupScreen/startButton
wait 600
click RunOpening/RunOpeningScreen/confirmButton
wait 300
";

        /// <summary>The typed lines that lead from the battle's intro, once open, to the player's turn: the fight, and the battle's first tips clicked away.</summary>
        public const string FightPastTheFirstTips = @"click BattleIntro/BattleIntroScreen/fightButton
wait 900
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 120
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 120
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 120
";

        /// <summary>The typed lines that play the champion at the battle's first turn, past its first tips, on the bottom floor and end the turn, each tip that follows clicked away: to the player's second turn.</summary>
        public const string ChampionToTheSecondTurn = @"key Alpha1
wait 60
key Return
wait 300
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 100
click Game/GameScreen/battleHud/endTurnButton
wait 700
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 100
";

        /// <summary>The typed lines that end the run from the pause menu at the player's turn (its abandon, confirmed).</summary>
        public const string AbandonFromThePauseMenu = @"pad Start
wait 60
click Settings/SettingsScreen/pauseDialog/abandonRunButton
wait 60
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 600
";

        /// <summary>The player's typed lines through the start's reader, the frames running until each has had its effect; what the lines printed.</summary>
        public static string[] Typed(string lines, int maxFrames = 3000)
        {
            var output = new StringWriter();
            var input = new Start.TypedInput(new StringReader(lines), output);
            for (int frame = 0; frame < maxFrames && !input.Done; frame++)
            {
                input.BeforeFrame();
                Boot.Frame();
            }
            if (!input.Done)
                throw new TimeoutException("the typed lines did not all run");
            return output.ToString().Split(Environment.NewLine);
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
