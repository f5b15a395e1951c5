/// <summary>
/// Values are implicit, running from Master 0 to HellforgedShardEnemy 15, so inserting a member
/// mid-list renumbers every member after it.
/// </summary>
public enum RngId
{
    Master,
    NonDeterministic,
    SetupRun,
    Spawning,
    Chatter,
    CardDraw,
    Battle,
    BossActions,
    Merchant,
    StoryEvents,
    Rewards,
    Trials,
    BossGeneration,
    BattleTest,
    AutoselectTrainPath,
    HellforgedShardEnemy,
}
