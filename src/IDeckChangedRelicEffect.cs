/// <summary>
/// Relic effect notified when the deck changes, given only relic parameters.
/// </summary>
public interface IDeckChangedRelicEffect : IRelicEffect
{
	void ApplyDeckChanged(RelicEffectParams relicEffectParams);
}
