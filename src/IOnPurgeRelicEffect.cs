/*
 * Relic effect for purged cards with separate coroutine paths in and out of combat; only the
 * in-combat one gets the core managers.
 */
using System.Collections;

public interface IOnPurgeRelicEffect : IRelicEffect
{
	IEnumerator OnCardPurgedInCombat(CardPurgedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);

	IEnumerator OnCardPurgedNotInCombat(CardPurgedRelicEffectParams relicEffectParams, RelicManager relicManager);
}
