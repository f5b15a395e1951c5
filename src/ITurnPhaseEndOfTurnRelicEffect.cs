/*
 * Declares an end-of-turn bool test and IEnumerator apply step that use the same params type as
 * the end-of-combat pair.
 */
using System.Collections;

public interface ITurnPhaseEndOfTurnRelicEffect : IRelicEffect
{
    bool TestEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
