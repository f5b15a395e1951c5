/*
 * Relic effect returning a list of card data it could give.
 */
using System.Collections.Generic;

public interface IRelicGiveCardsEffect : IRelicEffect
{
	List<CardData> GetAllPossibleCardsGivenByRelic(SaveManager saveManager);
}
