/// <summary>
/// Runs when a card is drawn; returns whether it acted.
/// </summary>
public interface ICardDrawnRelicEffect : IRelicEffect
{
    bool ApplyEffectOnCardDrawn(CardDrawnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
