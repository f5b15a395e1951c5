/*
 * Relic effect for discarded cards: a bool test step and an apply step returned as IEnumerator for
 * coroutine stepping.
 */
using System.Collections;

public interface IOnDiscardRelicEffect : IRelicEffect
{
	bool TestEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);

	IEnumerator ApplyEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
