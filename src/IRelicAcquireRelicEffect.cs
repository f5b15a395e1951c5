/// <summary>
/// Relic effect called when a relic is acquired and when it is removed.
/// </summary>
public interface IRelicAcquireRelicEffect : IRelicEffect
{
	void OnRelicAcquired(RelicEffectParams relicEffectParams);

	void OnRelicRemoved(RelicEffectParams relicEffectParams);
}
