using Xunit;

namespace Program.Tests
{
    public class GameRulesTests
    {
        [Fact]
        public void BattleWonWithPyreDamageIsRecordedAsAWin()
        {
            var save = new SaveData();
            save.SetHPGoldCheckpoint(100, 100, 0);
            save.SetHPGoldCheckpoint(100, 90, 0);
            save.RecordBattleComplete(0, 1, 0, 3, 3, ScenarioDifficulty.Hard, null);

            CompletedBattleRecord record = save.GetBattleRecord(1);
            Assert.Equal(ScoreEvent.HardBattleWithDamage, record.scoreEvent);
            Assert.True(record.WonBattle());
        }
    }
}
