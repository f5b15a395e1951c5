/*
 * Relic effect adding character data it could give into caller's list.
 */
using System.Collections.Generic;

public interface IRelicGiveCharactersEffect : IRelicEffect
{
	void CollectAllPossibleCharactersGivenByRelicForLoading(List<CharacterData> characterDatas);
}
