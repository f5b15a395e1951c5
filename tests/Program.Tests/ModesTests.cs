using System.Collections.Generic;
using LansaLix;
using LansaLix.Loading;
using Start;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests
{
    /// <summary>The game's modes beyond the plain run: the first run, endless, the Dragon's Hoard, Soul Savior.</summary>
    public class ModesTests : System.IDisposable
    {
        public void Dispose() => RunWorld.Unload();

        static SaveManager Save => RunWorld.Save;

        /// <summary>The hoard's screen, with one loot level of the given rewards for each amount up to the cap.</summary>
        static void HoardScreen(params RewardNodeData[] lootLevels)
        {
            RunWorld.ScreenScene<DragonsHoardScreen>(ScreenName.DragonsHoard, parts: screen =>
            {
                RunWorld.List<RewardNodeData>(screen, "dragonsHoardRewardsNodeList").AddRange(lootLevels);
                RunWorld.Part<RewardItemUI>((Component)Boot.GetField(screen, "rewardsContainer"));
            });
        }

        static void Grant(GrantableRewardData reward, System.Action done = null)
        {
            new RewardState(reward, Save).GrantReward(Save, Boot.Get<PlayerManager>(), RunWorld.Screens, Boot.Get<AllGameManagers>(),
                interactionCompleteCallback: done, source: GrantableRewardData.Source.Battle);
        }

        [Fact]
        public void LootingTheDragonsHoardGrantsItsLevelsRewardsAndEmptiesIt()
        {
            RunWorld.Start();
            var levels = new List<RewardNodeData>();
            for (int i = 1; i <= 3; i++)
            {
                var level = RunWorld.Asset<RewardNodeData>("HoardLevel" + i);
                RunWorld.List<RewardData>(level, "rewards").Add(RunWorld.Gold("HoardGold" + i, 10 * i));
                levels.Add(level);
            }
            HoardScreen(levels.ToArray());
            RunWorld.StartRun();
            Save.SetDragonsHoardCap(3);
            Save.AdjustDragonsHoardOutOfCombat(2);
            // The hoard's first-time hint has been seen.
            Save.MarkOneTimeMessageComplete(OneTimeMessage.DragonHoardRewards);
            bool done = false;

            Grant(RunWorld.Asset<DragonsHoardCollectionRewardData>("HoardCollection"), () => done = true);
            var hoard = RunWorld.Screen<DragonsHoardScreen>(ScreenName.DragonsHoard);
            RunWorld.Submit(hoard, (Component)Boot.GetField(hoard, "confirmButton"));
            RunWorld.Click(RunWorld.Screen<RewardScreen>(ScreenName.Reward), "collectButton");

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.DragonsHoard)));
            Assert.True(done);
            Assert.Equal(120, Save.GetGold());
            Assert.Equal(0, Save.GetDragonsHoardAmount());
        }

        [Fact]
        public void SoulSaviorStaysShutWithoutItsAddOn()
        {
            ScreenWorld.ToTitle();
            try
            {
                MainMenuScreen menu = ScreenWorld.ToMainMenu();
                ScreenWorld.Click(ScreenWorld.Part<MainMenuButton>(menu, "soulSaviorButton").Button);
                ScreenWorld.Frames(30);

                Assert.False(ScreenWorld.Save.IsDlcInstalled(DLC.Railforged));
                Assert.False(ScreenWorld.Screens.GetScreenActive(ScreenName.SoulSavior));
                Assert.Equal(ScreenName.MainMenu, ScreenWorld.Screens.GetTopFullScreen());
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void AfterAWonRunTheEndlessButtonLoopsTheRunAsAnEndlessOne()
        {
            RunWorld.Start();
            // The game-over scene's run info shows the run's covenant level from the game's data.
            Boot.SetField(RunWorld.Data, "challengeCovenantDisplayData", RunWorld.Asset<ChallengeCovenantDisplayData>(null));
            UnityEngine.Events.UnityAction<UnityEngine.SceneManagement.Scene, UnityEngine.SceneManagement.LoadSceneMode> covenants = (scene, _) =>
            {
                foreach (GameObject root in scene.GetRootGameObjects())
                    foreach (ChallengeCovenantUI covenant in root.GetComponentsInChildren<ChallengeCovenantUI>(true))
                        Boot.SetField(covenant, "allGameData", RunWorld.Data);
            };
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += covenants;
            RunWorld.StartRun();
            RunWorld.ToBattle();
            RunWorld.WinBattle();
            var gameOver = RunWorld.Screen<GameOverScreen>(ScreenName.GameOver);

            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= covenants;
            RunWorld.Submit(gameOver, (Component)Boot.GetField(gameOver, "endlessButton"));

            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetScreenActive(ScreenName.BattleIntro) && !LoadingScreen.IsWorking(), 1200));
            Assert.True(Save.IsEndlessRun);
            Assert.Equal(1, Save.GetRunState().GetLoopIndex());
            Assert.Equal(0, Save.GetCurrentDistance());
            Assert.Equal("Battle0", Save.GetCurrentScenarioData().GetID());
        }
    }
}
