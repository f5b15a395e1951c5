/*
 * Declares a start-of-battle bool test and IEnumerator apply step that take plain relic effect
 * params.
 */
using System.Collections;

public interface ITurnPhaseStartOfBattleRelicEffect : IRelicEffect
{
    bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
