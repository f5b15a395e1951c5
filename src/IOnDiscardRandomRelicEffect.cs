/// <summary>
/// Discard relic effect that adds a pre-discard test when a card is played.
/// </summary>
public interface IOnDiscardRandomRelicEffect : IOnDiscardRelicEffect, IRelicEffect
{
	bool TestOnPlayCardPreDiscard(CardDiscardedRelicEffectParams relicEffectParams);
}
