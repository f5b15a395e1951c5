/// <summary>
/// Relic effect told when a card is added to the deck, with managers.
/// </summary>
public interface IRelicEffectOnCardAddedToDeck : IRelicEffect
{
	void OnCardAddedToDeck(CardAddedToDeckRelicEffectParams relicEffectParams, SaveManager saveManager, RelicManager relicManager, CardManager cardManager);
}
