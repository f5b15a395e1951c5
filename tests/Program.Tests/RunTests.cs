using System.Linq;
using Start;
using Xunit;

namespace Program.Tests
{
    public class RunTests : System.IDisposable
    {
        public RunTests() => RunWorld.Start();
        public void Dispose() => Boot.Unload();

        [Fact]
        public void StartingARunGivesTheClansDeckRelicsGoldAndMap()
        {
            var relic = RunWorld.Relic("StarterRelic", "{\"relicEffectClassName\":\"RelicEffectModifyTowerMaxHealth\",\"paramInt\":5}");
            RunWorld.List<RelicData>(RunWorld.MainClass, "starterRelics").Add(relic);
            int hp = 0;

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
    }
}
