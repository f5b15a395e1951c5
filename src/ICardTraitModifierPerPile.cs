/// <summary>
/// A trait whose strength grows with the number of cards in a pile.
/// </summary>
public interface ICardTraitModifierPerPile
{
    int GetPileCountModifier(CardManager cardManager, SaveManager saveManager);
}
