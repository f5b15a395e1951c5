/*
 * Declares a relic effect that returns the deck's card infos as a sorted list.
 */
using System.Collections.Generic;

public interface ISortDeckRelicEffect : IRelicEffect
{
    List<DeckScreen.CardInfo> SortDeck(DeckSortingRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
