/*
 * Relic effect before the opening draw: bool test plus coroutine apply step.
 */
using System.Collections;

public interface IPreOpeningDrawRelicEffect : IRelicEffect
{
	bool TestEffectOnPreOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);

	IEnumerator ApplyEffectOnPreOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
