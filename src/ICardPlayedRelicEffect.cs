using System.Collections;

/// <summary>
/// Runs when a card is played. Test is called before Apply, which runs only if Test passed.
/// </summary>
public interface ICardPlayedRelicEffect : IRelicEffect
{
    bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
