/*
 * Declares a start-of-turn bool test and IEnumerator apply step that take plain relic effect
 * params.
 */
using System.Collections;

public interface ITurnPhaseStartOfTurnRelicEffect : IRelicEffect
{
    bool TestEffectStartOfTurn(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyEffectStartOfTurn(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
