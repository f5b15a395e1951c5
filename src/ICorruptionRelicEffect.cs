/*
 * Relic effect applied on corruption added, run as a coroutine enumerator.
 */
using System.Collections;

public interface ICorruptionRelicEffect : IRelicEffect
{
	IEnumerator ApplyCorruptionAddedEffect(CorruptionRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
