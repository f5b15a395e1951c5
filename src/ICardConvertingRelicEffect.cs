using System.Collections.Generic;

/// <summary>
/// Converts cards; lists the converted cards for its tooltip.
/// </summary>
public interface ICardConvertingRelicEffect : IRelicEffect
{
    void GetConvertedCardDataForTooltip(ref List<CardData> convertedCards);
    void GetConvertedCardStateForTooltip(ref List<CardState> convertedCards);
}
