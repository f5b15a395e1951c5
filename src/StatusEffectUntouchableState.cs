/// <summary>
/// Makes a unit untargetable in or out of combat, and each time it triggers it sets damage to zero
/// and blocks attacking or healing.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectUntouchableState : StatusEffectState
{
    public const string StatusId = "untouchable";

    public override bool GetUnitIsTargetable(bool inCombat)
    {
        return false;
    }

    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        outputTriggerParams.damage = 0;
        outputTriggerParams.canAttackOrHeal = false;
        return true;
    }
}
