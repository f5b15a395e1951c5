/*
 * Declares a bool test and an IEnumerator apply step for end of combat, both taking end-of-turn
 * params.
 */
using System.Collections;

public interface ITurnPhaseEndOfCombatRelicEffect : IRelicEffect
{
    bool TestEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
