/// <summary>
/// This condition is met only when the finished game ended in a true final boss victory.
/// </summary>
public class FollowupConditionTrueBossDefeated : FollowupConditionBase
{
    public override bool IsConditionMet(ConditionParams conditionParams)
    {
        return conditionParams.saveManager.GetVictoryTypeAfterGameOver() == SaveManager.VictoryType.TrueFinalBoss;
    }
}
