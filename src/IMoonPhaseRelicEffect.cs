/*
 * Moon phase relic effect with a bool test step and an apply step run as a coroutine.
 */
using System.Collections;

public interface IMoonPhaseRelicEffect : IRelicEffect
{
	bool TestEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);

	IEnumerator ApplyEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
