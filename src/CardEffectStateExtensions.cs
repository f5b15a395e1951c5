/*
 * Adds type-based lookups over a list of card effect states, each scanning in list order and
 * stopping at the first state whose effect is of type T.
 */
using System.Collections.Generic;
public static class CardEffectStateExtensions
{
    /// <summary>
    /// An empty list, or one with no T, gives false.
    /// </summary>
    public static bool HasCardEffect<T>(this List<CardEffectState> cardEffectStates) where T : ICardEffect
    {
        foreach (var cardEffectState in cardEffectStates)
        {
            if (cardEffectState.GetCardEffect() is T)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// On a miss the out value stays at default.
    /// </summary>
    public static bool TryGetCardEffect<T>(this List<CardEffectState> cardEffectStates, out T cardEffectOut) where T : ICardEffect 
    {
        cardEffectOut = default;
        foreach (var cardEffectState in cardEffectStates)
        {
            if (cardEffectState.GetCardEffect() is T cardEffect)
            {
                cardEffectOut = cardEffect;
                return true;
            }
        }
        return false;
    }
   /// <summary>
   /// Also returns the state that holds the match, so callers can read its parameters; both outs
   /// stay null or default on a miss.
   /// </summary>
   public static bool TryGetCardEffectState<T>(this List<CardEffectState> cardEffectStates, out T cardEffectOut, out CardEffectState cardEffectStateOut) where T : ICardEffect
    {
        cardEffectStateOut = null;
        cardEffectOut = default;
        foreach (var cardEffectState in cardEffectStates)
        {
            if (cardEffectState.GetCardEffect() is T cardEffect)
            {
                cardEffectStateOut = cardEffectState;
                cardEffectOut = cardEffect;
                return true;
            }
        }
        return false;
    } 

}
