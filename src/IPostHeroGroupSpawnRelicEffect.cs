/*
 * Relic effect after a hero group spawns: bool test plus coroutine apply step.
 */
using System.Collections;

public interface IPostHeroGroupSpawnRelicEffect : IRelicEffect
{
	bool TestPostHeroGroupSpawnEffect(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);

	IEnumerator ApplyPostHeroGroupSpawnEffect(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
