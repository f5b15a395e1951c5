/// <summary>
/// Relic effect that purges the starter deck given relic effect parameters.
/// </summary>
public interface IPurgeDeckRelicEffect : IRelicEffect
{
	void PurgeStarterDeck(RelicEffectParams relicEffectParams);
}
