using System.Collections.Generic;

/// <summary>
/// Generates cards; lists them for its tooltip.
/// </summary>
public interface ICardGeneratingRelicEffect : IRelicEffect
{
    List<CardData> GetGeneratedCardDataForTooltip();
    List<CardState> GetGeneratedCardStateForTooltip(out bool showTitle);
}
