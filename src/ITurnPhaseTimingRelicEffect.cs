/*
 * Declares the test and IEnumerator apply pair that the deployment energy interface builds on.
 */
using System.Collections;

public interface ITurnPhaseTimingRelicEffect : IRelicEffect
{
    bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
