using System.Linq;
using Start;
using Xunit;

namespace Program.Tests
{
    public class RunTests : System.IDisposable
    {
        public void Dispose() => RunWorld.Unload();

        [Fact]
        public void StartingARunGivesTheClansDeckRelicsGoldAndMap()
        {
            RunWorld.Start();
            var relic = RunWorld.Relic("StarterRelic", "{\"relicEffectClassName\":\"RelicEffectModifyTowerMaxHealth\",\"paramInt\":5}");
            RunWorld.List<RelicData>(RunWorld.MainClass, "starterRelics").Add(relic);

            RunWorld.StartRun();

            SaveManager save = RunWorld.Save;
            var deck = save.GetDeckState().Select(c => c.GetCardDataID()).OrderBy(id => id).ToList();
            Assert.Equal(new[] { "MainClanChampion", "MainClanStarter", "MainClanStarter", "SubClanStarter", "SubClanStarter" }, deck);
            Assert.Contains(save.GetCollectedRelics(), r => r.GetRelicDataID() == "StarterRelic");
            Assert.Equal(100, save.GetGold());
            Assert.Equal(0, save.GetCurrentDistance());
            Assert.True(save.GetRunState().IsSetUp());
            Assert.Equal(ScreenName.Map, RunWorld.Screens.GetTopFullScreen());
        }
    
        [Fact]
        public void ARewardNodeOnTheMapGrantsItsGoldOnce()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            SaveManager save = RunWorld.Save;
            var location = new RewardState.Location(0, 0, 0);
            Assert.Contains(RunWorld.GoldNode, save.GetRunState().RewardsAtDistance(0, 0));
            Assert.True(RunWorld.GoldNode.CanBeTriggered(location, save));
            bool done = false;

            RunWorld.GoldNode.TriggerNode(location, save, RunWorld.Screens, () => done = true);
            var screen = RunWorld.Screen<RewardScreen>(ScreenName.Reward);
            RunWorld.Click(screen, "collectButton");

            Assert.True(RunWorld.RunFrames(() => done));
            Assert.Equal(110, save.GetGold());
            Assert.False(RunWorld.GoldNode.CanBeTriggered(location, save));
            Assert.True(RunWorld.GoldNode.HasBeenVisited(location, save));
        }
    
        [Fact]
        public void WinningABattleRecordsItMovesOnAndOffersItsRewards()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            SaveManager save = RunWorld.Save;
            Assert.Equal("Battle0", save.GetCurrentScenarioData().GetID());

            // The scenario starts, then the battle is won (ScenarioManager and GameScreen).
            save.SetGameSequence(SaveData.GameSequence.InBattle);
            save.GeneratePostBattleRewards(save.GetCurrentScenarioData());
            save.BattleComplete();

            Assert.Equal(1, save.GetCurrentDistance());
            Assert.Equal("Battle1", save.GetCurrentScenarioData().GetID());
            Assert.NotNull(save.GetBattleRecord(0));
            var rewards = save.GetPostBattleRewardsAtDistance(0);
            Assert.Equal(new[] { "BattleGold" }, rewards.Select(r => r.RewardData.GetID()));

            // The victory screen's collect opens the reward screen with them.
            RunWorld.Screens.ShowScreen(ScreenName.Reward, screen => ((RewardScreen)screen).Show(rewards, GrantableRewardData.Source.Battle));
            RunWorld.Click(RunWorld.Screen<RewardScreen>(ScreenName.Reward), "collectButton");
            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Reward)));
            Assert.Equal(125, save.GetGold());
            Assert.True(rewards[0].Claimed);
        }
    
        [Fact]
        public void TheMerchantSellsItsRelicForGoldOnce()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            SaveManager save = RunWorld.Save;
            var location = new RewardState.Location(0, 0, 0);
            Assert.Single(save.GetMerchantGoodsAtDistance(location, true));

            RunWorld.Merchant.TriggerNode(location, save, RunWorld.Screens);
            var screen = RunWorld.Screen<MerchantScreen>(ScreenName.Merchant);
            var good = screen.GetComponentInChildren<MerchantGoodDetailsUI>();
            Assert.Equal(50, good.GoodState.GetCost(RunWorld.Merchant));
            screen.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), good.SelectableUI, InputManager.Controls.Submit);
            RunWorld.RunFrames(() => false, 30);
            screen.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), good.SelectableUI, InputManager.Controls.Submit);

            Assert.Equal(50, save.GetGold());
            Assert.Single(save.GetCollectedRelics(), r => r.GetRelicDataID() == "ShopRelic");
            Assert.True(good.GoodState.Claimed);
        }
    }
}
