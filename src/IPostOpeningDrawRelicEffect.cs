/*
 * Relic effect after the opening draw: bool test plus coroutine apply step.
 */
using System.Collections;

public interface IPostOpeningDrawRelicEffect : IRelicEffect
{
	bool TestEffectOnPostOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);

	IEnumerator ApplyEffectOnPostOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
