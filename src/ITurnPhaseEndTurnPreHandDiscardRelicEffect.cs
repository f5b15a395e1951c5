/*
 * Declares a test and an IEnumerator apply step for the end-of-turn point before the hand discard,
 * with their own params type and plain method names.
 */
using System.Collections;

public interface ITurnPhaseEndTurnPreHandDiscardRelicEffect : IRelicEffect
{
    bool TestEffect(EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyEffect(EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
