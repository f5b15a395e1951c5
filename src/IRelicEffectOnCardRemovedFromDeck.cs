/// <summary>
/// Relic effect told when a card leaves the deck, reusing purge parameters.
/// </summary>
public interface IRelicEffectOnCardRemovedFromDeck : IRelicEffect
{
	void OnCardRemovedFromDeck(CardPurgedRelicEffectParams relicEffectParams, SaveManager saveManager);
}
