/// <summary>
/// NONE is -1, so the implicit values start at NormalBattleWithDamage 0 and end at BossBattleLoss
/// 9.
/// </summary>
public enum ScoreEvent
{
    NONE = -1,
    NormalBattleWithDamage,
    NormalBattleNoDamage,
    HardBattleWithDamage,
    HardBattleNoDamage,
    BossBattleWithDamage,
    BossBattleNoDamage,
    Victory,
    NormalBattleLoss,
    HardBattleLoss,
    BossBattleLoss
}
