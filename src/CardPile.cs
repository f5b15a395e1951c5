/// <summary>
/// The piles a card can be in or be sent to. The three deck variants all mean the draw pile.
/// </summary>
public enum CardPile
{
    DeckPile,
    DeckPileTop,
    DeckPileRandom,
    DiscardPile,
    HandPile,
    ExhaustedPile,
    EatenPile,
    KeepInStandBy,
    None
}
