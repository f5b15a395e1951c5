/*
 * Relic effect for floor rearrangement: a bool test and a coroutine apply step, both given
 * character parameters, the played card and managers.
 */
using System.Collections;

public interface IFloorRearrangeRelicEffect : IRelicEffect
{
	bool TestEffectOnFloorRearrange(CharacterRelicEffectParams relicEffectParams, CardState playedCard, ICoreGameManagers coreGameManagers);

	IEnumerator ApplyEffectOnFloorRearrange(CharacterRelicEffectParams relicEffectParams, CardState playedCard, ICoreGameManagers coreGameManagers);
}
