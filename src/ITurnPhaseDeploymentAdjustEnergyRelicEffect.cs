/// <summary>
/// Turn phase timing relic effect that also returns a modified energy value.
/// </summary>
public interface ITurnPhaseDeploymentAdjustEnergyRelicEffect : ITurnPhaseTimingRelicEffect, IRelicEffect
{
    int GetModifiedEnergy();
}
