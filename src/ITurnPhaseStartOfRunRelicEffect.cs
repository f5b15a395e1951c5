/// <summary>
/// Start-of-run relic hook: one synchronous apply call, with no test step and no managers argument.
/// </summary>
public interface ITurnPhaseStartOfRunRelicEffect : IRelicEffect
{
    void ApplyEffect(RelicEffectParams relicEffectParams);
}
