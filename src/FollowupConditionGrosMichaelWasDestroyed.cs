/// <summary>
/// This condition is met once the save records that the Gros Michel relic was destroyed.
/// </summary>
public class FollowupConditionGrosMichaelWasDestroyed : FollowupConditionBase
{
    public override bool IsConditionMet(ConditionParams conditionParams)
    {
        return (conditionParams.saveManager.GetHasDestroyedGrosMichelRelic());
    }
}
