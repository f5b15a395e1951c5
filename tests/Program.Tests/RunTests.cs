using System.Linq;
using Start;
using Xunit;

namespace Program.Tests
{
    public class RunTests : System.IDisposable
    {
        public void Dispose() => Boot.Unload();

        [Fact]
        public void StartingARunGivesTheClansDeckRelicsGoldAndMap()
        {
            RunWorld.Start();
            var relic = RunWorld.Relic("StarterRelic", "{\"relicEffectClassName\":\"RelicEffectModifyTowerMaxHealth\",\"paramInt\":5}");
            RunWorld.List<RelicData>(RunWorld.MainClass, "starterRelics").Add(relic);
            RunWorld.ScreenScene<MapScreen>(ScreenName.Map, ScreenManager.LoadScreenMode.Single);

            RunWorld.StartRun();

            SaveManager save = RunWorld.Save;
            var deck = save.GetDeckState().Select(c => c.GetCardDataID()).OrderBy(id => id).ToList();
            Assert.Equal(new[] { "MainClanChampion", "MainClanStarter", "MainClanStarter", "SubClanStarter", "SubClanStarter" }, deck);
            Assert.Contains(save.GetCollectedRelics(), r => r.GetRelicDataID() == "StarterRelic");
            Assert.Equal(100, save.GetGold());
            Assert.Equal(0, save.GetCurrentDistance());
            Assert.True(save.GetRunState().IsSetUp());
            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetTopFullScreen() == ScreenName.Map));
        }
    
        [Fact]
        public void ARewardNodeOnTheMapGrantsItsGoldOnce()
        {
            RunWorld.Start();
            RunWorld.RewardScreen();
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
    }
}
