using System.Collections.Generic;

/// <summary>
/// Applies card effects; lists them for its tooltip.
/// </summary>
public interface ICardEffectRelicEffect : IRelicEffect
{
    IReadOnlyList<CardEffectData> GetParamCardEffectData();
}
