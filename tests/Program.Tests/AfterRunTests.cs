using System.Collections.Generic;
using System.Linq;
using Start;
using Xunit;

namespace Program.Tests
{
    /// <summary>What comes after and around a run: the game over screen, its summary, unlocks, history and the meta screens.</summary>
    public class AfterRunTests : System.IDisposable
    {
        public void Dispose() => RunWorld.Unload();

        /// <summary>
        /// The run world with the screens that follow a run; the scoring of a two-battle run
        /// (100 for the first battle, half the gold).
        /// </summary>
        static void Start()
        {
            RunWorld.Start();
            var scoring = RunWorld.Balance.GetScoringData();
            Boot.SetField(scoring, "scoresPerLevelCompleted", new[] { 100f, 300f });
            Boot.SetField(scoring, "scoresPerCoinsPerLevelCompleted", new[] { 0.5f, 0.5f });
            Boot.SetField(scoring, "maxCoinScore", 1000);
            RunWorld.ScreenScene<RunSummaryScreen>(ScreenName.RunSummary, ScreenManager.LoadScreenMode.Single);
            RunWorld.ScreenScene<UnlockScreen>(ScreenName.Unlock);
            // The run's info bar shows its covenant's icons from the game's data; the score rows' timings are the balance's.
            Boot.SetField(RunWorld.Data, "challengeCovenantDisplayData", RunWorld.Asset<ChallengeCovenantDisplayData>(null));
            RunWorld.ScreenScene<GameOverScreen>(ScreenName.GameOver, parts: gameOver =>
            {
                foreach (var covenant in gameOver.GetComponentsInChildren<ChallengeCovenantUI>(true))
                    Boot.SetField(covenant, "allGameData", RunWorld.Data);
                foreach (var score in gameOver.GetComponentsInChildren<ScoreModifierDisplay>(true))
                    Boot.SetField(score, "balanceData", RunWorld.Balance);
            });
        }

        /// <summary>The run is won at its last battle; the game over screen comes up.</summary>
        static GameOverScreen WinRun()
        {
            // A player past the first run, who has seen the tip on endless runs.
            RunWorld.Save.GetMetagameSave().SetHasSeenFtueScenario();
            RunWorld.Save.MarkOneTimeMessageComplete(OneTimeMessage.StartEndless);
            RunWorld.StartRun();
            RunWorld.ToBattle();
            RunWorld.WinBattle();
            return RunWorld.Screen<GameOverScreen>(ScreenName.GameOver);
        }

        /// <summary>
        /// The game over screen plays on: the player collects each unlock that the unlock screen
        /// shows and closes the checklist; returns the unlocks shown.
        /// </summary>
        static List<UnlockScreen.UnlockDisplayData> PlayOn(GameOverScreen screen)
        {
            var shown = new List<UnlockScreen.UnlockDisplayData>();
            // A click off the buttons fast-forwards the score's animation.
            screen.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), null, InputManager.Controls.Clicked);
            while (RunWorld.RunFrames(() => Boot.GetField(screen, "animationCoroutine") == null
                || RunWorld.Screens.GetScreenActive(ScreenName.Unlock) || RunWorld.Screens.GetScreenActive(ScreenName.Compendium), 3000)
                && Boot.GetField(screen, "animationCoroutine") != null)
            {
                if (RunWorld.Screens.GetScreenActive(ScreenName.Compendium))
                {
                    var compendium = (IScreen)RunWorld.Screen<UnityEngine.Component>(ScreenName.Compendium);
                    compendium.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), null, InputManager.Controls.Cancel);
                    RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Compendium));
                    continue;
                }
                var unlock = RunWorld.Screen<UnlockScreen>(ScreenName.Unlock);
                var items = new List<UnlockScreen.UnlockDisplayData>((List<UnlockScreen.UnlockDisplayData>)Boot.GetField(unlock, "unlockedItems"));
                shown.AddRange(items);
                foreach (var _ in items)
                    RunWorld.Click(unlock, "collectButton");
                Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Unlock)));
            }
            return shown;
        }

        [Fact]
        public void TheGameOverScreenShowsTheRunsScoreAndLeadsToItsSummary()
        {
            Start();
            var screen = WinRun();
            PlayOn(screen);
            Assert.Equal("150", ((TMPro.TextMeshProUGUI)Boot.GetField(screen, "finalScoreStatLabel")).text);

            RunWorld.Submit(screen, (LansaLix.GameUISelectableButton)Boot.GetField(screen, "runSummaryButton"));

            var summary = RunWorld.Screen<RunSummaryScreen>(ScreenName.RunSummary);
            var details = Boot.GetField(summary, "summaryDetailsUI");
            Assert.Equal("150", ((TMPro.TextMeshProUGUI)Boot.GetField(details, "scoreLabel")).text);
            Assert.False(RunWorld.Screens.GetScreenActive(ScreenName.GameOver));
        }

        /// <summary>Each of the game over screen's ways on: back to the main menu, or a new run of the same kind from its setup.</summary>
        [Theory]
        [InlineData("backButton", ScreenName.MainMenu)]
        [InlineData("restartButton", ScreenName.RunSetup)]
        public void TheGameOverScreenLeadsOnWhereItsButtonSays(string button, ScreenName next)
        {
            Start();
            var screen = WinRun();
            PlayOn(screen);

            RunWorld.Submit(screen, (LansaLix.GameUISelectableButton)Boot.GetField(screen, button));

            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetTopFullScreen() == next && !LansaLix.Loading.LoadingScreen.IsWorking(), 1200));
        }
    }
}
